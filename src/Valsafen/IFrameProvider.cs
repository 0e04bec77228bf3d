namespace Valsafen
{
    /// <summary>
    /// The number of the current frame; the same for all callers within one frame.
    /// </summary>
    public interface IFrameProvider
    {
        int FrameCount { get; }
    }
}
