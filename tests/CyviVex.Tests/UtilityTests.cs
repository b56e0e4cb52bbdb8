/*
 * Checks two Utility helpers: the file name proposed for an exported view, and whether a folder
 * can be written. The second includes creating a missing folder and failing under a path that is a
 * file.
 */
using System;
using System.IO;
using Xunit;

namespace CyviVex.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void ViewNameBecomesProposedFileName()
        {
            // The expression ExportStandalone's constructor uses for a model "Tower.rvt".
            var fileName = Utility.SanitizeFileName(string.Format("{0}_{1}",
                Path.GetFileNameWithoutExtension("Tower.rvt"),
                Path.ChangeExtension(Utility.ViewnameToFilename("{3D} - Copy: 1"), ".glb")));

            // Braces are dropped, and the spaces and the colon each become an underscore, so ": "
            // yields two.
            Assert.Equal("Tower_3D_-_Copy__1.glb", fileName);
        }

        [Fact]
        public void IsDirectoryWritable()
        {
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var folder = Path.Combine(root, "Tower");
            try
            {
                Assert.True(Utility.IsDirectoryWritable(folder, false));
                Assert.True(Directory.Exists(folder));

                var file = Path.Combine(root, "file.txt");
                File.WriteAllText(file, "");
                // A folder cannot exist under a file. With false the helper returns false; with
                // true it throws.
                Assert.False(Utility.IsDirectoryWritable(Path.Combine(file, "sub"), false));
                Assert.ThrowsAny<IOException>(() => Utility.IsDirectoryWritable(Path.Combine(file, "sub"), true));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
