using System.Threading;
using System.Threading.Tasks;

namespace Valsafen
{
    /// <summary>
    /// Sends one request at a time.
    /// </summary>
    public interface IHttpProvider
    {
        Task<WebRequestResponse> SendRequestAsync(WebRequestInfo requestInfo, CancellationToken ct);
    }
}
