/*
 * Builds a small folder tree for each test and checks how the picker scans it, walks its files
 * without repeats, and refreshes after files or folders are deleted. Each test scans through Scan,
 * which turns PreventDuplicates on, then picks through Pick and Goto and compares results with
 * paths from FullPath.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Picker = Rallabex.Subsystems.RandomFilePicker;

namespace RandomFilePicker.Tests
{
    public class RandomFilePickerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own folder tree under
        /// the temp folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public RandomFilePickerTests()
        {
            // The tests rely on this layout: a.png in root, three images in b, one jpg in b/c, and
            // only a text file in d.
            foreach (var file in new[] { "a.png", "b/1.PNG", "b/2.jpg", "b/3.bmp", "b/c/4.jpg", "d/notes.txt" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FullPath(file)));
                File.WriteAllText(FullPath(file), "");
            }
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void ScanMatchesFoldersWithFilesOfTheFilters()
        {
            var dirCount = 0;
            var picker = Scan(new[] { "png" }, () => dirCount++);

            // The callback runs for all four folders (root, b, b/c and d), but only root and b
            // hold a png. 1.PNG matches because the extension check ignores case.
            Assert.Equal(4, dirCount);
            Assert.Equal(new[] { root, FullPath("b") }.OrderBy(d => d), picker.MatchedDirectories.OrderBy(d => d));
        }

        [Fact]
        public void MissingPathsAddNothingAndEmptyFiltersMatchEveryFile()
        {
            Assert.Empty(Scan(new[] { "png" }, null, FullPath("missing")).MatchedDirectories);

            var picker = Scan(new string[0], null, FullPath("missing"), FullPath("d"));

            // d matches only because an empty filter list accepts notes.txt.
            Assert.Equal(new[] { FullPath("d") }, picker.MatchedDirectories);
            Assert.Equal(FullPath("d/notes.txt"), Pick(picker));
        }

        [Fact]
        public void PicksShowEachFileOfAFolderOnceBeforeAnyRepeat()
        {
            var picker = Scan(new[] { "png", "jpg", "bmp" });
            Goto(picker, FullPath("b"));

            // With duplicates prevented, three picks must cover all of b's files, and the fourth
            // comes after b starts over.
            var files = Enumerable.Range(0, 3).Select(i => Pick(picker)).OrderBy(f => f);

            Assert.Equal(new[] { FullPath("b/1.PNG"), FullPath("b/2.jpg"), FullPath("b/3.bmp") }, files);
            Assert.StartsWith(FullPath("b"), Pick(picker));
        }

        [Fact]
        public void DeletedFileIsNeverPickedAgain()
        {
            var picker = Scan(new[] { "png", "jpg", "bmp" });
            Goto(picker, FullPath("b"));
            var deleted = Pick(picker);

            File.Delete(deleted);
            // Refreshing b also drops and rescans b/c, so root, b and b/c stay matched.
            picker.RefreshDirectories(new[] { picker.CurrentDirectory });

            Assert.Equal(3, picker.MatchedDirectories.Length);
            for (var i = 0; i < 20; i++)
            {
                picker.GetNextFolder(Picker.GotoType.Random);
                Assert.NotEqual(deleted, Pick(picker));
                Assert.NotEqual(deleted, Pick(picker));
            }
        }

        [Fact]
        public void NextFileLeavesAFolderWhoseFilesAreAllGone()
        {
            var picker = Scan(new[] { "jpg" });
            Goto(picker, FullPath("b/c"));

            File.Delete(FullPath("b/c/4.jpg"));
            // b/c has no jpg left, so it is not added back. The next pick finds the current folder
            // gone and moves to b, whose only jpg is 2.jpg.
            picker.RefreshDirectories(new[] { picker.CurrentDirectory });

            Assert.Equal(new[] { FullPath("b") }, picker.MatchedDirectories);
            Assert.Equal(FullPath("b/2.jpg"), Pick(picker));
        }

        [Fact]
        public void DeletedFolderLeavesWithItsSubfolders()
        {
            var picker = Scan(new[] { "png", "jpg", "bmp" });

            Directory.Delete(FullPath("b"), true);
            // b no longer exists, so b and b/c are removed and nothing is rescanned.
            picker.RefreshDirectories(new[] { FullPath("b") });

            Assert.Equal(new[] { root }, picker.MatchedDirectories);
            Assert.Equal(FullPath("a.png"), Pick(picker));
        }

        private Picker Scan(string[] filters, Action onDirectory = null, params string[] paths)
        {
            var picker = new Picker { ExtensionFilters = filters, PreventDuplicates = true };
            picker.ScanForDirectories(paths.Length > 0 ? paths : new[] { root }, onDirectory);
            return picker;
        }

        private static string Pick(Picker picker)
        {
            picker.GetNextFile(Picker.GotoType.Random);
            return picker.CurrentFile;
        }

        private static void Goto(Picker picker, string directory)
        {
            // The folder choice is random, so this repeats until the wanted folder comes up. That
            // folder must be matched and still have files to pick, or the loop never ends.
            do
                picker.GetNextFolder(Picker.GotoType.Random);
            while (picker.CurrentDirectory != directory);
        }

        private string FullPath(string path)
        {
            // Turns the slash-separated test paths into the picker's full-path form so the two
            // compare equal.
            return Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
