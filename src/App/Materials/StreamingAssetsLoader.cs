/*
 * Opens a readable data source for a path, trying in turn a ranged HTTP download, a local file,
 * WebGL streaming assets and the BetterStreamingAssets index. OpenDataSourceAsync lazily builds a
 * shared web request service from a pool of HTTP providers and posts its queue loop onto the
 * current synchronization context; quitting the application cancels that loop through CancelAll.
 * Paths accepted by ParsePath are fetched in one ranged request and wrapped together with their
 * bytes. LoadCachedTextAsync builds a URL, probes its first bytes with a platform-chosen range
 * downloader, and remembers URLs that answered in a bounded dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Better.StreamingAssets;
using Valsafen;
using Strings;
using UnityEngine;
using UnityEngine.Networking;
namespace App.Materials
{
	internal static class StreamingAssetsLoader
	{
		/// <summary>
		/// Both range downloaders chosen in GetRangeDownloader share this signature; rangeLength
		/// counts bytes, so the last byte requested is rangeStart + rangeLength - 1.
		/// </summary>
		private delegate Task<byte[]> RangeDownloadDelegate(string url, long rangeStart, long rangeLength, CancellationToken cancelToken);

		internal class PathChecks
		{
			/// <summary>
			/// True only when text starts with Text615 followed by Text616 or Text617, and the
			/// separator does not occur within the first Text615-plus-Text616 characters; the
			/// checks run in that order and the first failure returns false.
			/// </summary>
			public static bool HasPrefixWithoutSeparator(string text, char separator)
			{
				for (int i = 0; (i < text.Length) && (i < StringTable.Text615().Length + StringTable.Text616().Length); i++)
				{
					if (text[i] == separator)
					{
						return false;
					}
				}
				if (text.Length < StringTable.Text615().Length)
				{
					return false;
				}
				for (int j = 0; j < StringTable.Text615().Length; j++)
				{
					if (text[j] != StringTable.Text615()[j])
					{
						return false;
					}
				}
				// Both alternatives are compared only when text can hold the longer one, so with
				// lengths of 3 and 4 for Text616 and Text617, text needs Text615's length plus 4
				// characters even to match the shorter.
				if (text.Length >= (StringTable.Text615().Length + Math.Max(StringTable.Text616().Length, StringTable.Text617().Length)))
				{
					bool matchesText616 = true;
					bool matchesText617 = true;
					// Each flag is cleared at the first mismatching character of its own
					// alternative, and either flag surviving is enough.
					for (int k = 0; k < Math.Max(StringTable.Text616().Length, StringTable.Text617().Length); k++)
					{
						if ((k < StringTable.Text616().Length) && ((text.Length) >= (StringTable.Text615().Length + StringTable.Text616().Length)) && (text[k + StringTable.Text615().Length] != StringTable.Text616()[k]))
						{
							matchesText616 = false;
						}
						if ((k < StringTable.Text617().Length) && ((text.Length) >= (StringTable.Text615().Length + StringTable.Text617().Length)) && (text[k + StringTable.Text615().Length] != StringTable.Text617()[k]))
						{
							matchesText617 = false;
						}
					}
					return (matchesText616 | matchesText617);
				}
				return false;
			}

			/// <summary>
			/// Ordinal comparison of the last suffix.Length characters, so an empty suffix matches
			/// any span; for "a/b.txt" and ".txt" the comparison starts at index 3.
			/// </summary>
			public static bool EndsWithSuffix(ReadOnlySpan<char> span, string suffix)
			{
				if (span.Length < suffix.Length)
				{
					return false;
				}
				int i = span.Length - suffix.Length;
				for (int j = 0; j < suffix.Length; j++)
				{
					if (span[i + j] != suffix[j])
					{
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Text holds the URL that answered, or Text26 on failure; Bytes is set only after a fresh
		/// successful probe and is null on a cache hit.
		/// </summary>
		internal struct CachedText
		{
			public string Text;

			public byte[] Bytes;
		}

		/// <summary>
		/// Fields other than IsValid are filled only when IsValid is true; IsPlainPath makes
		/// OpenDataSourceAsync rebuild the URL through AppendUrl.
		/// </summary>
		private struct ParsedPath
		{
			public bool IsValid;

			public string Path;

			public string Query;

			public bool IsPlainPath;
		}

		/// <summary>
		/// Created by OpenDataSourceAsync and replaced whenever the queue token is missing or
		/// already cancelled.
		/// </summary>
		private static IWebRequestService webRequestService;

		private static readonly StringBuilderPool StringBuilders = new StringBuilderPool(5, 1024);

		/// <summary>
		/// Checked only on a cache miss, so the dictionary can reach 1025 entries; the next miss at
		/// that size removes 100 keys before adding.
		/// </summary>
		private static readonly int MaxCachedTexts = 1024;

		/// <summary>
		/// The probe asks for bytes 0 through 65535.
		/// </summary>
		private const int ProbeLength = 65536;

		private static CancellationTokenSource queueCancellation;

		/// <summary>
		/// Maps a cache key to the URL that last answered for it; it stores no downloaded content.
		/// </summary>
		private static Dictionary<string, string> textCache = new Dictionary<string, string>();

		/// <summary>
		/// OpenDataSourceAsync requests bytes 0 through 16777215 in a single request.
		/// </summary>
		private const long MaxDownloadLength = 16777216L;

		private static RangeDownloadDelegate rangeDownloader;

		private static CancellationTokenSource quitCancellation = new CancellationTokenSource();

		/// <summary>
		/// Subscribed to Application.wantsToQuit, and returning true lets the quit proceed; each
		/// service rebuild subscribes again, and cancelling an already cancelled source has no
		/// further effect.
		/// </summary>
		private static bool CancelAll()
		{
			quitCancellation.Cancel();
			queueCancellation.Cancel();
			return true;
		}

		/// <summary>
		/// Declared async void so it fits the Post callback; nothing awaits it, so ordinary errors
		/// are logged here while cancellation of the queue ends the loop silently.
		/// </summary>
		private static async void OnSynchronizationPost(object state)
		{
			try
			{
				await webRequestService.ProcessWebRequestQueue(queueCancellation.Token);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception exception)
			{
				Debug.LogError(string.Format(StringTable.Text737(), exception));
				Debug.LogException(exception);
			}
		}

		/// <summary>
		/// Used on WebGL: a temporary WebDataSource with no preloaded bytes performs the ranged
		/// read through the shared service.
		/// </summary>
		private static async Task<byte[]> DownloadRangeOnInstance(string url, long rangeStart, long rangeLength, CancellationToken cancelToken)
		{
			return await new WebDataSource(url, webRequestService, null).DownloadRange(rangeStart, rangeLength, cancelToken);
		}

		/// <summary>
		/// Sends a GET with retries skipped, carrying the range both in XRGWebRequestInfo and as a
		/// header; offset 0 with length 65536 gives end position 65535. A response attachment that
		/// is not a byte array comes back as null.
		/// </summary>
		private static async Task<byte[]> DownloadRangeFromRequest(string url, long rangeStart, long rangeLength, CancellationToken cancelToken)
		{
			WebRequestInfo webRequestInfo = new WebRequestInfo
			{
				Url = url,
				Method = WebRequestInfo.MethodEnum.GET,
				SkipRetries = true,
				XRGWebRequestInfo = new XRGWebRequestInfo
				{
					isXRGRequest = true,
					StartPosition = rangeStart,
					EndPosition = rangeStart + rangeLength - 1
				},
				Headers = new List<KeyValuePair<string, string>>
				{
					new KeyValuePair<string, string>(StringTable.Text623(), string.Format(StringTable.Text624(), rangeStart, rangeStart + rangeLength - 1)),
					new KeyValuePair<string, string>(StringTable.Text738(), StringTable.Text739())
				}
			};
			WebRequestResponse response = await webRequestService.SendRequestAsync(webRequestInfo, cancelToken);
			return response.attachment as byte[];
		}

		/// <summary>
		/// A hit returns at once without network access; a miss probes the built URL and caches it
		/// only when data comes back. Download errors are swallowed and the Text26 fallback is
		/// never cached, so later calls retry.
		/// </summary>
		private static async Task<CachedText> LoadCachedTextAsync(string cacheKey, string query, CancellationToken cancelToken)
		{
			if (textCache.TryGetValue(cacheKey, out var value))
			{
				return new CachedText
				{
					Text = value,
					Bytes = null
				};
			}
			// Dictionary enumeration order is not tied to insertion age, so the evicted keys are
			// arbitrary; they are copied first because removing during enumeration of Keys would
			// throw.
			if (textCache.Count > MaxCachedTexts)
			{
				List<string> keysToRemove = new List<string>();
				int count = 0;
				foreach (string key in textCache.Keys)
				{
					keysToRemove.Add(key);
					count++;
					if (count == 100)
					{
						break;
					}
				}
				foreach (string key in keysToRemove)
				{
					textCache.Remove(key);
				}
			}
			RangeDownloadDelegate downloader = GetRangeDownloader();
			// Returned in the finally block on every exit, including the early return with probe
			// data.
			StringBuilder builder = StringBuilders.Rent();
			try
			{
				AppendUrl(cacheKey, query, builder);
				string url = builder.ToString();
				byte[] bytes = null;
				try
				{
					bytes = await downloader(url, 0L, ProbeLength, cancelToken);
				}
				catch
				{
				}
				if (bytes != null && bytes.Length != 0)
				{
					textCache.TryAdd(cacheKey, url);
					return new CachedText
					{
						Text = url,
						Bytes = bytes
					};
				}
			}
			finally
			{
				StringBuilders.Return(builder);
			}
			return new CachedText
			{
				Text = StringTable.Text26(),
				Bytes = null
			};
		}

		/// <summary>
		/// A null or empty path appends nothing, not even the query; otherwise the format depends
		/// on whether the path already ends in '/'.
		/// </summary>
		private static void AppendUrl(string path, string query, StringBuilder builder)
		{
			if (string.IsNullOrEmpty(path))
			{
				return;
			}
			builder.AppendFormat((path[path.Length - 1] != '/') ? StringTable.Text21() : StringTable.Text20(), path);
			AppendQuery(query, builder);
		}

		/// <summary>
		/// Same rules as AppendUrl, using the Text22 and Text23 formats.
		/// </summary>
		private static void AppendAlternateUrl(string path, string query, StringBuilder builder)
		{
			if (!string.IsNullOrEmpty(path))
			{
				builder.AppendFormat((path[path.Length - 1] != '/') ? StringTable.Text23() : StringTable.Text22(), path);
				AppendQuery(query, builder);
			}
		}

		/// <summary>
		/// A null or empty query writes nothing, so no bare '?' appears.
		/// </summary>
		private static void AppendQuery(string query, StringBuilder builder)
		{
			if (!string.IsNullOrEmpty(query))
			{
				builder.Append('?');
				builder.Append(query);
			}
		}

		/// <summary>
		/// Requires a non-empty path, since path[0] is read first; the 'h' test rejects most local
		/// paths before the longer prefix check.
		/// </summary>
		private static ParsedPath ParsePath(string path)
		{
			if (path[0] != 'h')
			{
				return new ParsedPath
				{
					IsValid = false
				};
			}
			if (!PathChecks.HasPrefixWithoutSeparator(path, '?'))
			{
				return new ParsedPath
				{
					IsValid = false
				};
			}
			// Splits at the first '?': "h/a?b=1" gives path part "h/a" and query "b=1", while a
			// trailing '?' or none gives Text26 as the query.
			int queryStart = path.IndexOf('?');
			ReadOnlySpan<char> pathPart = path.AsSpan(0, (queryStart != -1) ? queryStart : path.Length);
			bool hasSuffix = PathChecks.EndsWithSuffix(pathPart, StringTable.Text24()) || PathChecks.EndsWithSuffix(pathPart, StringTable.Text25());
			string query = ((queryStart >= 0 && queryStart != path.Length - 1) ? path.Substring(queryStart + 1) : StringTable.Text26());
			return new ParsedPath
			{
				IsValid = true,
				Path = pathPart.ToString(),
				Query = query,
				IsPlainPath = !hasSuffix
			};
		}

		/// <summary>
		/// Returns null when sending throws, including after an abort from cancelToken, and when
		/// the result is neither Success nor status 206.
		/// </summary>
		private static async Task<byte[]> DownloadRangeAsync(string url, long rangeStart, long rangeLength, CancellationToken cancelToken)
		{
			using (UnityWebRequest request = new UnityWebRequest(url, StringTable.Text622(), new DownloadHandlerBuffer(), null))
			{
				request.SetRequestHeader(StringTable.Text623(), string.Format(StringTable.Text624(), rangeStart, rangeStart + rangeLength - 1));
				request.timeout = 30;
				// The registration is disposed before the request, so a long-lived token keeps no
				// callback for it.
				using CancellationTokenRegistration registration = cancelToken.Register(() =>
				{
					try
					{
						request?.Abort();
					}
					catch
					{
					}
				});
				try
				{
					await request.SendWebRequest();
				}
				catch
				{
					return null;
				}
				// Status 206 is accepted even when result is not Success, because a ranged reply
				// arrives as partial content.
				if (request.result == UnityWebRequest.Result.Success || request.responseCode == 206)
				{
					return request.downloadHandler.data;
				}
				return null;
			}
		}

		/// <summary>
		/// Memoized after the first call; both choices use webRequestService, so it must already
		/// have been created by OpenDataSourceAsync.
		/// </summary>
		private static RangeDownloadDelegate GetRangeDownloader()
		{
			if (rangeDownloader != null)
			{
				return rangeDownloader;
			}
			rangeDownloader = ((Application.platform != RuntimePlatform.WebGLPlayer) ? new RangeDownloadDelegate(DownloadRangeFromRequest) : new RangeDownloadDelegate(DownloadRangeOnInstance));
			return rangeDownloader;
		}

		/// <summary>
		/// An empty path counts as valid; the first character PathUtil rejects returns false.
		/// </summary>
		internal static bool IsValidPath(string path)
		{
			foreach (char ch in path)
			{
				if (!PathUtil.IsValidCharacter(ch))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Falls back in a fixed order, and throws after logging the path when no source fits; on
		/// WebGL the BetterStreamingAssets branch is never reached.
		/// </summary>
		internal static async Task<IDataSource> OpenDataSourceAsync(string path, CancellationToken cancelToken)
		{
			if (webRequestService == null || queueCancellation == null || queueCancellation.IsCancellationRequested)
			{
				webRequestService = CreateWebRequestService(cancelToken);
			}
			StreamingAssetsDataSource.Initialize();
			ParsedPath parsedPath = ParsePath(path);
			if (parsedPath.IsValid)
			{
				if (parsedPath.IsPlainPath)
				{
					StringBuilder stringBuilder = StringBuilders.Rent();
					try
					{
						AppendUrl(parsedPath.Path, parsedPath.Query, stringBuilder);
						path = stringBuilder.ToString();
					}
					finally
					{
						StringBuilders.Return(stringBuilder);
					}
				}
				// The whole resource, up to MaxDownloadLength bytes, is fetched before returning,
				// and WebDataSource receives those bytes preloaded.
				byte[] bytes = await DownloadRangeAsync(path, 0L, MaxDownloadLength, cancelToken);
				if (bytes == null || bytes.Length == 0)
				{
					Debug.LogError(StringTable.Text618() + path);
					throw new Exception(StringTable.Text619());
				}
				return new WebDataSource(path, webRequestService, bytes);
			}
			if (File.Exists(path))
			{
				return new FileDataSource(path);
			}
			if (Application.platform == RuntimePlatform.WebGLPlayer)
			{
				// On WebGL a non-URL path that is not an existing file is always taken as relative
				// to streamingAssetsPath, with no existence check here.
				return new WebGLStreamingAssetsDataSource(Path.Combine(Application.streamingAssetsPath, path), cancelToken);
			}
			// IsValidPath runs first, so BetterStreamingAssets only sees paths made of accepted
			// characters.
			if (IsValidPath(path) && BetterStreamingAssets.FileExists(path))
			{
				return new StreamingAssetsDataSource(path);
			}
			Debug.LogError(StringTable.Text620() + path);
			throw new Exception(StringTable.Text621());
		}

		/// <summary>
		/// Builds 20 providers, or 6 on WebGL, then replaces queueCancellation before posting the
		/// queue loop, which reads that token. SynchronizationContext.Current must be set, as on
		/// Unity's main thread.
		/// </summary>
		private static WebRequestService CreateWebRequestService(CancellationToken cancelToken)
		{
			List<IHttpProvider> providers = new List<IHttpProvider>();
			for (int i = ((Application.platform != RuntimePlatform.WebGLPlayer) ? 20 : 6); i != 0; i--)
			{
				providers.Add(new UnityWebRequestHttpProvider());
			}
			WebRequestService result = new WebRequestService(providers);
			queueCancellation = new CancellationTokenSource();
			Application.wantsToQuit += CancelAll;
			SynchronizationContext.Current.Post(OnSynchronizationPost, null);
			return result;
		}
	}
}
