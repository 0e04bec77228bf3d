using System;

namespace Valsafen
{
    /// <summary>
    /// Run-time options of a streamed model.
    /// </summary>
    [Serializable]
    public class StreamingModelRuntimeOptions
    {
        /// <summary>
        /// Weight of this model against others when detail is shared out: higher values refine
        /// it sooner; 0 refines it last.
        /// </summary>
        public double qualityPriority = 1d;
    }
}
