using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using BBLogLibraryCore;
using FFmpeg.AutoGen;

using static FFmpeg.AutoGen.ffmpeg;

namespace VideoLibrary
{
public partial class AVAudioDecoder
  {
  // libavfilter's buffer source flags, which the binding leaves out (buffersrc.h gives them as an
  // unnamed enum, the same in FFmpeg 5.1 and 7.1).
  internal const int AV_BUFFERSRC_FLAG_PUSH = 4;
  internal const int AV_BUFFERSRC_FLAG_KEEP_REF = 8;

  private partial class TAVAudioFilterGraph
    {
    /// <summary>
    /// abuffer → atempo → aformat (interleaved float) → abuffersink. dSpeedMultiplier stretches
    /// time as the player's does: 2 plays at half speed, atempo 0.5. One atempo goes no lower
    /// than 0.5, so a slower tempo is split into two equal stages, as TAVConverter does.
    /// </summary>
    public unsafe TAVAudioFilterGraph(int iTimebaseNum, int iTimebaseDen, int iSampleRate, string sSampleFormat, string sChannelLayout, double dSpeedMultiplier)
      {
      using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
        {
        double dTempo = 1.0 / dSpeedMultiplier;
        string sTempo = dTempo >= 0.5 ? string.Format(CultureInfo.InvariantCulture, "atempo={0}", dTempo) : string.Format(CultureInfo.InvariantCulture, "atempo={0},atempo={0}", Math.Sqrt(dTempo));
        string sArgs = string.Format(CultureInfo.InvariantCulture, "time_base={0}/{1}:sample_rate={2}:sample_fmt={3}:channel_layout={4}", iTimebaseNum, iTimebaseDen, iSampleRate, sSampleFormat, sChannelLayout);
        pFilterGraph = avfilter_graph_alloc();
        AVFilterContext* pIn;
        AVFilterContext* pOut;
        if (avfilter_graph_create_filter(&pIn, avfilter_get_by_name("abuffer"), "in", sArgs, null, pFilterGraph) < 0 ||
            avfilter_graph_create_filter(&pOut, avfilter_get_by_name("abuffersink"), "out", null, null, pFilterGraph) < 0)
          {
          BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Unable to create the buffers for '{0}'", sArgs);
          return;
          }
        AVFilterInOut* pOutputs = AVFilters.Append(null, 0, pIn);
        AVFilterInOut* pInputs = AVFilters.Append(null, 1, pOut);
        int iRes = avfilter_graph_parse_ptr(pFilterGraph, "[L0]" + sTempo + ",aformat=sample_fmts=flt[L1]", &pInputs, &pOutputs, null);
        if (iRes >= 0)
          iRes = avfilter_graph_config(pFilterGraph, null);
        avfilter_inout_free(&pInputs);
        avfilter_inout_free(&pOutputs);
        if (iRes < 0)
          {
          BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Unable to create the graph for '{0}', {1}: {2}", sArgs, sTempo, iRes);
          return;
          }
        pInputBufferContext = pIn;
        pOutputBufferContext = pOut;
        bCanUse = true;
        }
      }


    /// <summary>
    /// The next filtered frame, which the caller frees; null when none is ready.
    /// </summary>
    public unsafe AVFrame* Pull()
      {
      AVFrame* pFrame = av_frame_alloc();
      if (av_buffersink_get_frame(pOutputBufferContext, pFrame) < 0)
        av_frame_free(&pFrame);
      return pFrame;
      }


    private unsafe void FreeAVObjects()
      {
      AVFilterGraph* pGraph = pFilterGraph;
      if (pGraph != null)
        avfilter_graph_free(&pGraph);
      pFilterGraph = null;
      pInputBufferContext = null;
      pOutputBufferContext = null;
      bCanUse = false;
      }
    }


