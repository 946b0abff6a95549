/*
 * Checks BBUtils helpers with the arguments the program's callers pass: time formatting under each
 * rounding kind, password encryption of strings, path and file comparison with the try-style file
 * helpers, change notification in BBModelBase, and undo and redo in BBUndoManager. Each expected
 * value is worked out in a comment above its assertion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using PrideVex;
using Xunit;

namespace VideoConverter.Tests
{
    /// <summary>
    /// The BBUtils helpers on the values the program passes them.
    /// </summary>
    public class BBUtilsTests
    {
        [Fact]
        public void TimeFormattersRoundAndWidenAsTheCallersAsk()
        {
            // The invariant culture keeps the decimal separator a dot, as the expected strings
            // need.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Conversion list: two-hour threshold, so hours always show.
            Assert.Equal("00:05:30", BBUtils.TimeToStringTwoZeros(329.6, BBUtils.TimeRoundKind.ROUND, TimeSpan.FromHours(2).TotalSeconds));
            // Completed list: hours only from an hour on, seconds cut.
            Assert.Equal("00:59", BBUtils.TimeToStringTwoZeros(59.9, BBUtils.TimeRoundKind.Seconds));
            // 7205.2 s is 2 h 0 min 5.2 s; Seconds drops the fraction, just as it turned 59.9 s
            // into 00:59 above.
            Assert.Equal("02:00:05", BBUtils.TimeToStringTwoZeros(7205.2, BBUtils.TimeRoundKind.Seconds));
            // Clip duration and the effects player.
            Assert.Equal("1:06", BBUtils.TimeToString(65.5, BBUtils.TimeRoundKind.Nearest, 0));
            // Seconds turns 65.5 into 65 s, and with a 4000 s threshold the hours show even here;
            // Nearest, above, rounded 65.5 up to 1:06.
            Assert.Equal("0:01:05", BBUtils.TimeToString(65.5, BBUtils.TimeRoundKind.Seconds, 4000, false));
            // Clipper, player and elapsed conversion time.
            Assert.Equal("0:12.346", BBUtils.TimeToStringSecondDecimal(12.3456, BBUtils.TimeRoundKind.Milliseconds, 60));
            // Up moves to the next tenth: 12.31 becomes 12.4.
            Assert.Equal("0:12.4", BBUtils.TimeToStringSecondDecimal(12.31, BBUtils.TimeRoundKind.Up, 60));
            // A value a tiny fraction over a whole second stays at 12.0 under Up rather than
            // moving up a tenth.
            Assert.Equal("0:12.0", BBUtils.TimeToStringSecondDecimal(12.0000000001, BBUtils.TimeRoundKind.Up, 60));
            // 59.96 to the nearest tenth is 60.0, which carries into the minutes: 1:00.0.
            Assert.Equal("1:00.0", BBUtils.TimeToStringSecondDecimal(59.96, BBUtils.TimeRoundKind.Nearest, 120));
            // With the last argument true, a value under a minute shows no minutes (5.46), while
            // 75.456 shows them (1:15.46).
            Assert.Equal("5.46", BBUtils.TimeToStringSecondDecimal(5.456, BBUtils.TimeRoundKind.Hundredth, 0, true));
            Assert.Equal("1:15.46", BBUtils.TimeToStringSecondDecimal(75.456, BBUtils.TimeRoundKind.Hundredth, 0, true));
        }

        [Fact]
        public void EncryptionRoundTripsOnlyWithItsPassword()
        {
            // Non-ASCII letters check that the round trip keeps every character.
            string json = "{ \"Version\": \"1.0.0.0\", \"Text\": \"ünïcode\" }";
            string cipher = json.SimpleEncryptWithPassword("key");
            // None of the plain text appears in the cipher.
            Assert.DoesNotContain("Version", cipher);
            Assert.Equal(json, cipher.SimpleDecryptWithPassword("key"));

            // A wrong password may throw CryptographicException or return other text; either way
            // the original does not come back.
            string wrong = null;
            try
            {
                wrong = cipher.SimpleDecryptWithPassword("other key");
            }
            catch (CryptographicException) { }
            Assert.NotEqual(json, wrong);
        }

        [Fact]
        public void PathsAndFilesCompare()
        {
            // A new temporary folder, removed at the end by TryDeleteDirectory.
            string folder = Directory.CreateTempSubdirectory().FullName;
            string a = Path.Combine(folder, "a.txt"), b = Path.Combine(folder, "b.txt");
            File.WriteAllText(a, "same");
            File.WriteAllText(b, "same");
            // PathsEqual resolves ".." segments and ignores a trailing separator.
            Assert.True(BBUtils.PathsEqual(a, Path.Combine(folder, "sub", "..", "a.txt")));
            Assert.True(BBUtils.PathsEqual(folder, folder + Path.DirectorySeparatorChar));
            Assert.False(BBUtils.PathsEqual(a, b));
            // FilesEqual compares content: the same text gives true, equal length with different
            // bytes gives false, and a different length gives false.
            Assert.True(BBUtils.FilesEqual(a, b));
            File.WriteAllText(b, "diff");
            Assert.False(BBUtils.FilesEqual(a, b));
            File.WriteAllText(b, "longer");
            Assert.False(BBUtils.FilesEqual(a, b));

            // A folder can't be made below a file; a deleted or missing file counts as gone.
            Assert.False(Path.Combine(a, "sub").TryCreateDirectory());
            // TryCreateDirectory also makes the missing parent folders.
            Assert.True(Path.Combine(folder, "new", "deeper").TryCreateDirectory());
            Assert.True(BBUtils.TryDeleteFile(a));
            Assert.False(File.Exists(a));
            // Deleting a file that is already gone still returns true.
            Assert.True(BBUtils.TryDeleteFile(a));
            // The folder goes with its contents: b.txt and the new/deeper folders.
            Assert.True(BBUtils.TryDeleteDirectory(folder));
            Assert.False(Directory.Exists(folder));
        }

        /// <summary>
        /// A minimal BBModelBase subclass that exposes SetProperty through Set.
        /// </summary>
        class Model : BBModelBase
        {
            int value;
            /// <summary>
            /// SetProperty returns whether the value changed, and raises PropertyChanged under the
            /// given name only when it did.
            /// </summary>
            public bool Set(int newValue) => SetProperty(ref value, newValue, "Value");
        }

        [Fact]
        public void SetPropertyReportsOnlyChanges()
        {
            Model model = new Model();
            List<string> changed = new List<string>();
            model.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            Assert.True(model.Set(5));
            // Setting the same value again returns false and raises nothing, so the list holds a
            // single name.
            Assert.False(model.Set(5));
            Assert.Equal(new[] { "Value" }, changed);
        }

        [Fact]
        public void UndoManagerMovesBetweenStates()
        {
            // The constructor's state is the first Current, so CanUndo starts out false.
            BBUndoManager<int[]> undo = new BBUndoManager<int[]>(new[] { 1 });
            List<string> changed = new List<string>();
            undo.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            Assert.False(undo.CanUndo);
            undo.CreateUndo(new[] { 2 });
            undo.CreateUndo(new[] { 3 });
            // Adding states raises PropertyChanged for CanUndo.
            Assert.Contains("CanUndo", changed);
            undo.Undo();
            undo.Undo();
            // Two undos step back past [3] and [2] to the initial [1], where nothing is left to
            // undo.
            Assert.Equal(new[] { 1 }, undo.Current);
            Assert.False(undo.CanUndo);
            // An undo at the first state changes nothing.
            undo.Undo();
            Assert.Equal(new[] { 1 }, undo.Current);
            // Redo returns to [2], and [3] can still be redone.
            undo.Redo();
            Assert.Equal(new[] { 2 }, undo.Current);
            Assert.True(undo.CanRedo);
            // A new state after an undo drops what could be redone.
            undo.CreateUndo(new[] { 4 });
            Assert.False(undo.CanRedo);
            undo.Undo();
            // Undo from [4] returns to [2], the state it was created on, not [3].
            Assert.Equal(new[] { 2 }, undo.Current);
        }
    }
}
