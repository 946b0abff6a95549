/*
 * Describes one conversion job: source, destinations, chosen subtitle and audio track, profile,
 * speed, effects before and after the profile, clips and run state. A main thumbnail and clip
 * thumbnails are kept under VCConversionList's thumbs folder, and a subtitle file is copied under
 * its own id. The constructor and Reset make sure every list is non-null. Clone gives an Idle copy
 * with a new Id, its own lists and effect clones, and its own copies of the thumbnail and subtitle
 * files.
 */
using PrideVex;
using BBLogLibraryCore;

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace VCUtils
{
    [Serializable]
    public class VCConversionTask : ICloneable
    {
        public Guid Id;
        public string Name;
        public string SourceFile;
        public List<string> DestinationFiles;
        public VCSubtitle Subtitle;
        public List<VCSubtitleBase> SubtitlesExternal;
        public List<VCSubtitleBase> SubtitlesEmbedded;
        public VCAudioTrack AudioTrack;
        public List<VCAudioTrack> AudioTracksEmbedded;
        public string ThumbId;
        public VCVideoSampleData SourceData;
        public VCExportProfile Profile;
        public double Speed;
        public bool UsePredefinedEffect;
        public string PredefinedEffect;
        public VCConversionTaskState State;
        public VCConversionTaskError ErrorCode;
        public List<VCConversionEffect> EffectsBeforeProfile;
        public List<VCConversionEffect> EffectsAfterProfile;
        public List<VCClip> Clips;
        public bool MergeClips;

        /// <summary>
        /// Gives every list field a new empty list. Clone calls this on the memberwise copy so the
        /// copy stops sharing the original's lists.
        /// </summary>
        private void Reset()
        {
            EffectsBeforeProfile = new List<VCConversionEffect>();
            EffectsAfterProfile = new List<VCConversionEffect>();
            SubtitlesExternal = new List<VCSubtitleBase>();
            SubtitlesEmbedded = new List<VCSubtitleBase>();
            AudioTracksEmbedded = new List<VCAudioTrack>();
            DestinationFiles = new List<string>();
            Clips = new List<VCClip>();
        }

        public VCConversionTask()
        {
            Id = Guid.NewGuid();
            ThumbId = "";
            Speed = 1;

            PredefinedEffect = "Normal";

            Subtitle.IsSoft = false;

            Reset();
        }

        public virtual object Clone()
        {
            // MemberwiseClone copies every field, including list references, Id and ThumbId. The
            // steps below replace those shared pieces.
            VCConversionTask task = (VCConversionTask)this.MemberwiseClone();

            task.Reset();

            task.State = VCConversionTaskState.Idle;

            for (int i = 0; i < EffectsBeforeProfile.Count; i++)
            {
                // Each effect is cloned, so editing an effect in the copy leaves the original's
                // effect untouched.
                task.EffectsBeforeProfile.Add((VCConversionEffect)EffectsBeforeProfile[i].Clone());
            }

            for (int i = 0; i < EffectsAfterProfile.Count; i++)
            {
                task.EffectsAfterProfile.Add((VCConversionEffect)EffectsAfterProfile[i].Clone());
            }

            for (int i = 0; i < Clips.Count; i++)
            {
                // Clips, subtitles and audio tracks are added element by element into the copy's
                // new lists.
                task.Clips.Add(Clips[i]);
            }

            for (int i = 0; i < SubtitlesExternal.Count; i++)
            {
                task.SubtitlesExternal.Add(SubtitlesExternal[i]);
            }

            for (int i = 0; i < SubtitlesEmbedded.Count; i++)
            {
                task.SubtitlesEmbedded.Add(SubtitlesEmbedded[i]);
            }

            for (int i = 0; i < AudioTracksEmbedded.Count; i++)
            {
                task.AudioTracksEmbedded.Add(AudioTracksEmbedded[i]);
            }

            // clone thumb file

            task.Id = Guid.NewGuid();
            // The copy starts with no thumbnail. It gets a new ThumbId and its own copy of the
            // file only when the original's thumbnail file exists.
            task.ThumbId = "";

            if (File.Exists(GetThumbPath()))
            {
                task.ThumbId = Guid.NewGuid().ToString();
                File.Copy(GetThumbPath(), task.GetThumbPath(), true);
            }

            // update subtitle file path

            if (File.Exists(task.Subtitle.GetPath()))
            {
                // The copy still carries the original's subtitle Id here, so srcPath is the
                // original's file. Clearing Id makes UpdateSubtitle assign a new one and copy the
                // file under it.
                string srcPath = task.Subtitle.GetPath();
                task.Subtitle.Id = "";
                task.UpdateSubtitle(srcPath, null);

                // UpdateSubtitle with null resets these three fields, so they are restored from
                // the original afterwards.
                task.Subtitle.IsExternal = this.Subtitle.IsExternal;
                task.Subtitle.SourceId = this.Subtitle.SourceId;
                task.Subtitle.Description = this.Subtitle.Description;
            }

            return (task);
        }

        /// <summary>
        /// When path exists, it is copied over the task's own subtitle file, and an Id is created
        /// on first use. When path is missing, any stored file is deleted and Id is cleared. The
        /// source fields then come from subtitleBase, or become false/null when it is null.
        /// </summary>
        public void UpdateSubtitle(string path, VCSubtitleBase? subtitleBase)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (File.Exists(path))
            {
                if (string.IsNullOrEmpty(Subtitle.Id))
                {
                    Subtitle.Id = Guid.NewGuid().ToString();
                }

                File.Copy(path, Subtitle.GetPath(), true);
            }
            else
            {
                if (!string.IsNullOrEmpty(Subtitle.Id))
                {
                    BBUtils.TryDeleteFile(Subtitle.GetPath());
                    Subtitle.Id = "";
                }
            }

            Subtitle.IsExternal = subtitleBase.HasValue ? subtitleBase.Value.IsExternal : false;
            Subtitle.SourceId = subtitleBase.HasValue ? subtitleBase.Value.SourceId : null;
            Subtitle.Description = subtitleBase.HasValue ? subtitleBase.Value.Description : null;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public string GetThumbPath()
        {
            return (Path.Combine(VCConversionList.GetThumbsPath(), ThumbId + ".jpg"));
        }

        public void UpdateThumb(string bmpPath)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // If the old thumbnail cannot be deleted, a new ThumbId is generated below. The JPEG
            // then goes to a new name, and GetClipThumbsPath moves to a new folder as well.
            if (!BBUtils.TryDeleteFile(GetThumbPath()))
            {
                ThumbId = "";
            }

            if (string.IsNullOrEmpty(ThumbId))
            {
                ThumbId = Guid.NewGuid().ToString();
            }

            EncoderParameters jpegEncParams = new EncoderParameters(1);
            jpegEncParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);

            // Width 640 with height 0 keeps the aspect ratio, at JPEG quality 80.
            BBUtils.ResizeImageFile(bmpPath, GetThumbPath(), 640, 0, ImageFormat.Jpeg, jpegEncParams);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public string GetClipThumbsPath()
        {
            return (Path.Combine(VCConversionList.GetThumbsPath(), ThumbId));
        }

        public void AddClipThumb(string bmpPath, string name)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (string.IsNullOrEmpty(ThumbId))
            {
                ThumbId = Guid.NewGuid().ToString();
            }

            EncoderParameters jpegEncParams = new EncoderParameters(1);
            jpegEncParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);

            // This is the same folder as GetClipThumbsPath. An existing file with this name is
            // kept, so repeated calls for one name skip the resize. New files are scaled to a
            // height of 96.
            string dstPath = Path.Combine(Path.Combine(VCConversionList.GetThumbsPath(), ThumbId), name);
            if (!File.Exists(dstPath))
            {
                BBUtils.ResizeImageFile(bmpPath, dstPath, 0, 96, ImageFormat.Jpeg, jpegEncParams);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