  /// <summary>
  /// Opens the decoder of an audio stream. Its frames come out as interleaved 32-bit float, at
  /// the stream's sample rate and channels.
  /// </summary>
  internal unsafe AVAudioDecoder(AVStream* pStream)
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      qFrames= new ConcurrentQueue<TAudioFrame>();
      pNewFrameEvent= new AutoResetEvent(false);
      listClips= new AVClips(0, 0, 0);
      dSpeedMultiplier= dNewSpeedMultiplier= 1.0;
      lFirstPacketPTS= AV_NOPTS_VALUE;
      AVCodecParameters* pParameters= AVUtils.GetStreamCodecParameters(pStream, out AVRational rTimeBase);
      dTimebaseNum= rTimeBase.num;
      dTimebaseDen= rTimeBase.den;
      pavdecoder= avcodec_find_decoder(pParameters->codec_id);
      pdecoder_ctx= avcodec_alloc_context3(pavdecoder);
      if (pavdecoder == null || avcodec_parameters_to_context(pdecoder_ctx, pParameters) < 0 || avcodec_open2(pdecoder_ctx, pavdecoder, null) < 0)
        {
        BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Unable to open the decoder of codec {0}", pParameters->codec_id);
        return;
        }
      // The context's audio fields lie elsewhere in FFmpeg 5.1 than in the binding, so the rate
      // and the channels are read as options; the sample format comes with the first frame,
      // which builds the filter graph.
      long lSampleRate;
      int iRes= av_opt_get_int(pdecoder_ctx, "ar", 0, &lSampleRate);
      fixed (AVChannelLayout* pLayout = &ch_layout_in)
        {
        iRes= Math.Min(iRes, av_opt_get_chlayout(pdecoder_ctx, "ch_layout", 0, pLayout));
        }
      ch_layout= ch_layout_in;
      iSampleRateIn= iSampleRate= (int)lSampleRate;
      SampleFormat= AVSampleFormat.AV_SAMPLE_FMT_FLT;
      iChannels= ch_layout_in.nb_channels;
      iBits= 32;
      bCanUse= iRes >= 0 && iSampleRate > 0 && iChannels > 0;
      }
    }


  unsafe void FreeNativeObjects()
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      if (pAVAudioFilterGraph != null)
        pAVAudioFilterGraph.Dispose();
      pAVAudioFilterGraph= null;
      AVCodecContext* pContext= pdecoder_ctx;
      if (pContext != null)
        avcodec_free_context(&pContext);
      pdecoder_ctx= null;
      bCanUse= false;
      }
    }


  /// <summary>
  /// True once the timing of the frames after a seek has been set: from the first frame the
  /// decoder gives then, the sequence's first samples.
  /// </summary>
  bool bSequenceStarted;

  /// <summary>
  /// Filters what the decoder holds and queues it. Timestamps are the player's, the stream time
  /// stretched by the speed multiplier: the sequence's start, then its samples at the output
  /// rate. A new sequence starts with a new graph, holding no samples from before the seek, at
  /// the speed staged in SpeedMultiplier.
  /// </summary>
  unsafe void ReadDecodedFrames()
    {
    AVFrame* pFrame= av_frame_alloc();
    try
      {
      while (avcodec_receive_frame(pdecoder_ctx, pFrame) >= 0)
        {
        if (bFirstFrameAfterSeek && !bSequenceStarted)
          {
          if (pAVAudioFilterGraph != null)
            pAVAudioFilterGraph.Dispose();
          pAVAudioFilterGraph= null;
          dSpeedMultiplier= dNewSpeedMultiplier;
          SampleFormatIn= (AVSampleFormat)pFrame->format;
          CreateFilterGraph();
          dStartTimestampSecs= (pFrame->pts != AV_NOPTS_VALUE ? pFrame->pts : lFirstPacketPTS) * dTimebaseNum / dTimebaseDen;
          lTotalSamplesPushed= 0;
          bSequenceStarted= true;
          }
        if (pAVAudioFilterGraph != null && pAVAudioFilterGraph.Push(pFrame))
          {
          AVFrame* pFiltered;
          while ((pFiltered= pAVAudioFilterGraph.Pull()) != null)
            {
            int iLength= pFiltered->nb_samples * iChannels * sizeof(float);
            TAudioFrame pAudioFrame= new TAudioFrame(iLength, pFiltered->nb_samples, dStartTimestampSecs * dSpeedMultiplier + (double)lTotalSamplesPushed / iSampleRate, bFirstFrameAfterSeek);
            Marshal.Copy((IntPtr)pFiltered->data[0], pAudioFrame.bBuffer, 0, iLength);
            lTotalSamplesPushed+= pFiltered->nb_samples;
            bFirstFrameAfterSeek= false;
            bSequenceStarted= false;
            lock (this)
              {
              qFrames.Enqueue(pAudioFrame);
              }
            pNewFrameEvent.Set();
            av_frame_free(&pFiltered);
            }
          }
        av_frame_unref(pFrame);
        }
      }
    finally
      {
      av_frame_free(&pFrame);
      }
    }
  }
}
