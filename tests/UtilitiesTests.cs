/*
 * Checks two Utilities helpers on their own: Copy merging one folder tree into another, and
 * Decrypt returning a stream's contents as text.
 */
using System.IO;
using System.Text;
using Xunit;

namespace ElreRia.UpgradePackage.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void CopyMergesATreeIntoAnotherAndOverwritesItsFiles()
        {
            string source = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string dest = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // zh-CN is nested under a bin folder that already exists in dest, so Copy must create
            // missing subfolders inside existing ones.
            Directory.CreateDirectory(Path.Combine(source, "bin", "zh-CN"));
            Directory.CreateDirectory(Path.Combine(dest, "bin"));
            File.WriteAllText(Path.Combine(source, "bin", "zh-CN", "App.resources.dll"), "new");
            File.WriteAllText(Path.Combine(source, "Web.config"), "new");
            File.WriteAllText(Path.Combine(dest, "Web.config"), "old");
            File.WriteAllText(Path.Combine(dest, "bin", "Other.dll"), "old");
            try
            {
                Utilities.Copy(source, dest);

                Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "bin", "zh-CN", "App.resources.dll")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "Web.config")));
                // Files found only in the destination are not deleted; Copy overwrites matching
                // files and leaves the rest.
                Assert.Equal("old", File.ReadAllText(Path.Combine(dest, "bin", "Other.dll")));
            }
            finally
            {
                Directory.Delete(source, true);
                Directory.Delete(dest, true);
            }
        }

        [Fact]
        public void DecryptReturnsTheStreamAsText()
        {
            // The bytes are built with Encoding.Default and compared to the same string, so
            // Decrypt gives the text back unchanged, line break included.
            MemoryStream stream = new MemoryStream(Encoding.Default.GetBytes("9.2.0\r\nupdate D9ZTinfo"));

            Assert.Equal("9.2.0\r\nupdate D9ZTinfo", Utilities.Decrypt(stream));
        }
    }
}
