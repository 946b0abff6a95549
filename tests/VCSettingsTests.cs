/*
 * Checks how VCUtils settings files and lists save and load, how loading falls back when a file is
 * damaged, and that every profile in the shipped export_formats.json refers to known entries and
 * actually encodes with the system ffmpeg. The static constructor sets XDG_CONFIG_HOME to a
 * temporary folder before any test in the class runs. The settings tests then work with files
 * under that shared folder through VCSettings.GetPath. The export test builds one ffmpeg command
 * per profile from the profile's container, encoders, bitrates and options.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VCUtils;
using Xunit;

namespace VideoConverter.Tests
{
    /// <summary>
    /// Part 005: the settings files and lists as the program saves and loads them, and the export
    /// formats it ships.
    /// </summary>
    public class VCSettingsTests
    {
        /// <summary>
        /// A static constructor runs before the first instance is created, so the variable is set
        /// before any test calls Load.
        /// </summary>
        static VCSettingsTests()
        {
            UseTestAppData();
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so this folder exists
        /// when UseTestAppData reads it.
        /// </summary>
        static readonly string sTestAppData = Directory.CreateTempSubdirectory("vc-appdata").FullName;

        /// <summary>
        /// The settings live under the user's application data, here one folder of the tests'.
        /// </summary>
        internal static void UseTestAppData()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sTestAppData);
        }

        [Fact]
        public void SettingsSaveLoadAndFallBackFromDamagedFiles()
        {
            string path = VCSettings.GetPath("CommonSettings.json");
            VCCommonSettings common = VCCommonSettings.Load();
            // A fresh folder has no file, so Load returns the default, which is true.
            Assert.True(common.AutoStart);
            common.AutoStart = false;
            common.LocalizationCulture = "de";
            // After this save a .bak copy exists and no .tmp file is left behind.
            common.Save(true);
            Assert.True(File.Exists(Path.ChangeExtension(path, ".bak")));
            Assert.False(File.Exists(Path.ChangeExtension(path, ".tmp")));
            Assert.Equal("de", VCCommonSettings.Load().LocalizationCulture);

            // A damaged file is kept aside with its error, and the last verified save comes back.
            File.WriteAllText(path, "{ damaged");
            // The damaged main file does not stop Load, which returns the saved false instead of
            // the default.
            VCCommonSettings restored = VCCommonSettings.Load();
            Assert.False(restored.AutoStart);
            // Single requires exactly one kept copy whose name starts with the settings name, a
            // space and 2.
            string kept = Directory.GetFiles(Path.GetDirectoryName(path), "CommonSettings 2*.json").Single();
            Assert.Contains("Exception, Message:", File.ReadAllText(kept));

            // With the .bak damaged too, the defaults are used.
            File.WriteAllText(path, "{ damaged");
            // With both the file and its .bak unreadable, Load has nothing saved to return.
            File.WriteAllText(Path.ChangeExtension(path, ".bak"), "{ damaged");
            Assert.True(VCCommonSettings.Load().AutoStart);

            VCMainSettings main = VCMainSettings.Load();
            main.MergeFiles = true;
            main.DefaultProfile = "mkv";
            // Saving with false also leaves no .tmp file; whether a .bak is made is not checked
            // here.
            main.Save(false);
            Assert.False(File.Exists(Path.ChangeExtension(VCSettings.GetPath("MainSettings.json"), ".tmp")));
            VCMainSettings mainLoaded = VCMainSettings.Load();
            Assert.True(mainLoaded.MergeFiles);
            Assert.Equal("mkv", mainLoaded.DefaultProfile);
        }

        [Fact]
        public void ConversionAndCompletedListsKeepTheirItems()
        {
            VCConversionList list = VCConversionList.Load();
            VCConversionTask task = new VCConversionTask() { SourceFile = "/videos/a.mp4", State = VCConversionTaskState.Queued };
            task.Clips.Add(new VCClip() { Start = 1.5, End = 4, StartLocal = 0, EndLocal = 2.5 });
            task.EffectsBeforeProfile.Add(new VCConversionEffect("crop") { Parameters = { ["x"] = 10L } });
            list.Tasks.Add(task);
            list.Save(true);

            // The list file is shared, so the task is found by its Id rather than by its position.
            VCConversionTask loaded = VCConversionList.Load().Tasks.Single(x => x.Id == task.Id);
            Assert.Equal(VCConversionTaskState.Queued, loaded.State);
            // Equal compares the collections item by item, so the clips must compare equal after
            // the reload.
            Assert.Equal(task.Clips, loaded.Clips);
            Assert.Equal(task.EffectsBeforeProfile, loaded.EffectsBeforeProfile);

            VCCompletedList completed = VCCompletedList.Load();
            completed.Files.Add(new VCCompletedFile() { Name = "a", Path = "/videos/out/a.mp4", Duration = 12.5 });
            completed.Files.Add(new VCCompletedFile() { Name = "b", Path = "/videos/out/b.mp4" });
            completed.Save(true);
            completed = VCCompletedList.Load();
            Assert.Equal(12.5, completed.Files.Single(x => x.Name == "a").Duration);
            // A path with a parent segment and different letter case still matches and removes
            // "a".
            completed.RemoveFile("/videos/out/../out/A.MP4");
            // Single also shows that nothing else is left in the list.
            Assert.Equal("b", completed.Files.Single().Name);
        }

        [Fact]
        public void ExportFormatsResolveAndEncodeWithFFmpeg()
        {
            // Read from the Json folder copied next to the test assembly.
            VCExportFormats formats = JsonConvert.DeserializeObject<VCExportFormats>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Json", "export_formats.json")));
            Assert.Contains(formats.video_qualities, x => x.value == 8);
            Assert.Contains(formats.video_bitrates, x => x.value == 3000);
            Assert.Contains(formats.audio_bitrates, x => x.value == 128);
            // Profiles are listed under file types, devices, platforms and audio, and each profile
            // belongs to exactly one of these groups.
            var groups = formats.file_types.Concat(formats.devices).Concat(formats.platforms).Concat(formats.audio);
            string folder = Directory.CreateTempSubdirectory().FullName;
            foreach (VCExportProfile profile in formats.profiles)
            {
                Assert.NotNull(profile.options_overriders);
                Assert.Single(groups, x => x.profiles.Contains(profile.name));
                // Single fails if the container name matches none or more than one entry.
                VCContainer container = formats.containers.Single(x => x.name == profile.container);
                VCAudioEncoder audio = formats.audio_encoders.Single(x => x.name == profile.audio_settings.encoder);
                Assert.All(profile.audio_encoders, x => Assert.Contains(formats.audio_encoders, y => y.name == x));
                Assert.All(audio.channels, x => Assert.Contains(formats.audio_channels, y => y.name == x));
                // Audio-only profiles have no video encoders, so ffmpeg is told to drop video.
                string video = "-vn";
                if (profile.video_encoders.Length > 0)
                {
                    Assert.All(profile.video_encoders, x => Assert.Contains(formats.video_encoders, y => y.name == x));
                    VCVideoEncoder encoder = formats.video_encoders.Single(x => x.name == profile.video_settings.encoder);
                    Assert.All(encoder.dimensions, x => Assert.Contains(formats.dimensions, y => y.name == x));
                    // A width or height of zero falls back to the 320x240 test source.
                    int width = profile.video_settings.dimensions.width > 0 ? profile.video_settings.dimensions.width : 320;
                    int height = profile.video_settings.dimensions.height > 0 ? profile.video_settings.dimensions.height : 240;
                    video = $"-codec:v {encoder.id} -s {width}x{height} -b:v {profile.video_settings.bitrate.value}k";
                }

                // The options the profile gives the converter, as Debian's ffmpeg takes them.
                string output = Path.Combine(folder, profile.name + "." + container.ext);
                // Two lavfi inputs, a test pattern and a sine tone, are cut to 0.3 s. The
                // profile's own options go between the audio bitrate and the sample rate, and -v
                // error limits stderr to errors.
                ProcessStartInfo start = new ProcessStartInfo("ffmpeg", $"-v error -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine -t 0.3 {video} -codec:a {audio.id} -b:a {profile.audio_settings.bitrate.value}k {profile.options_overriders} -ar {profile.audio_settings.samplerate.value} -y \"{output}\"")
                {
                    RedirectStandardError = true,
                };
                using (Process ffmpeg = Process.Start(start))
                {
                    // Reading stderr to the end before waiting keeps ffmpeg from stalling on a
                    // full pipe.
                    string errors = ffmpeg.StandardError.ReadToEnd();
                    ffmpeg.WaitForExit();
                    Assert.True(ffmpeg.ExitCode == 0, profile.name + ": " + errors);
                }
                // The encode must produce a non-empty file, not just exit with code 0.
                Assert.True(new FileInfo(output).Length > 0);
            }
            // Reached only if every profile passed.
            Directory.Delete(folder, true);
        }
    }
}
