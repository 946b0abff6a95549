/*
 * Translates FFmpeg channel-layout bitmasks to and from their FFmpeg text names and channel counts
 * through FFmpeg's native channel-layout functions, and runs ffmpeg.exe to write a copy of a movie
 * with an added silent audio track. AppendSilentAudioTrack gets the layout's name from the mask
 * overload of ChannelsLayoutToString, which fills a native layout and passes it to the pointer
 * overload. It then finds the movie duration, starts ffmpeg, and reads its progress lines from
 * standard output while a pool task drains standard error into the log. Each progress value goes
 * to the caller's callback, and a false return from it kills ffmpeg. GetChannelsLayoutByString
 * inverts the name lookup by trying every layout member, and the async wrapper runs the whole
 * conversion on the thread pool.
 */
using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace VideoLibrary
{
    /// <summary>
    /// The AVAudio class
    /// </summary>
    public class AVAudio
    {
        // dictChannelsLayoutsChannels vos FFMPEG channels_layout vs # channels
        private static Dictionary<ChannelsLayout, int> dictChannelsLayoutsChannels = new Dictionary<ChannelsLayout, int>()
        {
            { ChannelsLayout.AV_CH_LAYOUT_MONO, 1 },
            { ChannelsLayout.AV_CH_LAYOUT_STEREO, 2 },
            { ChannelsLayout.AV_CH_LAYOUT_2POINT1, 3 },
            { ChannelsLayout.AV_CH_LAYOUT_2_1, 3 },
            { ChannelsLayout.AV_CH_LAYOUT_SURROUND, 3 },
            { ChannelsLayout.AV_CH_LAYOUT_3POINT1, 4 },
            { ChannelsLayout.AV_CH_LAYOUT_4POINT0, 4 },
            { ChannelsLayout.AV_CH_LAYOUT_4POINT1, 5 },
            { ChannelsLayout.AV_CH_LAYOUT_2_2, 4 },
            { ChannelsLayout.AV_CH_LAYOUT_QUAD, 4 },
            { ChannelsLayout.AV_CH_LAYOUT_5POINT0, 5 },
            { ChannelsLayout.AV_CH_LAYOUT_5POINT1, 6 },
            { ChannelsLayout.AV_CH_LAYOUT_5POINT0_BACK, 5 },
            { ChannelsLayout.AV_CH_LAYOUT_5POINT1_BACK, 6 },
            { ChannelsLayout.AV_CH_LAYOUT_6POINT0, 6 },
            { ChannelsLayout.AV_CH_LAYOUT_6POINT0_FRONT, 6 },
            { ChannelsLayout.AV_CH_LAYOUT_HEXAGONAL, 6 },
            { ChannelsLayout.AV_CH_LAYOUT_6POINT1, 7 },
            { ChannelsLayout.AV_CH_LAYOUT_6POINT1_BACK, 7 },
            { ChannelsLayout.AV_CH_LAYOUT_6POINT1_FRONT, 7 },
            { ChannelsLayout.AV_CH_LAYOUT_7POINT0, 7 },
            { ChannelsLayout.AV_CH_LAYOUT_7POINT0_FRONT, 7 },
            { ChannelsLayout.AV_CH_LAYOUT_7POINT1, 8 },
            { ChannelsLayout.AV_CH_LAYOUT_7POINT1_WIDE, 8 },
            { ChannelsLayout.AV_CH_LAYOUT_7POINT1_WIDE_BACK, 8 },
            { ChannelsLayout.AV_CH_LAYOUT_7POINT1_TOP_BACK, 8 },
            { ChannelsLayout.AV_CH_LAYOUT_OCTAGONAL, 8 },
            { ChannelsLayout.AV_CH_LAYOUT_CUBE, 8 },
            { ChannelsLayout.AV_CH_LAYOUT_HEXADECAGONAL, 16 },
            { ChannelsLayout.AV_CH_LAYOUT_STEREO_DOWNMIX, 2 },
            { ChannelsLayout.AV_CH_LAYOUT_22POINT2, 24 },
        };

        /// <summary>
        /// Channels
        /// </summary>
        public enum Channels
        {
            /// <summary>
            /// Unnumbered members count up from the previous value, so FRONT_LEFT is 0 and
            /// TOP_BACK_RIGHT is 17; each position n matches the single bit 1 &lt;&lt; n of the
            /// same name in AVChannels.
            /// </summary>
            AV_CHAN_NONE = -1,
            AV_CHAN_FRONT_LEFT,
            AV_CHAN_FRONT_RIGHT,
            AV_CHAN_FRONT_CENTER,
            AV_CHAN_LOW_FREQUENCY,
            AV_CHAN_BACK_LEFT,
            AV_CHAN_BACK_RIGHT,
            AV_CHAN_FRONT_LEFT_OF_CENTER,
            AV_CHAN_FRONT_RIGHT_OF_CENTER,
            AV_CHAN_BACK_CENTER,
            AV_CHAN_SIDE_LEFT,
            AV_CHAN_SIDE_RIGHT,
            AV_CHAN_TOP_CENTER,
            AV_CHAN_TOP_FRONT_LEFT,
            AV_CHAN_TOP_FRONT_CENTER,
            AV_CHAN_TOP_FRONT_RIGHT,
            AV_CHAN_TOP_BACK_LEFT,
            AV_CHAN_TOP_BACK_CENTER,
            AV_CHAN_TOP_BACK_RIGHT,
            /// <summary>
            /// The explicit 29 skips positions 18 to 28, and the members after it continue at 30,
            /// so BOTTOM_FRONT_RIGHT is 40, matching the bit 1UL &lt;&lt; 40 in AVChannels.
            /// </summary>
            AV_CHAN_STEREO_LEFT = 29,  ///< Stereo downmix.
            AV_CHAN_STEREO_RIGHT,       ///< See AV_CHAN_STEREO_LEFT.
            AV_CHAN_WIDE_LEFT,
            AV_CHAN_WIDE_RIGHT,
            AV_CHAN_SURROUND_DIRECT_LEFT,
            AV_CHAN_SURROUND_DIRECT_RIGHT,
            AV_CHAN_LOW_FREQUENCY_2,
            AV_CHAN_TOP_SIDE_LEFT,
            AV_CHAN_TOP_SIDE_RIGHT,
            AV_CHAN_BOTTOM_FRONT_CENTER,
            AV_CHAN_BOTTOM_FRONT_LEFT,
            AV_CHAN_BOTTOM_FRONT_RIGHT,

            /// <summary>
            /// 0x200 (512) and 0x300 (768) lie above every positional member, so they never collide
            /// with a speaker position.
            /// </summary>
            AV_CHAN_UNUSED = 0x200,     ///< Channel is empty can be safely skipped.
            AV_CHAN_UNKNOWN = 0x300,    ///< Channel contains data, but its position is unknown.

            /// <summary>
            /// With the base at 0x400 (1024) and the end at 0x7ff (2047), ambisonic component
            /// numbers 0 to 1023 fit between these two members.
            /// </summary>
            AV_CHAN_AMBISONIC_BASE = 0x400,

            // Ambisonic values are calculated as AV_CHAN_AMBISONIC_BASE + ACN

            AV_CHAN_AMBISONIC_END = 0x7ff,
        }

        /// <summary>
        /// AVChannels
        /// </summary>
        public enum AVChannels : ulong
        {
            /// <summary>
            /// Each member is one speaker bit, and a layout is the OR of several of them; bit n
            /// belongs to the speaker whose Channels position is n.
            /// </summary>
            AV_CH_FRONT_LEFT = (1 << 0),
            AV_CH_FRONT_RIGHT = (1 << 1),
            AV_CH_FRONT_CENTER = (1 << 2),
            AV_CH_LOW_FREQUENCY = (1 << 3),
            AV_CH_BACK_LEFT = (1 << 4),
            AV_CH_BACK_RIGHT = (1 << 5),
            AV_CH_FRONT_LEFT_OF_CENTER = (1 << 6),
            AV_CH_FRONT_RIGHT_OF_CENTER = (1 << 7),
            AV_CH_BACK_CENTER = (1 << 8),
            AV_CH_SIDE_LEFT = (1 << 9),
            AV_CH_SIDE_RIGHT = (1 << 10),
            AV_CH_TOP_CENTER = (1 << 11),
            AV_CH_TOP_FRONT_LEFT = (1 << 12),
            AV_CH_TOP_FRONT_CENTER = (1 << 13),
            AV_CH_TOP_FRONT_RIGHT = (1 << 14),
            AV_CH_TOP_BACK_LEFT = (1 << 15),
            AV_CH_TOP_BACK_CENTER = (1 << 16),
            AV_CH_TOP_BACK_RIGHT = (1 << 17),
            /// <summary>
            /// Shifts up to 30 still give a positive int, which converts to the ulong base type
            /// without a cast.
            /// </summary>
            AV_CH_STEREO_LEFT = (1 << 29),
            AV_CH_STEREO_RIGHT = (1 << 30),
            /// <summary>
            /// From bit 31 up the shift is done on 1UL, since an int shift by 31 would give a
            /// negative value that a ulong enum cannot hold, and shifts of 32 or more would wrap
            /// within 32 bits.
            /// </summary>
            AV_CH_WIDE_LEFT = (1UL << 31),
            AV_CH_WIDE_RIGHT = (1UL << 32),
            AV_CH_SURROUND_DIRECT_LEFT = (1UL << 33),
            AV_CH_SURROUND_DIRECT_RIGHT = (1UL << 34),
            AV_CH_LOW_FREQUENCY_2 = (1UL << 35),
            AV_CH_TOP_SIDE_LEFT = (1UL << 36),
            AV_CH_TOP_SIDE_RIGHT = (1UL << 37),
            AV_CH_BOTTOM_FRONT_CENTER = (1UL << 38),
            AV_CH_BOTTOM_FRONT_LEFT = (1UL << 39),
            AV_CH_BOTTOM_FRONT_RIGHT = (1UL << 40),
        }

        /// <summary>
        /// ChannelsLayout
        /// </summary>
        public enum ChannelsLayout : ulong
        {
            /// <summary>
            /// Mono is the front-center bit alone (0x4), not the front-left bit.
            /// </summary>
            AV_CH_LAYOUT_MONO = ((ulong)AVChannels.AV_CH_FRONT_CENTER),
            AV_CH_LAYOUT_STEREO = ((ulong)AVChannels.AV_CH_FRONT_LEFT | (ulong)AVChannels.AV_CH_FRONT_RIGHT),
            /// <summary>
            /// Members are built from earlier members of the same enum, which already have the
            /// ulong type, so only the AVChannels bits need casts. Example: STEREO is 0x1 | 0x2 =
            /// 0x3, so 2POINT1 adds LOW_FREQUENCY 0x8 and becomes 0xB, which has 3 bits set.
            /// </summary>
            AV_CH_LAYOUT_2POINT1 = (AV_CH_LAYOUT_STEREO | ((ulong)AVChannels.AV_CH_LOW_FREQUENCY)),
            AV_CH_LAYOUT_2_1 = (AV_CH_LAYOUT_STEREO | (ulong)AVChannels.AV_CH_BACK_CENTER),
            AV_CH_LAYOUT_SURROUND = (AV_CH_LAYOUT_STEREO | (ulong)AVChannels.AV_CH_FRONT_CENTER),
            AV_CH_LAYOUT_3POINT1 = (AV_CH_LAYOUT_SURROUND | ((ulong)AVChannels.AV_CH_LOW_FREQUENCY)),
            AV_CH_LAYOUT_4POINT0 = (AV_CH_LAYOUT_SURROUND | ((ulong)AVChannels.AV_CH_BACK_CENTER)),
            AV_CH_LAYOUT_4POINT1 = (AV_CH_LAYOUT_4POINT0 | (ulong)AVChannels.AV_CH_LOW_FREQUENCY),
            AV_CH_LAYOUT_2_2 = (AV_CH_LAYOUT_STEREO | (ulong)AVChannels.AV_CH_SIDE_LEFT | (ulong)AVChannels.AV_CH_SIDE_RIGHT),
            AV_CH_LAYOUT_QUAD = (AV_CH_LAYOUT_STEREO | (ulong)AVChannels.AV_CH_BACK_LEFT | (ulong)AVChannels.AV_CH_BACK_RIGHT),
            AV_CH_LAYOUT_5POINT0 = (AV_CH_LAYOUT_SURROUND | (ulong)AVChannels.AV_CH_SIDE_LEFT | (ulong)AVChannels.AV_CH_SIDE_RIGHT),
            /// <summary>
            /// 5POINT0 is SURROUND 0x7 plus the side pair 0x200 | 0x400, giving 0x607, and adding
            /// LOW_FREQUENCY 0x8 gives 0x60F, which has 6 set bits and matches the 6 in
            /// dictChannelsLayoutsChannels.
            /// </summary>
            AV_CH_LAYOUT_5POINT1 = (AV_CH_LAYOUT_5POINT0 | (ulong)AVChannels.AV_CH_LOW_FREQUENCY),
            AV_CH_LAYOUT_5POINT0_BACK = (AV_CH_LAYOUT_SURROUND | (ulong)AVChannels.AV_CH_BACK_LEFT | (ulong)AVChannels.AV_CH_BACK_RIGHT),
            AV_CH_LAYOUT_5POINT1_BACK = (AV_CH_LAYOUT_5POINT0_BACK | (ulong)AVChannels.AV_CH_LOW_FREQUENCY),
            AV_CH_LAYOUT_6POINT0 = (AV_CH_LAYOUT_5POINT0 | (ulong)AVChannels.AV_CH_BACK_CENTER),
            AV_CH_LAYOUT_6POINT0_FRONT = (AV_CH_LAYOUT_2_2 | (ulong)AVChannels.AV_CH_FRONT_LEFT_OF_CENTER | (ulong)AVChannels.AV_CH_FRONT_RIGHT_OF_CENTER),
            AV_CH_LAYOUT_HEXAGONAL = (AV_CH_LAYOUT_5POINT0_BACK | (ulong)AVChannels.AV_CH_BACK_CENTER),
            AV_CH_LAYOUT_6POINT1 = (AV_CH_LAYOUT_5POINT1 | (ulong)AVChannels.AV_CH_BACK_CENTER),
            AV_CH_LAYOUT_6POINT1_BACK = (AV_CH_LAYOUT_5POINT1_BACK | (ulong)AVChannels.AV_CH_BACK_CENTER),
            AV_CH_LAYOUT_6POINT1_FRONT = (AV_CH_LAYOUT_6POINT0_FRONT | (ulong)AVChannels.AV_CH_LOW_FREQUENCY),
            /// <summary>
            /// 0x607 | 0x10 | 0x20 = 0x637, which has 7 bits set.
            /// </summary>
            AV_CH_LAYOUT_7POINT0 = (AV_CH_LAYOUT_5POINT0 | (ulong)AVChannels.AV_CH_BACK_LEFT | (ulong)AVChannels.AV_CH_BACK_RIGHT),
            AV_CH_LAYOUT_7POINT0_FRONT = (AV_CH_LAYOUT_5POINT0 | (ulong)AVChannels.AV_CH_FRONT_LEFT_OF_CENTER | (ulong)AVChannels.AV_CH_FRONT_RIGHT_OF_CENTER),
            AV_CH_LAYOUT_7POINT1 = (AV_CH_LAYOUT_5POINT1 | (ulong)AVChannels.AV_CH_BACK_LEFT | (ulong)AVChannels.AV_CH_BACK_RIGHT),
            AV_CH_LAYOUT_7POINT1_WIDE = (AV_CH_LAYOUT_5POINT1 | (ulong)AVChannels.AV_CH_FRONT_LEFT_OF_CENTER | (ulong)AVChannels.AV_CH_FRONT_RIGHT_OF_CENTER),
            AV_CH_LAYOUT_7POINT1_WIDE_BACK = (AV_CH_LAYOUT_5POINT1_BACK | (ulong)AVChannels.AV_CH_FRONT_LEFT_OF_CENTER | (ulong)AVChannels.AV_CH_FRONT_RIGHT_OF_CENTER),
            AV_CH_LAYOUT_7POINT1_TOP_BACK = (AV_CH_LAYOUT_5POINT1_BACK | (ulong)AVChannels.AV_CH_TOP_FRONT_LEFT | (ulong)AVChannels.AV_CH_TOP_FRONT_RIGHT),
            AV_CH_LAYOUT_OCTAGONAL = (AV_CH_LAYOUT_5POINT0 | (ulong)AVChannels.AV_CH_BACK_LEFT | (ulong)AVChannels.AV_CH_BACK_CENTER | (ulong)AVChannels.AV_CH_BACK_RIGHT),
            /// <summary>
            /// The four QUAD bits plus four top bits give the 8 channels listed for CUBE.
            /// </summary>
            AV_CH_LAYOUT_CUBE = (AV_CH_LAYOUT_QUAD | (ulong)AVChannels.AV_CH_TOP_FRONT_LEFT | (ulong)AVChannels.AV_CH_TOP_FRONT_RIGHT | (ulong)AVChannels.AV_CH_TOP_BACK_LEFT | (ulong)AVChannels.AV_CH_TOP_BACK_RIGHT),
            /// <summary>
            /// The 8 OCTAGONAL bits, the wide pair, three top-back bits and three top-front bits
            /// add up to 16 distinct bits.
            /// </summary>
            AV_CH_LAYOUT_HEXADECAGONAL = (AV_CH_LAYOUT_OCTAGONAL | (ulong)AVChannels.AV_CH_WIDE_LEFT | (ulong)AVChannels.AV_CH_WIDE_RIGHT | (ulong)AVChannels.AV_CH_TOP_BACK_LEFT | (ulong)AVChannels.AV_CH_TOP_BACK_RIGHT | (ulong)AVChannels.AV_CH_TOP_BACK_CENTER | (ulong)AVChannels.AV_CH_TOP_FRONT_CENTER | (ulong)AVChannels.AV_CH_TOP_FRONT_LEFT | (ulong)AVChannels.AV_CH_TOP_FRONT_RIGHT),
            /// <summary>
            /// Only bits 29 and 30 are used, so this layout shares no speaker with STEREO even
            /// though both have 2 channels.
            /// </summary>
            AV_CH_LAYOUT_STEREO_DOWNMIX = ((ulong)AVChannels.AV_CH_STEREO_LEFT | (ulong)AVChannels.AV_CH_STEREO_RIGHT),
            /// <summary>
            /// The 6 bits of 5POINT1_BACK plus the 18 distinct bits listed here give the 24
            /// channels recorded for this layout in the dictionary.
            /// </summary>
            AV_CH_LAYOUT_22POINT2 = (AV_CH_LAYOUT_5POINT1_BACK | (ulong)AVChannels.AV_CH_FRONT_LEFT_OF_CENTER | (ulong)AVChannels.AV_CH_FRONT_RIGHT_OF_CENTER | (ulong)AVChannels.AV_CH_BACK_CENTER | (ulong)AVChannels.AV_CH_LOW_FREQUENCY_2 | (ulong)AVChannels.AV_CH_SIDE_LEFT | (ulong)AVChannels.AV_CH_SIDE_RIGHT | (ulong)AVChannels.AV_CH_TOP_FRONT_LEFT | (ulong)AVChannels.AV_CH_TOP_FRONT_RIGHT | (ulong)AVChannels.AV_CH_TOP_FRONT_CENTER | (ulong)AVChannels.AV_CH_TOP_CENTER | (ulong)AVChannels.AV_CH_TOP_BACK_LEFT | (ulong)AVChannels.AV_CH_TOP_BACK_RIGHT | (ulong)AVChannels.AV_CH_TOP_SIDE_LEFT | (ulong)AVChannels.AV_CH_TOP_SIDE_RIGHT | (ulong)AVChannels.AV_CH_TOP_BACK_CENTER | (ulong)AVChannels.AV_CH_BOTTOM_FRONT_CENTER | (ulong)AVChannels.AV_CH_BOTTOM_FRONT_LEFT | (ulong)AVChannels.AV_CH_BOTTOM_FRONT_RIGHT),
        }

        /// <summary>
        /// AVInvalidAudioChannelsString exception
        /// </summary>
        public class AVInvalidAudioChannelsString : Exception 
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="message">The message</param>
            public AVInvalidAudioChannelsString(string message) : base(message) { }
        }

        //
        // Miscellaneous methods
        //

        /// <summary>
        /// Given ChannelLayout return it's string representation ex. 'mono', 'stereo'
        /// </summary>
        /// <param name="chLayoutMask">ChannelsLayout enumerator</param>
        /// <returns>string</returns>
        public static unsafe string ChannelsLayoutToString(ChannelsLayout chLayoutMask)
        {
            // Stays empty when FFmpeg does not accept the mask.
            string sRet = "";
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                // A stack local has a fixed address, so taking its address needs no fixed
                // statement.
                AVChannelLayout chLayout;
                // The layout is filled from the mask only when the call returns 0; any other
                // result leaves the empty string.
                if (ffmpeg.av_channel_layout_from_mask(&chLayout, (ulong)chLayoutMask) == 0)
                {
                    // The struct's address goes to the pointer overload, which does the text
                    // conversion for both overloads.
                    sRet = ChannelsLayoutToString(&chLayout);
                }
            }
            return sRet;
        }

        /// <summary>
        /// Given string representation (ex. 'mono', 'stereo') returns associated ChanelsLayout
        /// </summary>
        /// <param name="sChannels">ChannelsLayout string representation</param>
        /// <returns>ChannelsLayout enumerator</returns>
        /// <exception cref="AVInvalidAudioChannelsString"></exception>
        public static ChannelsLayout GetChannelsLayoutByString(string sChannels)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                // Enum.GetValues orders the members by their unsigned value, so if two members had
                // the same text the smaller mask would win. Each member costs one native
                // conversion.
                foreach (ChannelsLayout channelsLayout in System.Enum.GetValues(typeof(ChannelsLayout)))
                {
                    // The comparison is exact and case-sensitive, so the input must match FFmpeg's
                    // text byte for byte.
                    if (ChannelsLayoutToString(channelsLayout) == sChannels)
                    {
                        return channelsLayout;
                    }
                }
            }
            // Reached when no member's text equals the input, including when the input is null,
            // because no conversion returns null.
            throw new AVInvalidAudioChannelsString(String.Format("Unknown '{0}' channels.", sChannels));
        }

        /// <summary>
        /// Given ChannelsLayout return it's string representation ex. 'mono', 'stereo'
        /// </summary>
        /// <param name="ChannelsLayout">AVChannelLayout pointer</param>
        /// <returns>string</returns>
        public static unsafe string ChannelsLayoutToString(AVChannelLayout *ChannelsLayout)
        {
            // Returned unchanged when FFmpeg reports an error or writes nothing.
            string sRet = "";
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                // 1024 bytes bounds the text FFmpeg can write for one layout.
                byte[] bytes = new byte[1024];
                // Pinning stops the garbage collector from moving the array while native code
                // writes into it.
                fixed (byte* buf = bytes)
                {
                    int ret = ffmpeg.av_channel_layout_describe(ChannelsLayout, buf, (ulong)bytes.Length);
                    // A zero or negative return leaves the empty string.
                    if (ret > 0)
                    {
                        // The text ends at the terminating zero: whether the return value counts
                        // that zero depends on the FFmpeg version, and it may exceed the buffer.
                        int iLength = Array.IndexOf(bytes, (byte)0);
                        // Example: if the buffer holds "stereo" followed by a zero byte, IndexOf
                        // returns 6 and exactly those 6 bytes are decoded; a buffer with no zero
                        // byte is decoded in full.
                        sRet = Encoding.UTF8.GetString(bytes, 0, iLength < 0 ? bytes.Length : iLength);
                    }
                }
            }
            return sRet;
        }

        /// <summary>
        /// A thread to read standard error output from ffmpeg.exe and print it in console
        /// </summary>
        /// <param name="process"></param>
        private static void ReadErrorOutput(Process process)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                // ReadLine returns null only once ffmpeg closes its error stream, which ends the
                // loop and the task.
                string sLine = null;
                while ((sLine = process.StandardError.ReadLine()) != null)
                {
                    // Draining standard error on its own task keeps that pipe from filling up,
                    // which could otherwise stall ffmpeg while the caller is blocked reading
                    // standard output.
                    BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sLine);
                }
            }
        }

        /// <summary>
        /// Progress callback
        /// </summary>
        /// <param name="dCurrentValue">Processed seconds</param>
        /// <param name="dTotal">Total seconds</param>
        /// <returns>true to continue false to cancel</returns>
        public delegate bool ProgressCallback(double dCurrentValue, double dTotal);

        /// <summary>
        /// End of progress callback
        /// </summary>
        /// <param name="bResult">The result of the operation</param>
        public delegate void EndOfProgressCallback(bool bResult);

        /// <summary>
        /// AppendSilentAudioTrack() append silent track to a movie
        /// </summary>
        /// <param name="sFFMPEGPath">path to folder containing ffmpeg.exe and ffprobe.exe</param>
        /// <param name="sInputFilename">Input movie filename</param>
        /// <param name="sOutputFilename">Output movie filename</param>
        /// <param name="iSampleRate">Sampling rate</param>
        /// <param name="chLayout">Channel layout</param>
        /// <param name="sAudioCodec">Audio codec</param>
        /// <param name="pProgressCallback">Progress callback</param>
        /// <returns>result</returns>
        public static bool AppendSilentAudioTrack(string sFFMPEGPath, string sInputFilename, string sOutputFilename, int iSampleRate, ChannelsLayout chLayout, string sAudioCodec, ProgressCallback pProgressCallback)
        {
            // Becomes true only for a run that is not cancelled and in which ffmpeg exits with
            // code 0.
            bool bRet = false;
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                // Declared outside the try so the catch and the cleanup can reach them; errorTask
                // is set only after Start succeeds, so a non-null task means ffmpeg was started.
                Task errorTask = null;
                Process process = null;

                try
                {
                    // If FFmpeg rejects the mask this is empty, and the anullsrc option is then
                    // passed with an empty channel_layout.
                    string sChLayout = ChannelsLayoutToString(chLayout);

                    AVUtils.ListOfStreamInfo streamsInfo = AVUtils.GetFileInfo(sFFMPEGPath, sInputFilename, false);

                    // Find out video duration in seconds
                    double dTotal = 0;
                    // Only the first video stream's duration is used, and the loop stops there.
                    foreach (AVUtils.TStreamInfo streamInfo in streamsInfo)
                    {
                        if (streamInfo.StreamType == AVUtils.TStreamType.Video)
                        {
                            dTotal = streamInfo.dDurationSecs;
                            break;
                        }
                    }

                    // If it's zero, load the whole file
                    if (dTotal <= 0.001)
                    {
                        // The threshold also catches a negative duration and a file without a
                        // video stream, where dTotal stays 0.
                        dTotal = AVUtils.GetMovieLength(sInputFilename, sFFMPEGPath);
                    }

                    // -y overwrites an existing output file, and -progress pipe:1 makes ffmpeg
                    // write key=value progress lines to standard output, where the loop below
                    // reads them.
                    string sArgs = "-y -progress pipe:1 ";
                    // The invariant format keeps the sample rate free of group separators.
                    // Example: mono, 44100 and aac give "-f lavfi -i
                    // anullsrc=channel_layout=mono:sample_rate=44100 -i "in.mp4" -c:v copy -c:a
                    // aac -shortest "out.mp4"". The generated silence has no end, so -shortest
                    // ends the output with the movie; quotes inside file names are escaped, and a
                    // null name becomes empty.
                    sArgs += String.Format(NumberFormatInfo.InvariantInfo,
                        " -f lavfi -i anullsrc=channel_layout={0}:sample_rate={1} -i \"{2}\" -c:v copy -c:a {3} -shortest \"{4}\"",
                        sChLayout,
                        iSampleRate,
                        sInputFilename?.Replace("\"", "\\\""),
                        sAudioCodec,
                        sOutputFilename?.Replace("\"", "\\\""));

                    BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "sArgs: {0}", sArgs);

                    // Start ffmpeg and get output
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = sFFMPEGPath + "ffmpeg.exe",
                            Arguments = sArgs,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            RedirectStandardError = true
                        },

                        EnableRaisingEvents = true
                    };

                    // FileName is the folder string joined directly to "ffmpeg.exe", so
                    // sFFMPEGPath must end with a directory separator. A Start failure is caught,
                    // and because errorTask is still null at that point, nothing is killed.
                    process.Start();

                    string sLine = null;

                    bool bContinue = true;

                    // The stderr reader must start before the blocking stdout loop, so both pipes
                    // are drained at the same time.
                    errorTask = Task.Run(() => ReadErrorOutput(process));

                    // The loop ends when ffmpeg closes standard output, either at a normal exit or
                    // after Kill.
                    while ((sLine = process.StandardOutput.ReadLine()) != null)
                    {
                        BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sLine);

                        if (sLine.StartsWith("out_time_us="))
                        {
                            long lTotalUs = 0;
                            // Example: "out_time_us=2500000" parses to 2500000 microseconds, which
                            // is 2.5 seconds; a value that does not parse is skipped and no
                            // callback is made for it.
                            if (Int64.TryParse(sLine.Split('=')[1], NumberStyles.Any, CultureInfo.InvariantCulture, out lTotalUs))
                            {
                                double dCurrentValue = (double)lTotalUs / 1000000.0;

                                if (pProgressCallback != null)
                                {
                                    // dTotal is the duration found before the run started, so the
                                    // ratio dCurrentValue / dTotal is the fraction done.
                                    bContinue = pProgressCallback(dCurrentValue, dTotal);
                                }
                            }
                        }

                        // break if requested so
                        if (!bContinue)
                        {
                            // The loop keeps reading after Kill until the pipe closes, and
                            // bContinue stays false for the rest of the run.
                            process.Kill();
                        }
                    }

                    // Waiting for the exit makes ExitCode readable below.
                    process.WaitForExit();

                    // A last call at 100 percent after a run that was not cancelled; its return
                    // value decides the result, so a callback that cancels here also makes the
                    // method return false. A failed ffmpeg run fails the method too.
                    if (bContinue && pProgressCallback != null)
                    {
                        bContinue = pProgressCallback(dTotal, dTotal);
                    }

                    // A killed process ends with a non-zero code, but here bContinue is already
                    // false, so both conditions agree on a cancelled run.
                    if (bContinue && process.ExitCode == 0)
                    {
                        bRet = true;
                    }
                }
                catch (System.Exception ex)
                {
                    // ToString logs the stack trace as well as the message.
                    BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", ex.ToString());
                    // A started ffmpeg is ended, so that its error output closes and the wait
                    // below returns.
                    if (errorTask != null)
                    {
                        process.Kill();
                    }
                }

                // Waiting here means the reader has finished with the process streams before
                // Dispose runs.
                if (errorTask != null)
                {
                    // ensure the thread has been toerminated
                    errorTask.Wait();
                }
                // process is still null if GetFileInfo, the duration lookup or the argument
                // building threw.
                process?.Dispose();
            }
            return bRet;
        }

        /// <summary>
        /// Converts ChannelsLayout into # of channels
        /// </summary>
        /// <param name="chLayoutMask">ChannelsLayout enumerator</param>
        /// <returns>int # of channels</returns>
        public static unsafe int ChannelsLayoutToChannelsNumber(ChannelsLayout chLayoutMask)
        {
            // Stays 0 when FFmpeg rejects the mask.
            int iRetChannels = 0;
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                AVChannelLayout chLayout;
                if (ffmpeg.av_channel_layout_from_mask(&chLayout, (ulong)chLayoutMask) == 0)
                {
                    // For a layout built from a mask this is the number of set bits, e.g. 6 for
                    // 5POINT1's 0x60F.
                    iRetChannels = chLayout.nb_channels;
                }
            }
            return iRetChannels;
        }

        /// <summary>
        /// Returns the default channel layout for a given number of channels
        /// </summary>
        /// <param name="iChannelsNumber">Number of channels</param>
        /// <returns>ChannelsLayout enumerator</returns>
        public static unsafe ChannelsLayout DefaultChannelsLayout(int iChannelsNumber)
        {
            // This starting value is always overwritten below.
            ChannelsLayout chRetLayout = ChannelsLayout.AV_CH_LAYOUT_MONO;
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                AVChannelLayout chLayout;
                // FFmpeg picks its default layout for the count; for example 2 channels give the
                // stereo mask 0x3.
                ffmpeg.av_channel_layout_default(&chLayout, iChannelsNumber);
                // The raw mask is cast directly, so the result can be a value that matches no
                // named member.
                chRetLayout = (ChannelsLayout)chLayout.u.mask;
            }
            return chRetLayout;
        }

        /// <summary>
        /// AppendSilentAudioTrackAsync() as async method
        /// </summary>
        /// <param name="sFFMPEGPath">path to folder containing ffmpeg.exe and ffprobe.exe</param>
        /// <param name="sInputFilename">Input movie filename</param>
        /// <param name="sOutputFilename">Output movie filename</param>
        /// <param name="iSampleRate">Sampling rate</param>
        /// <param name="chLayout">Channel layout</param>
        /// <param name="sAudioCodec">Audio codec</param>
        /// <param name="pProgressCallback">Progress callback</param>
        /// <returns></returns>
        public static async Task<bool> AppendSilentAudioTrackAsync(string sFFMPEGPath, string sInputFilename, string sOutputFilename, int iSampleRate, ChannelsLayout chLayout, string sAudioCodec, ProgressCallback pProgressCallback)
        {
            // Returns the result of AppendSilentAudioTrack unchanged.
            bool bRet = false;
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                // The blocking conversion runs on a thread-pool thread, so the progress callback
                // is also called there and not on the caller's context.
                bRet = await Task.Run(() =>
                {
                    return AppendSilentAudioTrack(sFFMPEGPath, sInputFilename, sOutputFilename, iSampleRate, chLayout, sAudioCodec, pProgressCallback);
                });
            }
            return bRet;
        }
    }
}
