/*
 * Round-trips a temp file through ZIP.Zip, Unzip and UnzipString, checking the bytes, the
 * non-ASCII text and the entry name, then repeats with a relative path; a second test expects null
 * for null or non-archive input.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Programer.ZIP;
using Xunit;

namespace Programer.Tests
{
    public class ZipTests
    {
        [Fact]
        public void ZipThenUnzipGivesTheFileBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "hello zip, šećer, hello zip");

            // The backslash-joined full path must still yield an entry named only a.txt.
            byte[] zipped = ZIP.ZIP.Zip(dir + "\\a.txt");
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "a.txt")), ZIP.ZIP.Unzip(zipped));
            Assert.Equal("hello zip, šećer, hello zip", ZIP.ZIP.UnzipString(zipped));
            using (ZipInputStream zis = new ZipInputStream(new MemoryStream(zipped)))
                Assert.Equal("a.txt", zis.GetNextEntry().Name);

            // The current directory is process-wide, so finally restores it even when the
            // assertion throws.
            string cwd = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = dir;
                Assert.Equal("hello zip, šećer, hello zip", ZIP.ZIP.UnzipString(ZIP.ZIP.Zip("a.txt")));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void UnzipOfNullOrNonArchiveGivesNull()
        {
            // These bytes are plain text rather than an archive, so both unzip methods must return
            // null instead of throwing.
            byte[] junk = Encoding.ASCII.GetBytes("this is not a zip archive");
            Assert.Null(ZIP.ZIP.Unzip(null));
            Assert.Null(ZIP.ZIP.UnzipString(null));
            Assert.Null(ZIP.ZIP.Unzip(junk));
            Assert.Null(ZIP.ZIP.UnzipString(junk));
        }
    }
}
