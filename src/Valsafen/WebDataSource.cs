using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Strings;

namespace Valsafen
{
    /// <summary>
    /// A model file at a web address. The first bytes, fetched when the file was opened, are
    /// served from memory; later ranges go through the request service as ranged GETs.
    /// </summary>
    internal class WebDataSource : IDataSource
    {
        /// <summary>
        /// The length StreamingAssetsLoader asks for when it opens a web file; a shorter (or
        /// longer) answer is the whole file.
        /// </summary>
        private const long OpeningRangeLength = 16777216L;

        private readonly string url;
        private readonly IWebRequestService service;
        private byte[] firstBytes;
        private volatile byte[] wholeFile;

        public WebDataSource(string url, IWebRequestService service, byte[] initialBytes)
        {
            this.url = url;
            this.service = service;
            ID = url;
            firstBytes = initialBytes;
            if (initialBytes != null && initialBytes.Length != OpeningRangeLength)
            {
                wholeFile = initialBytes;
            }
        }

        public override async Task<byte[]> DownloadRange(long position, long numBytes, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (position < 0 || numBytes < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            if (numBytes == 0)
            {
                return Array.Empty<byte>();
            }

            byte[] whole = wholeFile;
            if (whole != null)
            {
                return Slice(whole, position, numBytes);
            }

            byte[] head = firstBytes;
            long inMemory = head != null && position < head.Length ? Math.Min(numBytes, head.Length - position) : 0;
            if (inMemory == numBytes)
            {
                return Slice(head, position, numBytes);
            }

            byte[] rest = await RequestRangeAsync(position + inMemory, numBytes - inMemory, ct);
            if (inMemory == 0)
            {
                return rest;
            }
            byte[] result = new byte[inMemory + rest.Length];
            Array.Copy(head, position, result, 0, inMemory);
            Array.Copy(rest, 0, result, inMemory, rest.Length);
            return result;
        }

        private async Task<byte[]> RequestRangeAsync(long position, long numBytes, CancellationToken ct)
        {
            long last = position + numBytes - 1;
            WebRequestInfo request = new WebRequestInfo
            {
                Url = url,
                Method = WebRequestInfo.MethodEnum.GET,
                XRGWebRequestInfo = new XRGWebRequestInfo
                {
                    isXRGRequest = true,
                    StartPosition = position,
                    EndPosition = last
                },
                Headers = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(StringTable.Text623(), string.Format(StringTable.Text624(), position, last)),
                    new KeyValuePair<string, string>(StringTable.Text738(), StringTable.Text739())
                }
            };

            WebRequestResponse response = await service.SendRequestAsync(request, ct);
            ct.ThrowIfCancellationRequested();
            if (!response.success)
            {
                // A range that starts past the end of the file is the end of the data.
                if (response.statusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    return Array.Empty<byte>();
                }
                throw new HttpRequestException(null, response.exception, (System.Net.HttpStatusCode)(int)response.statusCode);
            }

            byte[] data = response.attachment ?? Array.Empty<byte>();
            if (response.statusCode == HttpStatusCode.OK)
            {
                // The server ignored the range and sent the whole file: keep it and serve every
                // later read from it.
                wholeFile = data;
                return Slice(data, position, numBytes);
            }
            return data.Length > numBytes ? Slice(data, 0, numBytes) : data;
        }

        public override void CleanUp()
        {
            firstBytes = null;
            wholeFile = null;
        }
    }
}
