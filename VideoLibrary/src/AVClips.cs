using System;
using System.Collections.Generic;
using System.Reflection;

namespace VideoLibrary
{
    /// <summary>
    /// The AVClips class
    /// </summary>
    public class AVClips
    {
        /// <summary>
        /// AVClip class defining a clip
        /// </summary>
        public class AVClip
        {
            private double dStartSecs;
            private double dLengthSecs;

            /// <summary>
            /// StartSecs public getter
            /// </summary>
            public double StartSecs { get { return dStartSecs; } }
            /// <summary>
            /// LengthSecs public getter
            /// </summary>
            public double LengthSecs { get { return dLengthSecs; } }

            /// <summary>
            /// AVClip constructor
            /// </summary>
            /// <param name="dStartSecs">Start secs</param>
            /// <param name="dLengthSecs">Length secs</param>
            public AVClip(double dStartSecs, double dLengthSecs)
            {
                this.dStartSecs = dStartSecs;
                this.dLengthSecs = dLengthSecs;
            }

            /// <summary>
            /// Inside method
            /// </summary>
            /// <param name="dTimestampSecs">Input custom timestamp</param>
            /// <returns></returns>
            public bool Inside(double dTimestampSecs)
            {
                // A half-open range: the start is inside and start plus length is not, so clips
                // that touch do not overlap.
                return (dTimestampSecs >= dStartSecs && dTimestampSecs < dStartSecs + dLengthSecs);
            }

            /// <summary>
            /// Print logging
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                return String.Format("<{0:0.##}:{1:0.##}>", dStartSecs, dLengthSecs);
            }
        }

        /// <summary>
        /// List of clips
        /// </summary>
        public List<AVClip> Clips { get { return pClips; } }
        private List<AVClip> pClips = new List<AVClip>();

        private double dMovieLengthSecs;
        private double dTimebaseNum;
        private double dTimebaseDen;

        /// <summary>
        /// The AVClips constructor
        /// </summary>
        /// <param name="dMovieLengthSecs"></param>
        /// <param name="dTimebaseNum"></param>
        /// <param name="dTimebaseDen"></param>
        public AVClips(double dMovieLengthSecs, double dTimebaseNum, double dTimebaseDen)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                this.dMovieLengthSecs = dMovieLengthSecs;
                this.dTimebaseNum = dTimebaseNum;
                this.dTimebaseDen = dTimebaseDen;
            }
        }

        /// <summary>
        /// The AVClips constructor
        /// </summary>
        /// <param name="pClips"></param>
        /// <param name="dMovieLengthSecs"></param>
        /// <param name="dTimebaseNum"></param>
        /// <param name="dTimebaseDen"></param>
        public AVClips(List<AVClip> pClips, double dMovieLengthSecs, double dTimebaseNum, double dTimebaseDen)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                // The list is kept by reference, not copied, so later changes by the caller show
                // through Clips.
                this.pClips = pClips;
                this.dMovieLengthSecs = dMovieLengthSecs;
                this.dTimebaseNum = dTimebaseNum;
                this.dTimebaseDen = dTimebaseDen;
            }
        }

        /// <summary>
        /// InsideSecs method
        /// </summary>
        /// <param name="pClips"></param>
        /// <param name="dTimestampSecs"></param>
        /// <param name="dMovieLengthSecs"></param>
        /// <param name="dNextClipStartSecs"></param>
        /// <returns></returns>
        public static int InsideSecs(List<AVClip> pClips, double dTimestampSecs, double dMovieLengthSecs, out double dNextClipStartSecs)
        {
            // If no later clip exists, the movie length stands in as the next start.
            dNextClipStartSecs = dMovieLengthSecs;

            // Relies on ascending start order: the first clip that starts after the timestamp ends
            // the search, so a clip later in the list is never checked.
            for (int i = 0; i < pClips.Count; i++)
            {
                if (pClips[i].StartSecs > dTimestampSecs)
                {
                    dNextClipStartSecs = pClips[i].StartSecs;
                    return -1;
                }
                if (pClips[i].Inside(dTimestampSecs))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Checks to see if a given timestamp is inside one of the clips and if so returns clip number.
        /// Note: clips must be sorted in ascending order of start time
        /// </summary>
        /// <param name="dTimestampSecs">Timestamp in secs</param>
        /// <param name="dNextClipStartSecs">Output value - start of next clip in secs</param>
        /// <returns></returns>
        public int InsideSecs(double dTimestampSecs, out double dNextClipStartSecs)
        {
            return InsideSecs(pClips, dTimestampSecs, dMovieLengthSecs, out dNextClipStartSecs);
        }

        /// <summary>
        /// Checks to see if a given timestamp is inside one of the clips and if so returns clip number.
        /// Note: clips must be sorted in ascending order of start time
        /// </summary>
        /// <param name="lTimestamp">Timestamp in pTimebase units</param>
        /// <param name="lNextClipStart">Output value - start of next clip in pTimebase units</param>
        /// <returns>If true then pIndex is the index of clip that this timestamp is inside of, if false then timestamp is not inside of any clip</returns>
        public int Inside(long lTimestamp, out long lNextClipStart)
        {
            // Converts ticks to seconds as ticks times num divided by den; 90000 ticks at 1/90000
            // give 1.0 second.
            double dTimestamp = (double)lTimestamp * dTimebaseNum / dTimebaseDen;

            double dNextClipStartSecs;
            int dRet = InsideSecs(pClips, dTimestamp, dMovieLengthSecs, out dNextClipStartSecs);

            // Converts back to ticks; the cast truncates toward zero, so the next start may fall
            // one tick early.
            lNextClipStart = (long)(dNextClipStartSecs * dTimebaseDen / dTimebaseNum);

            return dRet;
        }

        /// <summary>
        /// Dump to log method
        /// </summary>
        /// <returns></returns>
        public string DumpToLog()
        {
            string sRet = "";
            foreach (AVClip clip in pClips)
            {
                // Clips are joined with no separator, for example "<0:5><10:2.5>".
                sRet += clip.ToString();
            };
            return sRet;
        }
    }
}
