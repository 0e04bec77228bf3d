using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Strings;
using UnityEngine.Networking;

namespace Valsafen
{
    /// <summary>
    /// A bundled model file on WebGL, where the streaming assets are reached by address. Each
    /// range is a ranged GET; a server that answers with the whole file has it kept and served
    /// from memory.
    /// </summary>
    internal class WebGLStreamingAssetsDataSource : IDataSource
    {
        private readonly string url;
        private readonly CancellationToken lifetime;
        private volatile byte[] wholeFile;

        /// <param name="lifetime">Cancels every read of this source.</param>
        public WebGLStreamingAssetsDataSource(string url, CancellationToken lifetime)
        {
            this.url = url;
            this.lifetime = lifetime;
            ID = url;
        }

        public override async Task<byte[]> DownloadRange(long position, long numBytes, CancellationToken ct)
        {
            byte[] whole = wholeFile;
            if (whole != null)
            {
                return Slice(whole, position, numBytes);
            }

            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime, ct);
            linked.Token.ThrowIfCancellationRequested();
            using UnityWebRequest request = UnityWebRequest.Get(url);
            request.SetRequestHeader(StringTable.Text623(), string.Format(StringTable.Text624(), position, position + numBytes - 1));
            using CancellationTokenRegistration registration = linked.Token.Register(() => request.Abort());

            await request.SendWebRequest();
            linked.Token.ThrowIfCancellationRequested();

            // A range that starts past the end of the file is the end of the data.
            if (request.responseCode == (long)HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                return Array.Empty<byte>();
            }
            if (request.result != UnityWebRequest.Result.Success && request.responseCode != (long)HttpStatusCode.PartialContent)
            {
                throw new HttpRequestException(request.error);
            }

            byte[] data = request.downloadHandler.data;
            if (request.responseCode == (long)HttpStatusCode.PartialContent)
            {
                return data;
            }
            // The whole file came back (the range was ignored).
            wholeFile = data;
            return Slice(data, position, numBytes);
        }

        public override void CleanUp()
        {
            wholeFile = null;
        }
    }
}
