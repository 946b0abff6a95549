using System.Diagnostics;

namespace VideoLibrary
{
    /// <summary>
    /// The player's clock: seconds since Start, without the time spent paused.
    /// </summary>
    public class THiResTimer
    {
        private Stopwatch pStopwatch = new Stopwatch();

        /// <summary>
        /// Starts again from 0, running.
        /// </summary>
        public void Start()
        {
            pStopwatch.Restart();
        }

        public void Pause()
        {
            pStopwatch.Stop();
        }

        public void Continue()
        {
            pStopwatch.Start();
        }

        public double ElapsedSecs
        {
            get { return pStopwatch.Elapsed.TotalSeconds; }
        }
    }
}
