using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BBLogLibraryCore;
using FFmpeg.AutoGen;
using Newtonsoft.Json.Linq;

namespace VideoLibrary
{
    /// <summary>
    /// The effects a conversion can apply, and the ffmpeg filter text that applies them. The
    /// predefined looks come from the "actual_effects" list of effects.json.
    /// </summary>
    public class AVEffects
    {
        /// <summary>
        /// One effect: an ffmpeg filter name with its parameters. Keys starting with "_vc_" are the
        /// UI's own bookkeeping and never reach ffmpeg.
        /// </summary>
        public class AVEffect
        {
            public string EffectName { get; }
            public Dictionary<string, object> Parameters { get; }

            public AVEffect(string sEffectName, Dictionary<string, object> parameters)
            {
                EffectName = sEffectName;
                Parameters = new Dictionary<string, object>(parameters ?? new Dictionary<string, object>());
            }

            /// <summary>
            /// The effect whose parameters an update starts from. CreateEffect makes each effect
            /// whole, so an effect is its own base.
            /// </summary>
            public AVEffect BaseEffect
            {
                get { return this; }
            }

            /// <summary>
            /// The base effect's parameters with the given ones over them.
            /// </summary>
            public void UpdateParameters(AVEffect pBaseEffect, Dictionary<string, object> parameters)
            {
                Dictionary<string, object> updated = new Dictionary<string, object>(pBaseEffect.Parameters);
                foreach (KeyValuePair<string, object> parameter in parameters)
                    updated[parameter.Key] = parameter.Value;
                Parameters.Clear();
                foreach (KeyValuePair<string, object> parameter in updated)
                    Parameters[parameter.Key] = parameter.Value;
            }

            /// <summary>
            /// True when the effect's filter takes the option as a command while it runs.
            /// </summary>
            public unsafe bool IsCommandSupported(string sCommand)
            {
                AVFilter* pFilter = ffmpeg.avfilter_get_by_name(EffectName);
                return pFilter != null && pFilter->priv_class != null &&
                    ffmpeg.av_opt_find(&pFilter->priv_class, sCommand, null, ffmpeg.AV_OPT_FLAG_RUNTIME_PARAM, ffmpeg.AV_OPT_SEARCH_FAKE_OBJ) != null;
            }

            /// <summary>
            /// Sends the command to each named instance of the effect's filters in the graph.
            /// </summary>
            public unsafe bool SendCommand(AVFilterGraph* pFilterGraph, Dictionary<string, string> dictFilterNames, string sCommand, string sCommandParameter)
            {
                bool bRes = false;
                foreach (string sInstanceName in dictFilterNames.Values.Where(x => x.Length > 0))
                    bRes = ffmpeg.avfilter_graph_send_command(pFilterGraph, sInstanceName, sCommand, sCommandParameter, null, 0, 0) >= 0;
                return bRes;
            }
        }

        private string sImagesPath;
        private Dictionary<string, List<AVEffect>> dictPredefinedEffects = new Dictionary<string, List<AVEffect>>();

        /// <summary>
        /// sImagesPath is where images named by effects (without a folder) are found.
        /// </summary>
        public AVEffects(string sImagesPath)
        {
            this.sImagesPath = sImagesPath;
        }

