namespace Valsafen
{
    /// <summary>
    /// Measures how long the current frame has been running.
    /// </summary>
    public interface IFrameTimeChecker
    {
        int MillisecondsSinceLastFrame { get; }

        /// <summary>
        /// Called once per frame, early in the frame.
        /// </summary>
        void Update();
    }
}
