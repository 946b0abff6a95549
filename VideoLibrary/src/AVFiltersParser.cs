using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

using BBLogLibraryCore;

namespace VideoLibrary
{
/// <summary>
/// Splits a "-filter_complex" argument into ';'-separated filter chains, each classified as audio
/// or video. It then rebuilds the whole string, or just the audio or video part, and can extend the
/// last audio or video chain with new filters linked by generated labels.
/// </summary>
internal class AVFiltersParser
  {
  // audio filters which we know about
  // if a filter content contains any of these strings then the filter will be treated as audio filter
  // this could be wrong as the content could relate to a video filter
  // like if we used scale video filter with 100:100 which anullsrc audio filter understands as stream number
  static string[] aKnownAudioFilters = new string[] { "asetpts",
                                        "atempo",
                                        "acopy",
                                        "anullsrc",
                                        "atrim",
                                        "afade",
                                        "areverse",
                                        "adelay" };


  enum FilterType : int
    {
    Unknown = 0,
    Video= 1,
    Audio= 2
    }


  // a class to represent one filter in filter_complex
  // we don't parse the filter content so it is all in one string returned by Content
  private class FilterStr
    {
    FilterType fType;
    public FilterType Type
      { get { return fType; } }

    string sFilterString;
    public string Content
      { get { return sFilterString; } }

    /// <summary>
    /// A chain of unknown type is typed by its content; an audio or video chain added by the
    /// parser keeps the type it was given. A chain holds no known audio filter name and is still
    /// audio only when it is a concat with "v=0", meaning zero video outputs.
    /// </summary>
    public FilterStr(FilterType fType, string sFilterString)
      {
      this.fType= fType;
      this.sFilterString= sFilterString;

      if (fType != FilterType.Unknown)
        {
        return;
        }

      if (IsAudioByContent())
        {
        this.fType= FilterType.Audio;
        }
      else
        {
        this.fType= FilterType.Video;

        if (sFilterString.Contains("]concat=") && sFilterString.Contains("v=0"))
          {
          this.fType= FilterType.Audio;
          }
        }
      }


    // if the Content ends with an output e.g. "[a1003]" without quotes
    public bool HasOutput()
      {
      // A chain counts as having an output when its trimmed text ends in ']'. A chain that ends in
      // a filter argument has no output label.
      string sTestForOutput= sFilterString.Trim();
      if (sTestForOutput.EndsWith("]"))
        {
        return true;
        }

      return false;
      }


    // sOutput e.g. "[a1003]" without quotes
    // Content modified should end with the output e.g. [a1003]
    public void AddOutput(string sOutput)
      {
      if (HasOutput())
        {
        string sError= $"Filter '{Content}' must not have any output";
        BBLog.Error(MethodBase.GetCurrentMethod(), "{0}", sError);
        throw new Exception(sError);
        }

      sFilterString += sOutput;
      }


    public bool IsAudioByContent()
      {
      using (new LogAuto(MethodBase.GetCurrentMethod()))
        {
        foreach (string sAudioFilter in aKnownAudioFilters)
          {
          if (sFilterString.Contains(sAudioFilter))
            {
            return true;
            }
          }

        return false;
        }
      }


    public bool HasANullSrcByContent()
      {
      using (new LogAuto(MethodBase.GetCurrentMethod()))
        {
        if (sFilterString.Contains("anullsrc"))
          {
          return true;
          }

        return false;
        }
      }


    // "[0:a]atrim=start=0.000000:end=2.400000[a2000]" ->
    // listInputs gets ["[0:a]"], listOutputs gets ["[a2000]"] and sPureFilterString gets "atrim=start=0.000000:end=2.400000"
    public void GetInputsAndOutputs(out List<string> listInputs,
                                    out List<string> listOutputs,
                                    out string sPureFilterString)
      {
      listInputs= new List<string>();
      listOutputs= new List<string>();
      sPureFilterString= "";

      bool bInputMode= true;
      int i = 0;

      for (; i < sFilterString.Length;)
        {
        // skip spaces
        for (; i < sFilterString.Length && (sFilterString[i] == ' ' || sFilterString[i] == '\t') ; i++)
          {
          }
        if (i >= sFilterString.Length)
          {
          break;
          }

        // inputs and outputs start with "["
        if (sFilterString[i] != '[')
          {
          // read prefix of the filter without any inputs/outputs
          bInputMode= false;
          for (;i < sFilterString.Length && sFilterString[i] != '[' ; i++)
            {
            sPureFilterString += sFilterString[i];
            }

          // ready for another filter to be processed
          continue;
          }

        // start of input/output
        string sInputOutput= $"{sFilterString[i]}";
        i++;

        // skip spaces
        for (; i < sFilterString.Length && (sFilterString[i] == ' ' || sFilterString[i] == '\t'); i++)
          {
          }
        // A '[' that is followed only by spaces and then the end of the string is silently
        // discarded, with no error.
        if (i >= sFilterString.Length)
          {
          // processed to the end of the filter_complex string
          break;
          }

        for (; i < sFilterString.Length && sFilterString[i] != ']' ; i++)
          {
          sInputOutput += sFilterString[i];
          }

        // A label with no closing ']' is treated as malformed and throws, instead of returning
        // partial lists.
        if (i >= sFilterString.Length)
          {
          string sError= $"Filter '{sFilterString}' input/output must end with ]";
          BBLog.Error(MethodBase.GetCurrentMethod(), "{0}", sError);
          throw new Exception(sError);
          }

        sInputOutput += sFilterString[i];

        if (bInputMode)
          {
          listInputs.Add(sInputOutput);
          }
        else
          {
          listOutputs.Add(sInputOutput);
          }

        i++;
        }

      sPureFilterString= sPureFilterString.Trim();
      }
    }