        /// <summary>
        /// Loads the predefined looks: each entry of "actual_effects" has a caption and a list of
        /// effects, each with a name and parameters. False when the JSON holds no such list.
        /// </summary>
        public bool Set(JObject jsonEffects)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                if (!(jsonEffects?["actual_effects"] is JArray jsonLooks))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "No actual_effects in the effects");
                    return false;
                }
                dictPredefinedEffects.Clear();
                foreach (JToken jsonLook in jsonLooks)
                {
                    List<AVEffect> listEffects = new List<AVEffect>();
                    foreach (JToken jsonEffect in (jsonLook["effects"] as JArray) ?? new JArray())
                    {
                        Dictionary<string, object> parameters = (jsonEffect["parameters"] as JObject)?.ToObject<Dictionary<string, object>>();
                        listEffects.Add(new AVEffect(jsonEffect["name"].Value<string>(), parameters));
                    }
                    dictPredefinedEffects[jsonLook["caption"].Value<string>()] = listEffects;
                }
                return true;
            }
        }

        public AVEffect CreateEffect(string sEffectName, Dictionary<string, object> parameters)
        {
            return new AVEffect(sEffectName, parameters);
        }

        /// <summary>
        /// New copies of the effects of the look with that caption; none for "Normal" or an
        /// unknown caption.
        /// </summary>
        public List<AVEffect> GetPredefinedEffect(string sCaption)
        {
            if (sCaption == null || !dictPredefinedEffects.TryGetValue(sCaption, out List<AVEffect> listEffects))
                return new List<AVEffect>();
            return listEffects.Select(x => new AVEffect(x.EffectName, x.Parameters)).ToList();
        }

        /// <summary>
        /// The "-filter_complex" argument for TAVConverter: the effects before the profile, the
        /// profile's own, then those after it; "" when there are none. Images that overlays need
        /// come back in extraInputs, as inputs 1, 2, … after the source.
        /// </summary>
        public static string GenerateCommandLineArguments(string sImagesPath, AVEffects pAVEffects, int iSourceWidth, int iSourceHeight, List<AVEffect> listEffectsBeforeProfile,
            JObject jsonUserProfile, JObject jsonExportFormats, System.Windows.Media.Color PaddingColor, List<AVEffect> listEffectsAfterProfile, out List<string> listExtraInputs)
        {
            AVProfile pAVProfile = new AVProfile(pAVEffects, jsonUserProfile, jsonExportFormats, iSourceWidth, iSourceHeight, PaddingColor);
            return GenerateFilterComplex(sImagesPath, listEffectsBeforeProfile.Concat(pAVProfile.Effects).Concat(listEffectsAfterProfile), out listExtraInputs);
        }

        /// <summary>
        /// The player's graph for the same effects a conversion applies: the filter text of
        /// GenerateFilterComplex, with each image read by a movie source, between the decoded
        /// frames and the RGB24 sink, scaled by dReduceDimsPercent_0_1. An audio source (anullsrc)
        /// has no place in a picture and stays out.
        /// </summary>
        public static void GenerateGraph(string sImagesPath, AVFilters.AVFiltersGraphParameters pGraphParameters, int iSourceWidth, int iSourceHeight,
            List<AVEffect> listEffectsBeforeProfile, AVProfile pAVProfile, List<AVEffect> listEffectsAfterProfile,
            AVPixelFormat PixelFormat, int iTimeBaseNum, int iTimeBaseDen, int iPixelAspectNum, int iPixelAspectDen, double dReduceDimsPercent_0_1)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                IEnumerable<AVEffect> listEffects = listEffectsBeforeProfile.Concat(pAVProfile.Effects).Concat(listEffectsAfterProfile).Where(x => x.EffectName != "anullsrc");
                pGraphParameters.sFFMPEGArguments = GenerateFilterComplex(sImagesPath, listEffects, out pGraphParameters.listInputFiles);
                // The main chain comes first and starts at input [0], which the graph's link
                // replaces; image input [n] becomes a movie source.
                string sFilters = pGraphParameters.sFFMPEGArguments.Length == 0 ? "copy" : pGraphParameters.sFFMPEGArguments.Substring("-filter_complex \"".Length).TrimEnd('"').Substring("[0]".Length);
                for (int i = 1; i <= pGraphParameters.listInputFiles.Count; i++)
                    sFilters = sFilters.Replace(string.Format(CultureInfo.InvariantCulture, ";[{0}]scale=", i), string.Format(";movie=filename='{0}',scale=", EscapeFilterPath(pGraphParameters.listInputFiles[i - 1])));
                if (sFilters.StartsWith("[") || sFilters.StartsWith(";"))
                    sFilters = "copy" + sFilters;
                if (dReduceDimsPercent_0_1 != 1.0)
                    sFilters += string.Format(CultureInfo.InvariantCulture, ",scale=w=trunc(iw*{0}/2)*2:h=trunc(ih*{0}/2)*2", dReduceDimsPercent_0_1);
                pGraphParameters.iCurrentWidth = iSourceWidth;
                pGraphParameters.iCurrentHeight = iSourceHeight;
                pGraphParameters.lBuffers.Add(new AVFilters.BufferFilter(AVFilters.sMainInput, iSourceWidth, iSourceHeight, new AVFilters.AVVideoSourceParameters(PixelFormat, iTimeBaseNum, iTimeBaseDen, iPixelAspectNum, iPixelAspectDen), 0));
                pGraphParameters.lFiltersSequence.Add(new AVFilters.Filter("effects", AVFilters.TFilterType.Video, sFilters, new int[1] { 0 }, 1));
                pGraphParameters.lBufferSinks.Add(new AVFilters.BufferSinkFilter(AVFilters.sMainOutput, new int[1] { 1 }));
            }
        }

        /// <summary>
        /// Video effects form one chain on input [0], its last part left without an output label
        /// as TAVConverter expects; an overlay ends the chain so far and joins its image input to
        /// it. A silent-audio source (anullsrc) is a chain of its own.
        /// </summary>
        public static string GenerateFilterComplex(string sImagesPath, IEnumerable<AVEffect> listEffects, out List<string> listExtraInputs)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                listExtraInputs = new List<string>();
                List<string> listChains = new List<string>();
                string sVideoChain = "[0]";
                foreach (AVEffect pEffect in listEffects)
                {
                    if (pEffect.EffectName == "anullsrc")
                    {
                        listChains.Insert(0, string.Format(CultureInfo.InvariantCulture, "anullsrc=channel_layout={0}:sample_rate={1}", pEffect.Parameters["channel_layout"], pEffect.Parameters["sample_rate"]));
                    }
                    else if (pEffect.EffectName == "overlay")
                    {
                        string sImage = (string)pEffect.Parameters["image"];
                        if (string.IsNullOrEmpty(sImage))
                            continue;
                        listExtraInputs.Add(Path.IsPathRooted(sImage) ? sImage : Path.Combine(sImagesPath, sImage));
                        int iInput = listExtraInputs.Count;
                        // A filter follows [0] in every chain, since TAVConverter may insert its
                        // own filters right after that label.
                        listChains.Add(string.Format(CultureInfo.InvariantCulture, "{0}{1}[ov{2}]", sVideoChain, sVideoChain.EndsWith("]") ? "copy" : "", iInput));
                        listChains.Add(string.Format(CultureInfo.InvariantCulture, "[{0}]scale={1}:{2},format=rgba,colorchannelmixer=aa={3}[ovimg{0}]",
                            iInput, Number(pEffect.Parameters["w"]), Number(pEffect.Parameters["h"]), Number(pEffect.Parameters["opacity"])));
                        sVideoChain = string.Format(CultureInfo.InvariantCulture, "[ov{0}][ovimg{0}]overlay={1}:{2}", iInput, Number(pEffect.Parameters["x"]), Number(pEffect.Parameters["y"]));
                    }
                    else
                    {
                        string sFilter = FilterOf(pEffect);
                        if (sFilter.Length > 0)
                            sVideoChain += (sVideoChain.EndsWith("]") ? "" : ",") + sFilter;
                    }
                }
                if (sVideoChain != "[0]")
                    listChains.Add(sVideoChain);

                string sResult = listChains.Count == 0 ? "" : "-filter_complex \"" + string.Join(";", listChains) + "\"";
                BBLog.Info(MethodBase.GetCurrentMethod(), "Filters: {0}", sResult);
                return sResult;
            }
        }

        /// <summary>
        /// The ffmpeg filter of one video effect; "" for one that changes nothing.
        /// </summary>
        private static string FilterOf(AVEffect pEffect)
        {
            Dictionary<string, object> p = pEffect.Parameters;
            switch (pEffect.EffectName)
            {
                case "crop":
                    return string.Format("crop=w={0}:h={1}:x={2}:y={3}", Number(p["width"]), Number(p["height"]), Number(p["left"]), Number(p["top"]));
                case "transpose":
                    // RotateMode: 1 turns left (counter-clockwise), 2 right; ffmpeg counts the
                    // other way round.
                    switch (Convert.ToInt32(p["dir"]))
                    {
                        case 1: return "transpose=dir=cclock";
                        case 2: return "transpose=dir=clock";
                        default: return "";
                    }
                case "pad":
                    return string.Format("pad=w={0}:h={1}:x={2}:y={3}:color=0x{4}", Number(p["output_width"]), Number(p["output_height"]), Number(p["dst_left"]), Number(p["dst_top"]), p["padding_color"]);
                case "resize":
                    return string.Format("scale=w={0}:h={1}", Number(p["output_width"]), Number(p["output_height"]));
                case "hardsubs":
                    return HardSubsFilter(p);
                case "curves":
                    // FFmpeg 5.1's curves has no interp option, so the UI's value stays out.
                    return OptionsFilter("curves", p.Where(x => x.Key != "interp"));
                default:
                    return OptionsFilter(pEffect.EffectName, p);
            }
        }

        /// <summary>
        /// "name=key=value:…" for effects whose parameters are the filter's own options. Empty
        /// values are left at the filter's default.
        /// </summary>
        private static string OptionsFilter(string sName, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            string[] options = parameters.Where(x => !x.Key.StartsWith("_vc_") && !(x.Value is string s && s.Length == 0))
                .Select(x => x.Key + "=" + Number(x.Value)).ToArray();
            return options.Length == 0 ? sName : sName + "=" + string.Join(":", options);
        }

        /// <summary>
        /// Burns the subtitles file in with the chosen style. The colours are already in the
        /// subtitle renderer's AABBGGRR form.
        /// </summary>
        private static string HardSubsFilter(Dictionary<string, object> p)
        {
            string Flag(string key) => Convert.ToBoolean(p[key]) ? "-1" : "0";
            string sStyle = string.Format(CultureInfo.InvariantCulture,
                "FontName={0},FontSize={1},PrimaryColour=&H{2},SecondaryColour=&H{3},BackColour=&H{4},Bold={5},Italic={6},Underline={7},StrikeOut={8}," +
                "BorderStyle={9},Outline={10},OutlineColour=&H{11},Shadow={12},Alignment={13},MarginL={14},MarginR={15},MarginV={16}",
                p["font_name"], Number(p["font_size"]), p["primary_color"], p["secondary_color"], p["back_color"], Flag("bold"), Flag("italic"), Flag("underline"), Flag("strikeout"),
                Number(p["border_style"]), Number(p["outline"]), p["outline_color"], Number(p["shadow"]), Number(p["alignment"]), Number(p["marginl"]), Number(p["marginr"]), Number(p["marginv"]));
            return string.Format("subtitles=filename='{0}':force_style='{1}'", EscapeFilterPath((string)p["subtitles"]), sStyle);
        }

        /// <summary>
        /// A path as a filter option: forward slashes, and the drive colon escaped.
        /// </summary>
        private static string EscapeFilterPath(string sPath)
        {
            return sPath.Replace('\\', '/').Replace(":", "\\:").Replace("'", "'\\''");
        }

        /// <summary>
        /// A parameter as ffmpeg reads it: numbers with a dot, booleans as 1 or 0.
        /// </summary>
        private static string Number(object value)
        {
            if (value is bool b)
                return b ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
