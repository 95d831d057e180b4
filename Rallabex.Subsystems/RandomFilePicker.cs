using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rallabex.Subsystems
{
    public class RandomFilePicker
    {
        public enum GotoType
        {
            Random
        }

        private readonly Random random = new Random();
        // The matching files of each matched directory, as found by the last scan of it.
        private readonly Dictionary<string, string[]> matchedFiles = new Dictionary<string, string[]>();
        private readonly HashSet<string> pickedFiles = new HashSet<string>();

        public string[] ExtensionFilters { get; set; }
        public bool PreventDuplicates { get; set; }
        public string CurrentDirectory { get; private set; }
        public string CurrentFile { get; private set; }

        public string[] MatchedDirectories
        {
            get { return matchedFiles.Keys.ToArray(); }
        }

        public void ScanForDirectories(string[] paths, Action onDirectory)
        {
            foreach (var path in paths)
            {
                // A path that is no existing folder adds nothing, so the caller can report that
                // nothing was found.
                if (Directory.Exists(path))
                    ScanDirectory(Path.GetFullPath(path), onDirectory);
            }
        }

        public void RefreshDirectories(string[] paths)
        {
            foreach (var path in paths)
            {
                var folder = Path.GetFullPath(path);
                foreach (var directory in MatchedDirectories.Where(directory => IsWithin(directory, folder)))
                    matchedFiles.Remove(directory);
            }
            ScanForDirectories(paths, null);
        }

        public void GetNextFolder(GotoType gotoType)
        {
            var directories = matchedFiles.Keys.Where(directory => GetUnpickedFiles(directory).Length > 0).ToArray();
            // Every file was shown, so all directories start over.
            if (directories.Length == 0)
            {
                pickedFiles.Clear();
                directories = MatchedDirectories;
            }
            CurrentDirectory = directories[random.Next(directories.Length)];
        }

        public void GetNextFile(GotoType gotoType)
        {
            // The current directory is gone from the list once its last matching file was deleted.
            if (CurrentDirectory == null || !matchedFiles.ContainsKey(CurrentDirectory))
                GetNextFolder(gotoType);

            var files = GetUnpickedFiles(CurrentDirectory);
            // Every file of this directory was shown, so it starts over.
            if (files.Length == 0)
            {
                files = matchedFiles[CurrentDirectory];
                pickedFiles.ExceptWith(files);
            }
            CurrentFile = files[random.Next(files.Length)];
            pickedFiles.Add(CurrentFile);
        }

        private void ScanDirectory(string directory, Action onDirectory)
        {
            if (onDirectory != null)
                onDirectory();

            var files = Directory.GetFiles(directory).Where(IsMatch).ToArray();
            if (files.Length > 0)
                matchedFiles[directory] = files;

            foreach (var subdirectory in Directory.GetDirectories(directory))
                ScanDirectory(subdirectory, onDirectory);
        }

        // An empty filter list matches every file.
        private bool IsMatch(string file)
        {
            var extension = Path.GetExtension(file).TrimStart('.');
            return ExtensionFilters.Length == 0 || ExtensionFilters.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        private string[] GetUnpickedFiles(string directory)
        {
            return matchedFiles[directory].Where(file => !PreventDuplicates || !pickedFiles.Contains(file)).ToArray();
        }

        private static bool IsWithin(string directory, string folder)
        {
            return directory == folder || directory.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        }
    }
}