  // a class specific to representing a video filter
  private class VideoFilterStr : FilterStr
    {
    public VideoFilterStr(string sFilterString) : base(FilterType.Video, sFilterString)
      {
      }
    }


  // a class specific to representing an audio filter
  private class AudioFilterStr : FilterStr
    {
    public AudioFilterStr(string sFilterString) : base(FilterType.Audio, sFilterString)
      {
      }
    }


  List<FilterStr> listFilters= new List<FilterStr>();

  public AVFiltersParser()
    {
    using(new LogAuto(MethodBase.GetCurrentMethod()))
      {

      }
    }


  //"-filter_complex "anullsrc=channel_layout=stereo:sample_rate=48000:d=5.4,atrim=start=0.000000:end=2.400000[a2000];[a2000]areverse[a2001];[a2001]atrim=start=0.000000:end=2.400000[a2002];[a2002]afade=t=in:st=2.400000:d=2.400000,anullsrc=channel_layout=stereo[a2003];[a2003]atrim=start=0.000000:end=2.400000[a2004];[a2004]afade=t=in:st=4.800000:d=2.400000,adelay=delays=4800[a2005]""
  // "-filter_complex "[0:a]areverse,atrim=start=0.000000:end=2.400000[a1000];[a1000]atrim=start=0.000000:end=2.400000[a1001];[a1001]afade=t=in:st=2.400000:d=2.400000,anullsrc=channel_layout=stereo[a1002];[a1002]atrim=start=0.000000:end=2.400000[a1003];[a1003]afade=t=in:st=4.800000:d=2.400000,adelay=delays=4800[a1004]""
  // a[1003] and afade could not be [1:a]afade because 1:a is wrong information - links to the second file, not here
  public bool Parse(string sFiltersString)
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      bool bResult= false;

      sFiltersString= sFiltersString.Trim();
      if (sFiltersString.Length == 0)
        {
        BBLog.Info(MethodBase.GetCurrentMethod(), $"filter string is empty -> parsed OK");
        return true;
        }

      if (! sFiltersString.StartsWith("-filter_complex"))
        {
        BBLog.Error(MethodBase.GetCurrentMethod(), $"filter string must start with '-filter_complex'");
        return false;
        }

      // Replace removes every occurrence of the text, not just the leading one.
      sFiltersString= sFiltersString.Replace("-filter_complex", "").Trim();
      if (!sFiltersString.StartsWith("\""))
        {
        BBLog.Error(MethodBase.GetCurrentMethod(), $"filters must start with \"");
        return false;
        }

      if (!sFiltersString.EndsWith("\""))
        {
        BBLog.Error(MethodBase.GetCurrentMethod(), $"filters must end with \"");
        return false;
        }

      sFiltersString= sFiltersString.Replace("\"", "");

      // assuming filters separated by ;
      // we can't tokenize by , because for example fade filter uses a lot of ,

      bResult= ParseOnlyFilters(sFiltersString);

