/*
 * Turns a JSON encoding profile plus a catalog of video and audio encoders into encoder settings.
 * The constructor stores the profile, catalog, base effects and padding color, reads the target
 * size, and calls RefreshEffects only when the source size differs from the target. The static
 * ProfileToOptions needs no instance: it maps encoder display names to catalog ids and builds one
 * command-line option string for codec, size, frame rate, bitrates, aspect ratio and audio sample
 * rate.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using BBLogLibraryCore;
using System.Windows.Media;

namespace VideoLibrary
{
    public class AVProfile
    {

        /// <summary>
        /// This is null when the constructor was given any null argument.
        /// </summary>
        public AVEffects BaseEffects
        {
            get { return pAVEffects; }
        }

        private AVEffects pAVEffects;
        private JObject jsonProfile;
        private JObject jsonVideoFormats;
        private int iFinalWidth;
        private int iFinalHeight;
        private List<AVEffects.AVEffect> listEffects = new List<AVEffects.AVEffect>();
        /// <summary>
        /// Red stays in place when the constructor returns early on null input.
        /// </summary>
        private Color PaddingColor = Colors.Red;

        public AVProfile(AVEffects pAVEffects, JObject jsonProfile, JObject jsonVideoFormats, int iSourceWidth, int iSourceHeight, Color PaddingColor)
        {
            using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                // Returning here stores nothing, so Profile and BaseEffects stay null and Name
                // would throw on the null profile.
                if (pAVEffects == null || jsonProfile == null || jsonVideoFormats == null)
                {
                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "An empty profile.");
                    return;
                }
                this.pAVEffects = pAVEffects;
                this.jsonProfile = jsonProfile;
                this.jsonVideoFormats = jsonVideoFormats;
                this.PaddingColor = PaddingColor;

                // Each level of the user.video_settings.dimensions path must exist, or the indexer
                // chain fails on a null token.
                iFinalWidth = (int)jsonProfile["user"]["video_settings"]["dimensions"]["width"];
                iFinalHeight = (int)jsonProfile["user"]["video_settings"]["dimensions"]["height"];

                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "{0} x {1} -> {2} x {3}", iSourceWidth, iSourceHeight, iFinalWidth, iFinalHeight);

                // When the sizes match, RefreshEffects is skipped and Effects stays an empty list.
                if (iSourceWidth == iFinalWidth && iSourceHeight == iFinalHeight)
                {
                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Profile doesn't change dimensions.");
                    return;
                }

                this.RefreshEffects(iSourceWidth, iSourceHeight);
            }

        }

        public void RefreshEffects(int iSourceWidth, int iSourceHeight)
        {
            using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
            {

            }
        }

        /// <summary>
        /// Returns the stored list itself, so callers see and share the same instance.
        /// </summary>
        public List<AVEffects.AVEffect> Effects
        {
            get { return listEffects; }
        }


        public JObject Profile
        {
            get { return jsonProfile; }
        }

        public string Name
        {
            get { return jsonProfile["name"].Value<string>(); }
        }

        public static string ProfileToOptions(JObject jsonProfile, JObject jsonVideoFormats, string sH264HWEncoder, string sHEVCHWEncoder)
        {
            string options = "";

            if (jsonProfile != null && jsonVideoFormats != null)
            {
                JToken jsonUser = jsonProfile["user"];

                JToken jsonVideoSettings = jsonUser["video_settings"];
                JToken jsonDimensions = jsonVideoSettings["dimensions"];
                JToken jsonFPS = jsonVideoSettings["fps"];
                JToken jsonBitrate = jsonVideoSettings["bitrate"];
                JToken jsonQuality = jsonVideoSettings["quality"];

                JToken jsonAudioSettings = jsonUser["audio_settings"];
                JToken jsonAudioBitrate = jsonAudioSettings["bitrate"];
                JToken jsonAudioSamplerate = jsonAudioSettings["samplerate"];

                // Get video encoder id
                string strVideoEncoder = jsonVideoSettings["encoder"].Value<string>();
                if (!String.IsNullOrEmpty(strVideoEncoder))
                {
                    // Maps the display name to the catalog id. First throws when no entry has that
                    // name. An empty name skips the lookup, and no -codec:v option is then
                    // emitted.
                    strVideoEncoder = jsonVideoFormats["video_encoders"].First(x => x["name"].Value<string>() == strVideoEncoder)["id"].Value<string>();
                }

                // Use the hardware encoder for h264 if one is given
                if (strVideoEncoder == "h264" && !String.IsNullOrEmpty(sH264HWEncoder))
                {
                    strVideoEncoder = sH264HWEncoder;
                }

                // Use the hardware encoder for hevc if one is given
                if (strVideoEncoder == "hevc" && !String.IsNullOrEmpty(sHEVCHWEncoder))
                {
                    strVideoEncoder = sHEVCHWEncoder;
                }

                // Unlike video, the audio encoder has no empty check, so the profile must name an
                // audio encoder that is in the catalog.
                string strAudioEncoder = jsonVideoFormats["audio_encoders"].First(x => x["name"].Value<string>() == jsonAudioSettings["encoder"].Value<string>())["id"].Value<string>();

                int iWidth = jsonDimensions["width"].Value<int>();
                int iHeight = jsonDimensions["height"].Value<int>();

                int iSAR = 1, iDAR = 1;
                // The SAR and DAR values used for -aspect are written into iSAR and iDAR from the
                // target width and height.
                AVUtils.GetActualAspectRatio(ref iSAR, ref iDAR, iWidth, iHeight, out iSAR, out iDAR);

                int iFPSNum = jsonFPS["num"].Value<int>();
                int iFPSDen = jsonFPS["den"].Value<int>();

                int iBitrateModeValue = jsonBitrate["value"].Value<int>();
                int iQualityModeValue = jsonQuality["value"].Value<int>();

                int iBitrateAudioValue = jsonAudioBitrate["value"].Value<int>();
                int iAudioSamplerateValue = jsonAudioSamplerate["value"].Value<int>();

                string sOptionsOverriders = jsonProfile["options_overriders"].Value<string>();

                string strVideoBitrateOption = "";
                string strAudioBitrateOption = "";
                // An explicit -b:v in the overriders wins, and no computed video bitrate is added.
                if (!sOptionsOverriders.Contains("-b:v"))
                {
                    // A positive bitrate takes priority. Otherwise a quality of 0 or more derives
                    // the bitrate from size and frame rate, so bitrate 0 with quality 5 takes the
                    // quality path.
                    if (iBitrateModeValue > 0)
                    {
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "bitrate mode {0}", iBitrateModeValue);
                        strVideoBitrateOption += String.Format(" -b:v {0}k", iBitrateModeValue);
                    }
                    else if (iQualityModeValue > -1)
                    {
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "quality mode {0}", iQualityModeValue);
                        int iBitrateKbps = AVUtils.GetBitrateKbpsByQuality(iWidth, iHeight, iFPSNum, iFPSDen, iQualityModeValue);
                        strVideoBitrateOption += String.Format(" -b:v {0}k", iBitrateKbps);
                    }
                }
                if (!sOptionsOverriders.Contains("-b:a"))
                {
                    if (iBitrateAudioValue > 0) strVideoBitrateOption += String.Format(" -b:a {0}k", iBitrateAudioValue);
                }

                string strFPSOption = "";
                // Both parts must be positive: 30000/1001 gives "-r 30000/1001", and 30/0 gives no
                // -r option.
                if (iFPSNum > 0 && iFPSDen > 0) strFPSOption = String.Format("-r {0}/{1}", iFPSNum, iFPSDen);

                string strVideoEncoderOption = "";
                if (strVideoEncoder != null && strVideoEncoder.Length > 0) strVideoEncoderOption = String.Format("-codec:v {0}", strVideoEncoder);

                // Empty pieces leave extra spaces. The overriders come after the computed options.
                // For example, libx264, aac, 1920x1080, 30/1, 5000 and 128 give "-codec:v libx264
                // -codec:a aac -s 1920x1080 -r 30/1  -b:v 5000k -b:a 128k" followed by the aspect
                // and -ar options.
                options = String.Format("{0} -codec:a {1} -s {2}x{3} {4} {5} {6} {7} -aspect {8}/{9} -ar {10}",
                    strVideoEncoderOption, strAudioEncoder, iWidth, iHeight, strFPSOption, strVideoBitrateOption, strAudioBitrateOption, sOptionsOverriders,
                    iSAR, iDAR, iAudioSamplerateValue);
            }

            // This is an empty string when either JSON argument was null.
            return options;
        }
    }
}
