// Stand-in for glTFast's defer agents: how an import spreads its work over frames. Written from its
// callers; not glTFast's code.
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

namespace Valsafen.GLTFast
{
    public interface IDeferAgent
    {
        /// <summary>
        /// Called by the importer between steps; the returned task completes when work may go on.
        /// </summary>
        Task BreakPoint();
    }

    /// <summary>
    /// Never defers: the import runs to its end without a pause.
    /// </summary>
    public class UninterruptedDeferAgent : IDeferAgent
    {
        public Task BreakPoint()
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Defers once the work done in the current frame passes a time budget, so the rest of the import
    /// resumes on a later frame.
    /// </summary>
    public class TimeBudgetPerFrameDeferAgent : MonoBehaviour, IDeferAgent
    {
        /// <summary>
        /// Budget in seconds.
        /// </summary>
        public float timeBudget = 0.005f;

        readonly Stopwatch m_FrameWatch = Stopwatch.StartNew();

        void Update()
        {
            m_FrameWatch.Restart();
        }

        public async Task BreakPoint()
        {
            if (m_FrameWatch.Elapsed.TotalSeconds > timeBudget)
            {
                // Continues on the main thread's next round of posted work.
                await Task.Yield();
            }
        }
    }
}
