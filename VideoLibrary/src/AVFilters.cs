/*
 * Builds and runs the player's libavfilter graph from an AVFiltersGraphParameters description.
 * Create turns each BufferFilter into a "buffer" source and each BufferSinkFilter into a
 * "buffersink" limited to RGB24, then joins every Filter's text into one graph string. Link labels
 * "[Ln]" in that string attach to the sources and sinks through the AVFilterInOut lists. Sources
 * and sinks are kept by name in dictContexts, so PushFrame and PullFrame work only after a
 * successful Create. Reset rebuilds from the stored parameters, and SetFilterParameter sends
 * runtime commands to the graph in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BBLogLibraryCore;
using FFmpeg.AutoGen;

namespace VideoLibrary
{
    /// <summary>
    /// The player's libavfilter graph: buffer sources that frames are pushed into, filters given as
    /// filter text, and buffer sinks that give RGB24 frames, the format the player draws. The parts
    /// are joined by link numbers: a buffer writes its link, each filter reads its input links and
    /// writes its output link, and a sink reads its link.
    /// </summary>
    public unsafe class AVFilters : IDisposable
    {
        public static string sMainInput = "in";
        public static string sMainOutput = "out";

        public enum TFilterType
        {
            Video,
            Audio
        }

        public class AVVideoSourceParameters
        {
            public AVPixelFormat PixelFormat;
            public int iTimeBaseNum;
            public int iTimeBaseDen;
            public int iPixelAspectNum;
            public int iPixelAspectDen;

            public AVVideoSourceParameters(AVPixelFormat PixelFormat, int iTimeBaseNum, int iTimeBaseDen, int iPixelAspectNum, int iPixelAspectDen)
            {
                this.PixelFormat = PixelFormat;
                this.iTimeBaseNum = iTimeBaseNum;
                this.iTimeBaseDen = iTimeBaseDen;
                this.iPixelAspectNum = iPixelAspectNum;
                this.iPixelAspectDen = iPixelAspectDen;
            }
        }

        /// <summary>
        /// A video source: iOutput is the link number its frames leave on, and filter text reads
        /// them through the label of that number.
        /// </summary>
        public class BufferFilter
        {
            public string sName;
            public int iWidth;
            public int iHeight;
            public AVVideoSourceParameters pParameters;
            public int iOutput;

            public BufferFilter(string sName, int iWidth, int iHeight, AVVideoSourceParameters pParameters, int iOutput)
            {
                this.sName = sName;
                this.iWidth = iWidth;
                this.iHeight = iHeight;
                this.pParameters = pParameters;
                this.iOutput = iOutput;
            }
        }

        /// <summary>
        /// Create writes each filter as its input labels, then sFilter, then its output label, so
        /// arrInputs and iOutput must match link numbers used by buffers, sinks or other filters.
        /// </summary>
        public class Filter
        {
            public string sName;
            public TFilterType FilterType;
            public string sFilter;
            public int[] arrInputs;
            public int iOutput;

            public Filter(string sName, TFilterType FilterType, string sFilter, int[] arrInputs, int iOutput)
            {
                this.sName = sName;
                this.FilterType = FilterType;
                this.sFilter = sFilter;
                this.arrInputs = arrInputs;
                this.iOutput = iOutput;
            }
        }

        /// <summary>
        /// Create links only arrInputs[0] to the sink.
        /// </summary>
        public class BufferSinkFilter
        {
            public string sName;
            public int[] arrInputs;

            public BufferSinkFilter(string sName, int[] arrInputs)
            {
                this.sName = sName;
                this.arrInputs = arrInputs;
            }
        }

        public class AVFiltersGraphParameters
        {
            public List<BufferFilter> lBuffers = new List<BufferFilter>();
            public List<Filter> lFiltersSequence = new List<Filter>();
            public List<BufferSinkFilter> lBufferSinks = new List<BufferSinkFilter>();
            /// <summary>
            /// Files the filters read besides the frames pushed, such as watermark images.
            /// </summary>
            public List<string> listInputFiles = new List<string>();
            /// <summary>
            /// The same effects as a conversion's -filter_complex argument.
            /// </summary>
            public string sFFMPEGArguments = "";
            /// <summary>
            /// The size of the frames the main sink gives, set once the graph is created.
            /// </summary>
            public int iCurrentWidth;
            public int iCurrentHeight;
        }

        /// <summary>
        /// Null until a Create succeeds; it then owns the graph and every context in it.
        /// </summary>
        private AVFilterGraph* pFilterGraph;
        /// <summary>
        /// Source and sink contexts by name; a repeated name keeps the context created last.
        /// </summary>
        private Dictionary<string, IntPtr> dictContexts = new Dictionary<string, IntPtr>();
        /// <summary>
        /// Kept so that Reset can rebuild the same graph.
        /// </summary>
        private AVFiltersGraphParameters pParameters;

        public bool CanUse { get { return pFilterGraph != null; } }

        public AVFilterGraph* FilterGraph { get { return pFilterGraph; } }

        /// <summary>
        /// Link(1) gives "[L1]", the label form Append's "L1" names match.
        /// </summary>
        private static string Link(int iLink)
        {
            return "[L" + iLink + "]";
        }

        /// <summary>
        /// Prepends to the list, so entries come out reversed; parsing matches them by name, so
        /// order is irrelevant. Only pad 0 of each context is linked.
        /// </summary>
        internal static AVFilterInOut* Append(AVFilterInOut* pList, int iLink, AVFilterContext* pContext)
        {
            AVFilterInOut* pInOut = ffmpeg.avfilter_inout_alloc();
            pInOut->name = ffmpeg.av_strdup("L" + iLink);
            pInOut->filter_ctx = pContext;
            pInOut->pad_idx = 0;
            pInOut->next = pList;
            return pInOut;
        }

        /// <summary>
        /// Builds the graph; false, with nothing built, when a part fails.
        /// </summary>
        public bool Create(AVFiltersGraphParameters pParameters)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                // The old graph goes first, so a failed Create leaves CanUse false rather than the
                // previous graph.
                FreeAVObjects();
                this.pParameters = pParameters;
                // Held in a local until the end, so the finally block can free a half-built graph.
                AVFilterGraph* pGraph = ffmpeg.avfilter_graph_alloc();
                AVFilterInOut* pOutputs = null;
                AVFilterInOut* pInputs = null;
                try
                {
                    foreach (BufferFilter pBuffer in pParameters.lBuffers)
                    {
                        AVVideoSourceParameters p = pBuffer.pParameters;
                        // Pixel format goes in as its integer value, and a zero or negative aspect
                        // part becomes 1: num 0, den 0 gives "pixel_aspect=1/1".
                        string sArgs = string.Format(CultureInfo.InvariantCulture, "video_size={0}x{1}:pix_fmt={2}:time_base={3}/{4}:pixel_aspect={5}/{6}",
                            pBuffer.iWidth, pBuffer.iHeight, (int)p.PixelFormat, p.iTimeBaseNum, p.iTimeBaseDen, Math.Max(p.iPixelAspectNum, 1), Math.Max(p.iPixelAspectDen, 1));
                        AVFilterContext* pContext;
                        if (ffmpeg.avfilter_graph_create_filter(&pContext, ffmpeg.avfilter_get_by_name("buffer"), pBuffer.sName, sArgs, null, pGraph) < 0)
                            throw new InvalidOperationException("buffer " + sArgs);
                        dictContexts[pBuffer.sName] = (IntPtr)pContext;
                        // A source is an open output, so the text's input label with the same
                        // number binds to it.
                        pOutputs = Append(pOutputs, pBuffer.iOutput, pContext);
                    }
                    foreach (BufferSinkFilter pSink in pParameters.lBufferSinks)
                    {
                        // Allocated without init because pix_fmts must be set before
                        // avfilter_init_str; the binary option holds one int, so RGB24 is the only
                        // format the sink accepts.
                        AVFilterContext* pContext = ffmpeg.avfilter_graph_alloc_filter(pGraph, ffmpeg.avfilter_get_by_name("buffersink"), pSink.sName);
                        int iRGB24 = (int)AVPixelFormat.AV_PIX_FMT_RGB24;
                        if (pContext == null || ffmpeg.av_opt_set_bin(pContext, "pix_fmts", (byte*)&iRGB24, sizeof(int), ffmpeg.AV_OPT_SEARCH_CHILDREN) < 0 || ffmpeg.avfilter_init_str(pContext, null) < 0)
                            throw new InvalidOperationException("buffersink");
                        dictContexts[pSink.sName] = (IntPtr)pContext;
                        // A sink is an open input, bound to the text's output label of that
                        // number.
                        pInputs = Append(pInputs, pSink.arrInputs[0], pContext);
                    }
                    // A Filter with inputs {0}, text "copy" and output 1 becomes "[L0]copy[L1]";
                    // filters are joined with ";".
                    string sGraph = string.Join(";", pParameters.lFiltersSequence.Select(x => string.Concat(x.arrInputs.Select(Link)) + x.sFilter + Link(x.iOutput)));
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Graph '{0}'", sGraph);
                    // Parsing consumes the matched entries and leaves any unmatched ones in
                    // pInputs and pOutputs, which the finally block frees.
                    int iRes = ffmpeg.avfilter_graph_parse_ptr(pGraph, sGraph, &pInputs, &pOutputs, null);
                    // The assignment inside the condition makes the message carry the code of
                    // whichever step failed.
                    if (iRes < 0 || (iRes = ffmpeg.avfilter_graph_config(pGraph, null)) < 0)
                        throw new InvalidOperationException("graph error " + iRes);
                    // The first sink gives the size recorded, the main output in the graph
                    // GenerateGraph builds, where a reduce factor changes it from the source size.
                    if (pParameters.lBufferSinks.Count > 0)
                    {
                        AVFilterContext* pSink = (AVFilterContext*)dictContexts[pParameters.lBufferSinks[0].sName];
                        pParameters.iCurrentWidth = ffmpeg.av_buffersink_get_w(pSink);
                        pParameters.iCurrentHeight = ffmpeg.av_buffersink_get_h(pSink);
                    }
                    // Ownership moves to the field; nulling the local keeps the finally block from
                    // freeing the live graph.
                    pFilterGraph = pGraph;
                    pGraph = null;
                    return true;
                }
                catch (InvalidOperationException ex)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Unable to create the graph: {0}", ex.Message);
                    // These contexts belonged to the graph being freed. pParameters stays set, so
                    // a later Reset tries again.
                    dictContexts.Clear();
                    return false;
                }
                finally
                {
                    // Runs on success and failure alike.
                    ffmpeg.avfilter_inout_free(&pInputs);
                    ffmpeg.avfilter_inout_free(&pOutputs);
                    if (pGraph != null)
                        ffmpeg.avfilter_graph_free(&pGraph);
                }
            }
        }

        /// <summary>
        /// Drops the frames the graph holds, as after a seek, by building it again.
        /// </summary>
        public void Reset()
        {
            // Create overwrites iCurrentWidth and iCurrentHeight in the same parameters object.
            if (pParameters != null)
                Create(pParameters);
        }

        /// <summary>
        /// The graph takes its own reference: the caller still owns the frame.
        /// </summary>
        public bool PushFrame(string sBufferName, AVFrame* pAVFrame)
        {
            // An unknown name, or no graph built yet, gives false without touching the frame.
            if (!dictContexts.TryGetValue(sBufferName, out IntPtr pContext))
                return false;
            // With KEEP_REF the source adds its own reference, so the caller still unrefs or frees
            // the frame after the push.
            return ffmpeg.av_buffersrc_add_frame_flags((AVFilterContext*)pContext, pAVFrame, AVAudioDecoder.AV_BUFFERSRC_FLAG_KEEP_REF) >= 0;
        }

        /// <summary>
        /// The next filtered frame, which the caller frees; null when none is ready.
        /// </summary>
        public AVFrame* PullFrame(string sSinkName)
        {
            if (!dictContexts.TryGetValue(sSinkName, out IntPtr pContext))
                return null;
            // A failed read, when no frame is ready yet or at end of stream, frees the frame and
            // returns null; callers loop until null, as ReadDecodedFrames does with the audio
            // graph.
            AVFrame* pFrame = ffmpeg.av_frame_alloc();
            if (ffmpeg.av_buffersink_get_frame((AVFilterContext*)pContext, pFrame) < 0)
                ffmpeg.av_frame_free(&pFrame);
            return pFrame;
        }

        /// <summary>
        /// Changes an option of the effect's filters while frames run through them.
        /// </summary>
        public bool SetFilterParameter(AVEffects.AVEffect pAVEffect, string sParameterName, double dValue)
        {
            // The target is the filter name, not an instance name, so every filter of that kind
            // gets the command; 0.5 is sent as "0.5" whatever the culture.
            return pFilterGraph != null && ffmpeg.avfilter_graph_send_command(pFilterGraph, pAVEffect.EffectName, sParameterName, dValue.ToString(CultureInfo.InvariantCulture), null, 0, 0) >= 0;
        }

        /// <summary>
        /// Turns the hue of any hue filter, to try commands on a running graph.
        /// </summary>
        public void TestDynamicHue()
        {
            // The result is ignored; the call only takes effect where a filter named hue exists.
            if (pFilterGraph != null)
                ffmpeg.avfilter_graph_send_command(pFilterGraph, "hue", "h", "90", null, 0, 0);
        }

        /// <summary>
        /// avfilter_graph_free takes the pointer's address and nulls it, so a local copy is passed
        /// and the field is cleared separately.
        /// </summary>
        private void FreeAVObjects()
        {
            AVFilterGraph* pGraph = pFilterGraph;
            if (pGraph != null)
                ffmpeg.avfilter_graph_free(&pGraph);
            pFilterGraph = null;
            dictContexts.Clear();
        }

        public void Dispose()
        {
            FreeAVObjects();
        }
    }
}
