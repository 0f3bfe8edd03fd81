/*
 * Checks DirectoryInfo.Empty on a temporary folder with program-type files, a plain text file and
 * a subfolder. A partial wipe keeps only the plain text file at the top; a full wipe leaves
 * nothing.
 */
using System.IO;
using System.Linq;
using dorvaFen.AdapterManagement.Service.Utility;
using Xunit;

namespace dorvaFen.AdapterManagement.Service.Tests
{
    public class ExtensionsTests
    {
        private static DirectoryInfo MakeFolder()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // Extensions are in mixed case, and "sub/f.txt" creates a subfolder holding a text
            // file.
            foreach (var name in new[] { "a.EXE", "b.dll", "c.Config", "d.cer", "e.txt", "sub/f.txt" })
            {
                var path = Path.Combine(dir.FullName, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name);
            }
            return dir;
        }

        [Fact]
        public void EmptyWithoutFullWipeRemovesProgramFilesAndSubfolders()
        {
            var dir = MakeFolder();

            dir.Empty(false);

            // a.EXE and c.Config are removed despite their case, and so is the subfolder, even
            // though the .txt file inside it would survive at the top level.
            Assert.Equal(new[] { "e.txt" }, dir.GetFileSystemInfos().Select(f => f.Name));
            dir.Delete(true);
        }

        [Fact]
        public void EmptyWithFullWipeRemovesEverything()
        {
            var dir = MakeFolder();

            dir.Empty(true);

            Assert.Empty(dir.GetFileSystemInfos());
            dir.Delete(true);
        }
    }
}
