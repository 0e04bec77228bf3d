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
    /// served from memory; other ranges go through the request service as ranged GETs.
    /// </summary>
    internal class WebDataSource : IDataSource
    {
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
        }

        public override async Task<byte[]> DownloadRange(long position, long numBytes, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            byte[] whole = wholeFile;
            if (whole != null)
            {
                return Slice(whole, position, numBytes);
            }
            byte[] head = firstBytes;
            if (head != null && position + numBytes <= head.Length)
            {
                return Slice(head, position, numBytes);
            }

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

            if (response.statusCode == HttpStatusCode.OK)
            {
                // The server ignored the range and sent the whole file: keep it and serve every
                // later read from it.
                wholeFile = response.attachment;
                return Slice(response.attachment, position, numBytes);
            }
            return response.attachment;
        }

        public override void CleanUp()
        {
            firstBytes = null;
            wholeFile = null;
        }
    }
}
