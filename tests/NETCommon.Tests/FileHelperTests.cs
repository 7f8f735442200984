/*
 * Checks the file helpers of NETCommon.Shell: temporary names under a chosen folder, numbered
 * unique copies, copy, move and clear, the error texts of a failed copy, and network-path
 * detection in PathInfo. Each test works in its own new folder from Temp.NewFolder, so files left
 * by one test never change another's unique-name numbering. FileName.TmpFolderPath is static
 * state; the first test sets it before asking for temp files and later clears that same folder.
 */
using System;
using System.IO;
using NETCommon.Shell;
using Xunit;

namespace NETCommon.Tests
{
    public class FileHelperTests
    {
        [Fact]
        public void TempFilesGetDistinctNamesAndCopiesGetUniqueOnes()
        {
            FileName.TmpFolderPath = Temp.NewFolder();
            string report = FileName.GetTempFile(".txt");
            Assert.Equal(FileName.TmpFolderPath, Path.GetDirectoryName(report));
            Assert.EndsWith(".txt", report);
            // An extension is accepted with or without its dot, and a second call must give a
            // different name even though the first file has not been written yet.
            Assert.NotEqual(report, FileName.GetTempFile("txt"));
            File.WriteAllText(report, "totals");

            // report exists now, so the first free name puts " (1)" before the extension, turning
            // name.txt into name (1).txt.
            string copy = FileName.GetUniquePath(report);
            Assert.Equal(Path.Combine(FileName.TmpFolderPath, Path.GetFileNameWithoutExtension(report) + " (1).txt"), copy);
            Assert.True(FileName.VerySafeCopyFile(report, copy, out string error), error);

            string archive = Path.Combine(Temp.NewFolder(), "archive");
            Assert.True(FileName.SafeCreateFolder(archive));
            // The returned path lies in archive; the move itself happens in SafeMoveFile, which
            // must leave nothing at the old path.
            string moved = FileName.ChangeFolderOfFile(copy, archive);
            Assert.True(FileName.SafeMoveFile(copy, moved));
            Assert.Equal("totals", File.ReadAllText(moved));
            Assert.False(File.Exists(copy));
            Assert.True(FileName.SafeClearFolder(FileName.TmpFolderPath));
            Assert.Empty(Directory.GetFiles(FileName.TmpFolderPath));

            // Path.GetTempPath ends with a separator, so the file name follows the expanded
            // variable directly.
            Assert.Equal(Path.GetTempPath() + "app.log", Folders.ReplaceFolderVars("%TEMP_FOLDER%app.log"));
            // A drive root has no folder above it.
            Assert.Equal("", FileName.GetFolderName(Path.GetPathRoot(report)));
        }

        [Fact]
        public void UniquePathGivesUpAfterTheLastNumber()
        {
            string dir = Temp.NewFolder();
            foreach (string name in new[] { "r.txt", "r (1).txt", "r (2).txt" })
            {
                File.WriteAllText(Path.Combine(dir, name), "");
            }
            string path = Path.Combine(dir, "r.txt");
            // r.txt, r (1).txt and r (2).txt exist, so a limit of 4 still reaches r (3).txt, while
            // a limit of 3 runs out of numbers and throws.
            Assert.Equal(Path.Combine(dir, "r (3).txt"), FileName.GetUniquePath(path, 4));
            FileNameException ex = Assert.Throws<FileNameException>(() => FileName.GetUniquePath(path, 3));
            Assert.Equal("An error message occurred when trying to find unique path.", ex.Message);
        }

        [Fact]
        public void CopyReportsWhyItFailed()
        {
            string dir = Temp.NewFolder();
            string empty = Path.Combine(dir, "empty.txt");
            string full = Path.Combine(dir, "full.txt");
            File.WriteAllText(empty, "");
            File.WriteAllText(full, "data");
            string error;

            // Each failure returns false with its reason in error: a missing source, an empty
            // source, and then a destination folder that does not exist, whose message names that
            // folder.
            Assert.False(FileName.VerySafeCopyFile(Path.Combine(dir, "missing.txt"), Path.Combine(dir, "a.txt"), out error));
            Assert.Equal("The source file does not exists", error);
            Assert.False(FileName.VerySafeCopyFile(empty, Path.Combine(dir, "b.txt"), out error));
            Assert.Equal("The source file does not exists or its length is 0 byte", error);
            Assert.False(FileName.VerySafeCopyFile(full, Path.Combine(dir, "no folder", "c.txt"), out error));
            Assert.Contains("no folder", error);
            // The throwing variant raises a plain Exception for the same empty source.
            Assert.Throws<Exception>(() => FileName.VerySafeCopyFileThrowOnError(empty, Path.Combine(dir, "d.txt")));
        }

        [Fact]
        public void OnlyPathsOnOtherHostsAreNetworkPaths()
        {
            PathInfo info = new PathInfo();
            Assert.False(info.IsNetworkPath(@"\\localhost\share\file.txt"));
            Assert.False(info.IsNetworkPath(@"\\" + Environment.MachineName.ToUpper() + @"\share"));
            Assert.False(info.IsNetworkPath(@"\\127.0.0.1"));
            Assert.True(info.IsNetworkPath(@"\\localhost2\share"));
            Assert.True(info.IsNetworkPath(@"\\127.0.0.10\share"));
            Assert.False(info.IsNetworkPath(@"C:\data\file.txt"));
            Assert.Throws<ArgumentException>(() => info.IsNetworkPath("data/file.txt"));
            Assert.Throws<ArgumentNullException>(() => info.IsNetworkPath("  "));
        }
    }
}
