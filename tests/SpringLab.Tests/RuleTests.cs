/*
 * Calls MainForm's private static helpers by reflection and checks their rules with worked inputs.
 * These cover numbered saving that never overwrites, JavaScript string quoting, gzip detection and
 * unpacking, the write probe, and logging switched by an environment variable.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Xunit;

// Program.Log's switch is a process-wide environment variable, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpringLab.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Unwraps TargetInvocationException so that Assert.Throws sees the helper's own exception
        /// type.
        /// </summary>
        static object Call(string name, params object[] args)
        {
            try { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "springlab-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void SaveWritesUtf8WithoutOverwritingAndStaysInTheFolder()
        {
            // Only the parent exists, so Save must create the "out" folder itself.
            var dir = Path.Combine(NewDir(), "out");
            var first = (string)Call("Save", dir, "coil.step", "弹簧");
            Assert.Equal(Path.Combine(dir, "coil.step"), first);
            Assert.Equal(Encoding.UTF8.GetBytes("弹簧"), File.ReadAllBytes(first));
            // Each later save of an existing name takes the next free number in brackets before
            // the extension, and the first file keeps its content.
            Assert.Equal(Path.Combine(dir, "coil (2).step"), Call("Save", dir, "coil.step", "b"));
            Assert.Equal(Path.Combine(dir, "coil (3).step"), Call("Save", dir, "coil.step", "c"));
            Assert.Equal("弹簧", File.ReadAllText(first));

            // A name that climbs out of the folder or an empty name throws, and nothing is
            // written. The count of 3 confirms that only the earlier saves exist.
            Assert.Throws<InvalidOperationException>(() => Call("Save", dir, "../x.csv", "x"));
            Assert.Throws<InvalidOperationException>(() => Call("Save", dir, "", "x"));
            Assert.False(File.Exists(Path.Combine(dir, "..", "x.csv")));
            Assert.Equal(3, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void EscapeQuotesForJavaScript()
        {
            // Worked case: the quote becomes \" and the backslash becomes \\, the newline becomes
            // \n, carriage return and tab each become a space, and the whole is wrapped in double
            // quotes.
            Assert.Equal("\"a\\\"b\\\\c\\nd e f\"", Call("Escape", "a\"b\\c\nd\re\tf"));
        }

        [Fact]
        public void GzipPageIsRecognisedAndUnpacked()
        {
            var page = Encoding.UTF8.GetBytes("<title>SpringLab</title>");
            var packed = new MemoryStream();
            using (var gz = new GZipStream(packed, CompressionMode.Compress)) gz.Write(page, 0, page.Length);

            // Compressed bytes are recognised, and GunZip gives back the original bytes. Plain
            // HTML is not mistaken for gzip.
            Assert.True((bool)Call("IsGzip", packed.ToArray()));
            Assert.Equal(page, Call("GunZip", packed.ToArray()));
            Assert.False((bool)Call("IsGzip", page));
        }

        [Fact]
        public void CanWriteProbesAndCleansUp()
        {
            var dir = Path.Combine(NewDir(), "out");
            Assert.True((bool)Call("CanWrite", dir));
            // The probe creates the missing folder and removes its test file, so the folder is
            // left empty.
            Assert.Empty(Directory.GetFileSystemEntries(dir));

            var file = Path.Combine(NewDir(), "file");
            File.WriteAllText(file, "");
            // A folder below an ordinary file cannot be created, so the result is false and
            // nothing is thrown.
            Assert.False((bool)Call("CanWrite", Path.Combine(file, "out")));
        }

        [Fact]
        public void LogWritesOnlyWhileTheDebugPortIsSet()
        {
            // File.Delete does nothing when the log does not exist, so the test starts without a
            // log.
            File.Delete(Program.LogPath);
            Environment.SetEnvironmentVariable("SPRINGLAB_DEBUG_PORT", null);
            Program.Log("quiet");
            Assert.False(File.Exists(Program.LogPath));

            Environment.SetEnvironmentVariable("SPRINGLAB_DEBUG_PORT", "9222");
            try { Program.Log("one"); Program.Log("two"); }
            finally { Environment.SetEnvironmentVariable("SPRINGLAB_DEBUG_PORT", null); }
            // Each call appends one line made of a millisecond time, two spaces and the message,
            // in call order.
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3}  one\r?\n\d\d:\d\d:\d\d\.\d{3}  two\r?\n$", File.ReadAllText(Program.LogPath));
        }
    }
}
