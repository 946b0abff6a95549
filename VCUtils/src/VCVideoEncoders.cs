/*
 * Defines the serializable option types that describe a conversion: encoders, containers, profile
 * groups, frame sizes, frame rates, quality and bitrate steps, audio channels and sample rates,
 * export profiles, effects and subtitles. Most of them return descr from ToString, so lists show
 * the human label. The types that override Equals compare only their identifying fields, so
 * entries with different labels but the same name or numbers count as equal. Export profiles refer
 * to encoders and custom sizes by name strings, effects carry a name plus a parameter dictionary,
 * and subtitles resolve to a .srt file under the conversion list's subtitles folder.
 */
using System;
using System.IO;
using System.Linq;

namespace VCUtils
{
    /// <summary>
    /// Equality and hashing use name alone; descr, id and the option arrays are ignored.
    /// </summary>
    [Serializable]
    public struct VCVideoEncoder
    {
        public string name;
        public string descr;
        public string id;
        public string[] dimensions;
        public string[] fps;
        public string options_overriders;
        public string notes;

        public override string ToString()
        {
            return descr;
        }

        public override bool Equals(object obj)
        {
            // The exact-type check means a boxed VCVideoEncoder only equals another boxed
            // VCVideoEncoder, and a VCAudioEncoder with the same name is not equal.
            if (obj != null && obj.GetType() == typeof(VCVideoEncoder))
            {
                VCVideoEncoder other = (VCVideoEncoder)obj;
                return (name == other.name);
            }

            return false;
        }
        public override int GetHashCode()
        {
            // GetHashCode calls name directly, so name must be non-null before the value is used
            // as a dictionary key or set member.
            return name.GetHashCode();
        }
    }

    /// <summary>
    /// Equality and hashing rest on name only, as in VCVideoEncoder.
    /// </summary>
    [Serializable]
    public struct VCAudioEncoder
    {
        public string name;
        public string descr;
        public string id;
        public string[] channels;
        public string options_overriders;
        public string notes;

        public override string ToString()
        {
            return descr;
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(VCAudioEncoder))
            {
                VCAudioEncoder other = (VCAudioEncoder)obj;

                return (name == other.name);
            }