      // Returns true even if ParseOnlyFilters fails. That method currently only returns true.
      return true;
      }
    }


  public bool ParseOnlyFilters(string sFiltersString)
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      bool bResult = false;

      sFiltersString = sFiltersString.Trim();
      if (sFiltersString.Length == 0)
        {
        BBLog.Info(MethodBase.GetCurrentMethod(), $"filter string is empty -> parsed OK");
        return true;
        }


      // Splits only on ';' and not ',', because filter arguments such as fade contain commas.
      // Empty parts, such as from a trailing or doubled ';', are dropped.
      string[] sParts = sFiltersString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
      BBLog.Info(MethodBase.GetCurrentMethod(), "There are {0} parts in the filters string", sParts.Length);
      foreach (string sPart in sParts)
        {
        listFilters.Add(new FilterStr(FilterType.Unknown, sPart.Trim()));
        }

      bResult = true;
      return bResult;
      }
    }


  /// <summary>
  /// adds a filter complex string to the existing set of filter complex strings.
  /// this changes the filter map ready for when Construct() is called.
  /// </summary>
  /// <param name="sFilterComplex"></param>
  /// <returns></returns>
  public bool AppendFilterComplexStr(string sFilterComplex)
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      bool bResult= false;

      AVFiltersParser pAdditionalFilters= new AVFiltersParser();
      if (!pAdditionalFilters.Parse(sFilterComplex))
        {
        BBLog.Error(MethodBase.GetCurrentMethod(), $"pAdditionalFilters.Parse error");
        }
      else
        {
        foreach (FilterStr pFilterStr in pAdditionalFilters.listFilters)
          {
          listFilters.Add(pFilterStr);
          }

        bResult= true;
        }

      return bResult;
      }
    }


  /// <summary>
  /// Construct a filter complex string
  /// </summary>
  /// <returns></returns>
  public string Construct()
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      string sResult = "";

      if (listFilters.Count == 0)
        {
        BBLog.Info(MethodBase.GetCurrentMethod(), $"listFilters.Count == 0 -> no filters");
        return sResult;
        }

      foreach (FilterStr pFilter in listFilters)
        {
        if (sResult.Length > 0)
          {
          sResult += ";";
          }

        sResult += pFilter.Content;
        }

      if (sResult.Length > 0)
        {
        sResult= "-filter_complex \"" + sResult + "\""; 
        }

      return sResult;
      }
    }


  /// <summary>
  /// Construct a filter complex string but only include filters that match ConstructType
  /// </summary>
  /// <param name="ConstructType"></param>
  /// <returns></returns>
  string ConstructByType(FilterType ConstructType)
    {
    // Filters stay in list order. With no filters of the given type, the result is an empty
    // string, not an empty -filter_complex "".
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      string sResult = "";

      if (listFilters.Count == 0)
        {
        BBLog.Info(MethodBase.GetCurrentMethod(), $"listFilters.Count == 0 -> no filters");
        return sResult;
        }

      foreach (FilterStr pFilter in listFilters)
        {
        if (pFilter.Type != ConstructType)
          {
          continue;
          }
        if (sResult.Length > 0)
          {
          sResult += ";";
          }

        sResult += pFilter.Content;
        }

      if (sResult.Length > 0)
        {
        sResult = "-filter_complex \"" + sResult + "\"";
        }
      

      return sResult;
      }
    }


  public string ConstructAudio()
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      return ConstructByType(FilterType.Audio);
      }
    }


  public string ConstructVideo()
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      return ConstructByType(FilterType.Video);
      }
    }


  // find the last available audio filter
  FilterStr FindLastAudioFilter()
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      // find the last audio filter
      FilterStr pLastAudioFilter = null;
      // Scans from the end, so new filters always chain onto the most recently added audio chain.
      for (int i = listFilters.Count - 1; i >= 0; i--)
        {
        if (listFilters[i].Type == FilterType.Audio)
          {
          pLastAudioFilter = listFilters[i];
          break;
          }
        else
          {
          // a filter could be anullsrc which belongs to video but treats as
          // audio
          if (listFilters[i].IsAudioByContent())
            {
            // The constructor sets every Type to Audio or Video, so this branch and the matching
            // one in FindLastVideoFilter are reached only if a Type can be Unknown.
            if (listFilters[i].Type != FilterType.Video)
              {
              // ignore filter which is video for sure e.g. scale_npp
              pLastAudioFilter = listFilters[i];
              break;
              }
            }
          }
        }

      return pLastAudioFilter;
      }
    }


  FilterStr FindLastVideoFilter()
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      // find the last video filter
      FilterStr pLastVideoFilter = null;
      for (int i = listFilters.Count - 1; i >= 0; i--)
        {
        if (listFilters[i].Type == FilterType.Video)
          {
          pLastVideoFilter = listFilters[i];
          break;
          }
        else
          {
          // a filter could be anullsrc which belongs to video but treats as
          // audio
          // the opposite is false, we have not yet found and audio filter which doesn't contain
          // any of the known audio filters
          if (!listFilters[i].IsAudioByContent())
            {
            if (listFilters[i].Type != FilterType.Audio)
              {
              pLastVideoFilter = listFilters[i];
              break;
              }
            }
          }
        }

      return pLastVideoFilter;
      }
    }


  /// <summary>
  /// Tries [prefix1000] up to [prefix9999] and returns the first label not found as a substring of
  /// any filter. It throws if all 9000 labels are taken.
  /// </summary>
  string FindUnusedInputOutput(string sPrefix)
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      // find an unused input/output
      for (int iIOnumber = 1000; iIOnumber < 10000; iIOnumber++)
        {
        string sIOName = $"[{sPrefix}{iIOnumber}]";

        bool bIONameMatchWasFound = false;
        foreach (FilterStr pFilterStr in listFilters)
          {
          if (pFilterStr.Content.Contains(sIOName))
            {
            bIONameMatchWasFound = true;
            break;
            }
          }

        if (bIONameMatchWasFound)
          {
          continue;
          }

        return sIOName;
        }

      string sError = "Unable to find an unused input/output";
      BBLog.Error(MethodBase.GetCurrentMethod(), "{0}", sError);
      throw new Exception(sError);
      }
    }


  /// <summary>
  /// append a audio filter to the end; the e.g. sFilterStr "aecho=1.0:1.0:10:0.6"
  /// </summary>
  /// <param name="sFilterStr"></param>
  public void AppendAudioFilter(string sFilterStr)
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      FilterStr pLastAudioFilter= FindLastAudioFilter();
      if (pLastAudioFilter == null)
        {
        // no filters yet, just add the new one
        listFilters.Add(new AudioFilterStr(sFilterStr));
        return;
        }

      if (pLastAudioFilter.HasOutput())
        {
        string sError= $"Filter '{pLastAudioFilter.Content}' must not have any output";
        BBLog.Error(MethodBase.GetCurrentMethod(), "{0}", sError);
        throw new Exception(sError);
        }

      string sNewInputOutputName= FindUnusedInputOutput("a");
      pLastAudioFilter.AddOutput(sNewInputOutputName);

      listFilters.Add(new AudioFilterStr(sNewInputOutputName + sFilterStr));
      }
    }


  // acopy can be added to the end to force ffmpeg to handle the entire string ok
  // because it runs slow when seeking otherwise.
  public void AppendACopyFilterIfRequired()
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      // find the last audio filter
      FilterStr pLastAudioFilter = FindLastAudioFilter();
      if (pLastAudioFilter == null)
        {
        BBLog.Info(MethodBase.GetCurrentMethod(), $"No audio filters");
        return;
        }

      // some filters like volume don't have any output
      if (!pLastAudioFilter.HasOutput())
        {
        BBLog.Info(MethodBase.GetCurrentMethod(), "The last filter '{0}' doesn't have outputs", pLastAudioFilter.Content);
        return;
        }

      pLastAudioFilter.GetInputsAndOutputs(out List<string> listInputs, out List<string> listOutputs, out string sPureFilterString);

      foreach (string sOutput in listOutputs)
        {
        listFilters.Add(new AudioFilterStr($"{sOutput}acopy"));
        }

      return;
      }
    }


  /// <summary>
  /// Searches every filter, not just the last one, for an anullsrc source.
  /// </summary>
  public bool HasANullSrcFilter()
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      for (int i = listFilters.Count - 1; i >= 0; i--)
        {
        if (listFilters[i].Type == FilterType.Audio)
          {
          if (listFilters[i].HasANullSrcByContent())
            {
            return true;
            }
          }
        else
          {
          if (listFilters[i].IsAudioByContent())
            {
            if (listFilters[i].HasANullSrcByContent())
              {
              return true;
              }
            }
          }
        }

      return false;
      }
    }


  public void AppendVideoFilter(string sFilterStr)
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      FilterStr pLastVideoFilter = FindLastVideoFilter();
      if (pLastVideoFilter == null)
        {
        // no filters yet, just add the new one
        listFilters.Add(new VideoFilterStr(sFilterStr));
        return;
        }

      if (pLastVideoFilter.HasOutput())
        {
        string sError= $"Filter '{pLastVideoFilter.Content}' must not have any output";
        BBLog.Error(MethodBase.GetCurrentMethod(), "{0}", sError);
        throw new Exception(sError);
        }

      string sNewInputOutputName = FindUnusedInputOutput("v");
      pLastVideoFilter.AddOutput(sNewInputOutputName);

      listFilters.Add(new VideoFilterStr(sNewInputOutputName + sFilterStr));
      }
    }


  /// <summary>
  /// Throws if there is no video chain, or if the last video chain already has an output label.
  /// This ensures the caller's label is the only output of that chain.
  /// </summary>
  public void AppendOutputForLastVideoFilter(string sOutput)
    {
    using (new LogAuto(MethodBase.GetCurrentMethod()))
      {
      FilterStr pLastVideoFilter = FindLastVideoFilter();
      if (pLastVideoFilter == null)
        {
        string sError = $"FindLastVideoFilter returns null";
        BBLog.Error(MethodBase.GetCurrentMethod(), "{0}", sError);
        throw new Exception(sError);
        }

      if (pLastVideoFilter.HasOutput())
        {
        string sError= $"Filter '{pLastVideoFilter.Content}' must not have any output";
        BBLog.Error(MethodBase.GetCurrentMethod(), "{0}", sError);
        throw new Exception(sError);
        }

      pLastVideoFilter.AddOutput(sOutput);
      }
    }
  }
}
