/*
 * Answers HTTP requests from byte arrays held in memory, with optional ranges and per-file delays.
 * The constructor splits the range format into prefix, middle and suffix, binds a free loopback
 * port and starts AcceptLoop. AcceptLoop hands each request to Answer on its own task. Answer
 * records the request, picks the status and body, waits the file's delay and writes the response.
 * The requests list, the files map and the in-flight counters are shared between the test thread
 * and these pool tasks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Valsafen.Tests.Support
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 (a free port) that serves byte arrays to GET requests and
    /// honours one range header: by default the standard "Range: bytes=a-b"; a test can name
    /// another header and value format (such as the project's own, built from the string table).
    /// A range gives 206 with that part, a range starting past the end 416, no range the whole
    /// body with 200. Unknown paths give 404, other methods 405. Every request is recorded.
    /// Dispose stops it.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        /// <summary>
        /// One handled request as recorded, with the status chosen for it; header names are matched
        /// without regard to case.
        /// </summary>
        internal sealed class Request
        {
            public string Method;
            public string Path;
            public Dictionary<string, string> Headers;
            public int Status;
        }

        private readonly HttpListener listener;
        /// <summary>
        /// Maps "/" plus a path to its body and delay. It is concurrent because Serve can run while
        /// answers read it from pool threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, (byte[] body, TimeSpan delay)> files = new ConcurrentDictionary<string, (byte[] body, TimeSpan delay)>();
        private readonly List<Request> requests = new List<Request>();
        private readonly string rangeHeader;
        private readonly string rangePrefix;
        private readonly string rangeMiddle;
        private readonly string rangeSuffix;
        private readonly Task loop;
        /// <summary>
        /// Counts the answers running now; maxInFlight keeps the highest count reached.
        /// </summary>
        private int inFlight;
        private int maxInFlight;

        /// <param name="rangeHeader">The header that asks for a range.</param>
        /// <param name="rangeFormat">Its value, with {0} the first and {1} the last byte (inclusive).</param>
        public LocalHttpServer(string rangeHeader = "Range", string rangeFormat = "bytes={0}-{1}")
        {
            this.rangeHeader = rangeHeader;
            // Both placeholders must appear with {0} before {1}; otherwise the Substring calls
            // throw. For example, "bytes={0}-{1}" gives first 6 and last 10, so the prefix is
            // "bytes=", the middle "-" and the suffix empty.
            int first = rangeFormat.IndexOf("{0}", StringComparison.Ordinal);
            int last = rangeFormat.IndexOf("{1}", StringComparison.Ordinal);
            rangePrefix = rangeFormat.Substring(0, first);
            rangeMiddle = rangeFormat.Substring(first + 3, last - first - 3);
            rangeSuffix = rangeFormat.Substring(last + 3);

            for (int attempt = 0; ; attempt++)
            {
                // A TcpListener on port 0 gets a free port from the system and releases it, and
                // the HttpListener then binds that port. Another process can take the port in
                // between, so attempts 0 to 4 retry. A failure on attempt 5 fails the filter and
                // is thrown.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                try
                {
                    listener.Start();
                    BaseUrl = "http://127.0.0.1:" + port + "/";
                    break;
                }
                catch (HttpListenerException) when (attempt < 5)
                {
                    listener.Close();
                }
            }
            loop = Task.Run(AcceptLoop);
        }

        public string BaseUrl { get; }

        /// <summary>
        /// The most requests that were being answered at the same time.
        /// </summary>
        public int MaxConcurrentRequests => Volatile.Read(ref maxInFlight);

        /// <summary>
        /// Serves body at path (e.g. "model.bin"), each answer sent after delay, and returns its URL.
        /// </summary>
        public string Serve(string path, byte[] body, TimeSpan delay = default)
        {
            files["/" + path] = (body, delay);
            return BaseUrl + path;
        }

        public List<Request> Requests
        {
            get
            {
                lock (requests)
                {
                    return new List<Request>(requests);
                }
            }
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once the listener is stopped or closed, which ends
                    // the loop.
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                // Each request is answered on its own task, so one delayed answer doesn't hold up
                // the others and concurrency can be measured.
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            int now = Interlocked.Increment(ref inFlight);
            int seen;
            // Raises maxInFlight to now unless it already holds as much. A failed compare-exchange
            // means another answer changed it, so the loop rereads and tries again.
            while (now > (seen = Volatile.Read(ref maxInFlight)) && Interlocked.CompareExchange(ref maxInFlight, now, seen) != seen)
            {
            }
            try
            {
                HttpListenerRequest request = context.Request;
                var record = new Request
                {
                    Method = request.HttpMethod,
                    Path = request.Url.AbsolutePath,
                    Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                };
                foreach (string name in request.Headers.AllKeys)
                {
                    record.Headers[name] = request.Headers[name];
                }

                byte[] body = Array.Empty<byte>();
                TimeSpan delay = TimeSpan.Zero;
                // Statuses are checked in order: 405 for a method other than GET, then 404 for an
                // unknown path. Next comes a parsable range, and last the whole body. A range
                // header that fails to parse falls through to a full 200 answer.
                if (request.HttpMethod != "GET")
                {
                    record.Status = 405;
                }
                else if (!files.TryGetValue(record.Path, out (byte[] body, TimeSpan delay) served))
                {
                    record.Status = 404;
                }
                else if (record.Headers.TryGetValue(rangeHeader, out string range) && TryParseRange(range, out long start, out long end))
                {
                    byte[] file = served.body;
                    delay = served.delay;
                    if (start >= file.Length)
                    {
                        record.Status = 416;
                        context.Response.AddHeader("Content-Range", "bytes */" + file.Length);
                    }
                    else
                    {
                        // A range past the end is cut to the file. For a 10-byte file, "4-99"
                        // sends bytes 4 to 9 (6 bytes) with "bytes 4-9/10", while a start of 10
                        // gives 416.
                        end = Math.Min(end, file.Length - 1);
                        body = new byte[end - start + 1];
                        Array.Copy(file, start, body, 0, body.Length);
                        record.Status = 206;
                        context.Response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + file.Length);
                    }
                }
                else
                {
                    body = served.body;
                    delay = served.delay;
                    record.Status = 200;
                }

                // The request is recorded before the delay, so Requests lists it while its answer
                // is still waiting.
                lock (requests)
                {
                    requests.Add(record);
                }
                // Only the 200, 206 and 416 answers take the file's delay; 404 and 405 answers are
                // sent at once.
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }
                context.Response.StatusCode = record.Status;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away or the server was stopped.
            }
            finally
            {
                Interlocked.Decrement(ref inFlight);
            }
        }

        // Reads "<prefix>first<middle>last<suffix>". With no text between the numbers (a format
        // such as "X{0}{1}") the digits are split where exactly one split gives first <= last
        // with no leading zeros; otherwise the header is ignored.
        private bool TryParseRange(string value, out long start, out long end)
        {
            start = end = 0;
            // The length check covers a value in which the prefix and suffix overlap. Without it,
            // the Substring length below would be negative.
            if (value == null || !value.StartsWith(rangePrefix, StringComparison.Ordinal) || !value.EndsWith(rangeSuffix, StringComparison.Ordinal)
                || value.Length < rangePrefix.Length + rangeSuffix.Length)
            {
                return false;
            }
            string numbers = value.Substring(rangePrefix.Length, value.Length - rangePrefix.Length - rangeSuffix.Length);
            if (rangeMiddle.Length > 0)
            {
                int at = numbers.IndexOf(rangeMiddle, StringComparison.Ordinal);
                return at >= 0 && TryNumber(numbers.Substring(0, at), out start) && TryNumber(numbers.Substring(at + rangeMiddle.Length), out end) && start <= end;
            }
            // With no middle, every split point is tried. For example, with format "X{0}{1}",
            // "X1020" splits only as 10 and 20, because "020" has a leading zero and 102 > 0.
            // "X1234" allows both 1/234 and 12/34, so it is rejected.
            int found = 0;
            for (int split = 1; split < numbers.Length; split++)
            {
                if (TryNumber(numbers.Substring(0, split), out long a) && TryNumber(numbers.Substring(split), out long b) && a <= b)
                {
                    start = a;
                    end = b;
                    found++;
                }
            }
            return found == 1;
        }

        private static bool TryNumber(string text, out long number)
        {
            number = 0;
            // NumberStyles.None rejects signs, spaces and separators. A lone "0" is allowed, and a
            // value beyond long's range fails.
            return text.Length > 0 && (text.Length == 1 || text[0] != '0') && long.TryParse(text, System.Globalization.NumberStyles.None, null, out number);
        }

        public void Dispose()
        {
            // Stopping and closing the listener makes the pending GetContextAsync throw, so
            // AcceptLoop returns. Dispose waits up to 5 seconds for that but not for answers still
            // running.
            listener.Stop();
            listener.Close();
            loop.Wait(TimeSpan.FromSeconds(5));
        }
    }
}
