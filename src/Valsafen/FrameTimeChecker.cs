/*
 * Measures milliseconds since the frame counter last changed. Update starts the stopwatch on its
 * first call and restarts it whenever the provider reports a different frame. The property returns
 * 0 until Update has run once, and after that it calls Update itself on a new frame, so a read
 * early in a frame does not report the previous frame's time.
 */
using System.Diagnostics;

namespace Valsafen
{
    public class FrameTimeChecker : IFrameTimeChecker
    {
        private readonly IFrameProvider _frameProvider;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private int _lastFrame = -1;

        public FrameTimeChecker(IFrameProvider frameProvider)
        {
            _frameProvider = frameProvider;
        }

        public int MillisecondsSinceLastFrame
        {
            get
            {
                if (_stopwatch == null || !_stopwatch.IsRunning)
                    return 0;
                if (_lastFrame != _frameProvider.FrameCount)
                    Update();
                return (int)_stopwatch.ElapsedMilliseconds;
            }
        }

        public void Update()
        {
            if (!_stopwatch.IsRunning)
            {
                _stopwatch.Start();
                _lastFrame = _frameProvider.FrameCount;
                return;
            }

            if (_lastFrame == _frameProvider.FrameCount)
                return;

            _lastFrame = _frameProvider.FrameCount;
            _stopwatch.Restart();
        }
    }
}