            return false;
        }
        public override int GetHashCode()
        {
            return name.GetHashCode();
        }
    }

    /// <summary>
    /// Has no Equals override, so boxed comparisons fall back to ValueType field-by-field equality.
    /// </summary>
    [Serializable]
    public struct VCContainer
    {
        public string name;
        public string descr;
        public string ext;
        public string scodec;

        public override string ToString()
        {
            return descr;
        }
    }

    [Serializable]
    public class VCProfileGroup
    {
        public string name;
        public string descr;
        public System.Collections.Generic.List<string> profiles;

        /// <summary>
        /// The list is created here, so callers can add profile names straight after construction.
        /// </summary>
        public VCProfileGroup()
        {
            profiles = new System.Collections.Generic.List<string>();
        }

        public override string ToString()
        {
            return descr;
        }
    }

    [Serializable]
    public struct VCVideoDimensions
    {
        public string name;
        public string descr;
        public int width;
        public int height;
        public bool strict;

        public override string ToString()
        {
            // The size is shown only when both sides are non-zero; for example, 1280 and 720 give
            // descr + " (1280x720)", while a zero width or height shows descr alone.
            if (width != 0 && height != 0)
                return descr + string.Format(" ({0}x{1})", width, height);
            else
                return descr;
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(VCVideoDimensions))
            {
                VCVideoDimensions other = (VCVideoDimensions)obj;

                // Matching is by pixel size only, so two entries with different names or strict
                // flags but the same 1920x1080 are equal.
                return ((width == other.width) && (height == other.height));
            }

            return false;
        }
        public override int GetHashCode()
        {
            // The hash combines width and height with 17 and 31; for example, width 2 and height 3
            // give (17*31+2)*31+3 = 16402, and large sizes wrap around silently in the default
            // unchecked context.
            int result = 17;
            result = result * 31 + width.GetHashCode();
            result = result * 31 + height.GetHashCode();
            return result;
        }
    }

    /// <summary>
    /// Equality and hashing use value alone, as in VCBitrate, VCAudioChannels and
    /// VCAudioSamplerate; descr and strict do not take part.
    /// </summary>
    [Serializable]
    public struct VCVideoQuality
    {
        public string descr;
        public int value;
        public bool strict;

        public override string ToString()
        {
            return descr;
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(VCVideoQuality))
            {
                VCVideoQuality other = (VCVideoQuality)obj;

                return (value == other.value);
            }

            return false;
        }
        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    [Serializable]
    public struct VCVideoFps
    {
        public string name;
        public string descr;
        public int num;
        public int den;
        public bool strict;

        public override string ToString()
        {
            return descr;
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(VCVideoFps))
            {
                VCVideoFps other = (VCVideoFps)obj;

                // The fraction is compared term by term without reducing it, so 30000/1001 equals
                // only 30000/1001, and 60/2 does not equal 30/1.
                return ((num == other.num) && (den == other.den));
            }

            return false;
        }
        public override int GetHashCode()
        {
            int result = 17;
            result = result * 31 + num.GetHashCode();
            result = result * 31 + den.GetHashCode();
            return result;
        }
    }

    [Serializable]
    public struct VCBitrate
    {
        public string descr;
        public int value;
        public bool strict;

        public override string ToString()
        {
            return descr;
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(VCBitrate))
            {
                VCBitrate other = (VCBitrate)obj;

                return (value == other.value);
            }

            return false;
        }
        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    [Serializable]
    public struct VCAudioChannels
    {
        public string name;
        public string descr;
        public int value;
        public int default_bitrate;
        public bool strict;

        public override string ToString()
        {
            return descr;
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(VCAudioChannels))
            {
                VCAudioChannels other = (VCAudioChannels)obj;

                // Equality uses only value; name and default_bitrate do not take part.
                return (value == other.value);
            }

            return false;
        }
        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    [Serializable]
    public struct VCAudioSamplerate
    {
        public string descr;
        public int value;
        public bool strict;

        public override string ToString()
        {
            return descr;
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(VCAudioSamplerate))
            {
                VCAudioSamplerate other = (VCAudioSamplerate)obj;

                return (value == other.value);
            }

            return false;
        }
        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    /// <summary>
    /// Encoders and custom dimensions are held as arrays of name strings rather than typed entries,
    /// and equality and hashing use name only.
    /// </summary>
    [Serializable]
    public class VCExportProfile : ICloneable
    {
        public string base_profile;
        public string name;
        public string descr;
        public string container;
        public string icon;

        public string[] video_encoders;
        public VCVideoSettings video_settings;

        public string[] audio_encoders;
        public VCAudioSettings audio_settings;

        public string[] custom_dimensions;

        public string options_overriders;
        //personal for user
        public VCUser user;


        public virtual object Clone()
        {
            // MemberwiseClone is shallow: the string arrays are shared with the original, so
            // changing an element in the clone's array also changes the source.
            return this.MemberwiseClone();
        }

        public override string ToString()
        {
            return descr;
        }

        public override bool Equals(object obj)
        {
            // The exact-type check means an instance of a class derived from VCExportProfile never
            // equals a VCExportProfile, even with the same name.
            if (obj != null && obj.GetType() == typeof(VCExportProfile))
            {
                VCExportProfile other = (VCExportProfile)obj;

                return (name == other.name);
            }

            return false;
        }
        public override int GetHashCode()
        {
            return name.GetHashCode();
        }

        [Newtonsoft.Json.JsonIgnore]
        public string IconImage { get { if (!string.IsNullOrEmpty(icon)) return icon; else return "custom"; } }
    }

    [Serializable]
    public class VCConversionEffect : ICloneable
    {
        public string Name;
        public System.Collections.Generic.Dictionary<string, object> Parameters;

        public VCConversionEffect(string name)
        {
            Parameters = new System.Collections.Generic.Dictionary<string, object>();
            Name = name;
        }

        public VCConversionEffect()
        {
            Parameters = new System.Collections.Generic.Dictionary<string, object>();
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(VCConversionEffect))
            {
                VCConversionEffect other = (VCConversionEffect)obj;

                if (Name != other.Name)
                    return false;

                // Count is checked first, so once every key of this dictionary is found in the
                // other, the two key sets must be the same.
                if (Parameters.Count != other.Parameters.Count)
                    return false;

                foreach (string str in Parameters.Keys)
                {
                    if (!other.Parameters.ContainsKey(str))
                        return false;

                    // Values are compared with their own Equals on the boxed objects, so an int 5
                    // and a long 5 are not equal.
                    if (!Parameters[str].Equals(other.Parameters[str]))
                        return false;
                }

                return true;
            }

            return false;
        }

        public virtual object Clone()
        {
            VCConversionEffect cloned = (VCConversionEffect)this.MemberwiseClone();
            // MemberwiseClone would share the dictionary, so a new one is built; adding or
            // removing parameters on the clone then leaves the source untouched, though the
            // parameter objects themselves are still shared.
            cloned.Parameters = new System.Collections.Generic.Dictionary<string, object>(cloned.Parameters);
            return cloned;
        }

        public void CopyFrom(VCConversionEffect source)
        {
            // Only Parameters is replaced, with a fresh copy of the source dictionary, and Name
            // keeps its current value.
            Parameters = new System.Collections.Generic.Dictionary<string, object>(source.Parameters);
        }
    }

    [Serializable]
    public struct VCSubtitle
    {
        public string Id;
        public string SourceId;

        public bool IsExternal;

        public string Description;

        public bool IsSoft;

        public string GetPath()
        {
            // For example, Id "abc" gives abc.srt inside the subtitles folder, while a null or
            // empty Id gives an empty string rather than a path.
            if (!string.IsNullOrEmpty(Id))
                return Path.Combine(VCConversionList.GetSubtitlesPath(), Id + ".srt");
            else
                return "";
        }
    }
}
