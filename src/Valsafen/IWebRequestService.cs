using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valsafen
{
    /// <summary>
    /// Queues web requests and hands them to a pool of http providers.
    /// </summary>
    public interface IWebRequestService : IDisposable
    {
        /// <summary>
        /// Runs the queue until the token is cancelled.
        /// </summary>
        Task ProcessWebRequestQueue(CancellationToken ct);

        Task<WebRequestResponse> SendRequestAsync(WebRequestInfo requestInfo, CancellationToken ct);
    }
}
