/*
 * Runs an interactive console loop that opens random files from the directories passed as
 * arguments. GetExtensionFilters runs first and its result configures the picker.
 * ScanForDirectories then fills MatchedDirectories and reports progress through a callback. Nested
 * loops pick a random folder, then a random file in it, open that file, and wait on a hotkey bar.
 * Space picks another file in the same folder, F1 and F2 delete the folder or the file, F3 reveals
 * the file, F4 exits, and any other key moves on to a new folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Rallabex.Subsystems;

namespace RandomFilePicker.Console
{
    internal class MainClass
    {
        /// <summary>
        /// Lowercase extensions that are used unless the user presses a key during the countdown in
        /// GetExtensionFilters and enters a new list.
        /// </summary>
        private static readonly string[] DefaultFilenameFilters = new[] { "bmp", "png", "jpg" };

        public static void Main(string[] args)
        {
            System.Console.Title = Localisation.Title;
            // Without arguments there is nothing to scan, so the message is shown and the program
            // waits for a key before ending.
            if (args.Length == 0)
            {
                System.Console.WriteLine(Localisation.Error_NoArguments);
                ReadAnyKey();
                return;
            }
            
            // GetExtensionFilters blocks for about three seconds, or longer if the user edits the
            // list, before scanning starts.
            var picker = new Rallabex.Subsystems.RandomFilePicker { ExtensionFilters = GetExtensionFilters(), PreventDuplicates = true };

            // Collect all files in the directories
            {
                var dirCount = 0;
                picker.ScanForDirectories(args, () =>
                {
                    // The status line is refreshed on callbacks 1, 6, 11 and so on. For example,
                    // on the first call dirCount becomes 1 and 1 % 5 == 1, so it writes; calls 2
                    // to 5 write nothing.
                    if (++dirCount % 5 == 1)
                    {
                        ClearConsoleLine();
                        System.Console.Write(Localisation.CollectingItems_Status, dirCount);
                    }
                });
            }
            // Removes the last progress line so the summary starts on a clean line.
            ClearConsoleLine();
            
            var dirs = picker.MatchedDirectories.Length;
            if (dirs == 0)
            {
                // All arguments are listed, joined with ", ", when no directory matched.
                System.Console.WriteLine(Localisation.CollectingItems_EmptyFodlers, string.Join(", ", args));
                ReadAnyKey();
                return;
            }
            
            System.Console.WriteLine(Localisation.CollectingItems_StatusEnd, dirs);
            System.Console.WriteLine(Localisation.HelpInformation);
            System.Console.WriteLine(Localisation.Separator);

            // The original colours are kept so that the inverted hotkey bar can be undone after
            // each key press.
            var consoleBgColor = System.Console.BackgroundColor;
            var consoleFgColor = System.Console.ForegroundColor;
            while (true)
            {
                // Each pass of the outer loop picks a new random folder. The nextFolder label sits
                // at the end of this loop body, so a jump to it lands back here.
                picker.GetNextFolder(Rallabex.Subsystems.RandomFilePicker.GotoType.Random);
            // Space jumps here to pick another file from the same folder; the outer loop, reached
            // through nextFolder, picks a new random folder first.
            nextFile:
                while (true)
                {
                    picker.GetNextFile(Rallabex.Subsystems.RandomFilePicker.GotoType.Random);
                    var path = picker.CurrentFile;

                    System.Console.WriteLine(Localisation.Opening + path);
                    // Mono's shell-execute starts only files with an execute bit, so on Unix the
                    // desktop's opener is handed the file.
                    try
                    {
                        if (Environment.OSVersion.Platform == PlatformID.Unix)
                            Process.Start("xdg-open", string.Format("\"{0}\"", path));
                        else
                            Process.Start(path);
                    }
                    catch (Exception ex)
                    {
                        // A failure to open is only reported, and the loop still shows the hotkey
                        // bar for this file.
                        System.Console.WriteLine(Localisation.OpeningFileInExplorer_Error + ex.Message);
                    }
                    
                    while (true)
                    {
                        System.Console.BackgroundColor = ConsoleColor.White;
                        System.Console.ForegroundColor = ConsoleColor.Black;
                        ClearConsoleLine();
                        System.Console.Write(Localisation.HotkeyBar);
                        
                        // The key is read without echoing it to the console.
                        var key = System.Console.ReadKey(true).Key;
                        System.Console.ForegroundColor = consoleFgColor;
                        System.Console.BackgroundColor = consoleBgColor;
                        ClearConsoleLine();

                        // Keys that break out of the switch (F1 declined, F2, F3) redraw the bar
                        // for the same file. Space goes to nextFile, F4 ends Main, and any other
                        // key goes to nextFolder.
                        switch (key)
                        {
                            case ConsoleKey.Spacebar:
                                goto nextFile;
                            case ConsoleKey.F1:
                                System.Console.WriteLine(Localisation.Separator);
                                System.Console.WriteLine(Localisation.DeleteFolder_Confirmation, picker.CurrentDirectory);
                                System.Console.WriteLine(Localisation.Separator);

                                // Only Y confirms the deletion; any other key cancels and returns
                                // to the bar.
                                if (System.Console.ReadKey(true).Key == ConsoleKey.Y)
                                {
                                    try
                                    {
                                        Directory.Delete(picker.CurrentDirectory, true);
                                        // The picker is told to rescan the deleted directory so
                                        // that it stops offering it.
                                        picker.RefreshDirectories(new[] { picker.CurrentDirectory });
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Console.WriteLine(Localisation.DeleteFolder_Error + ex.Message);
                                    }
                                    // The program moves on to a new folder even when the delete
                                    // failed.
                                    goto nextFolder;
                                }
                                break;
                            case ConsoleKey.F2:
                                System.Console.WriteLine(Localisation.Separator);
                                System.Console.WriteLine(Localisation.DeleteFile_Confirmation, path);
                                System.Console.WriteLine(Localisation.Separator);

                                if (System.Console.ReadKey(true).Key == ConsoleKey.Y)
                                {
                                    try
                                    {
                                        File.Delete(path);
                                        // After a successful file delete, the current directory is
                                        // rescanned, but the bar keeps showing the old path until
                                        // Space or another key is pressed.
                                        picker.RefreshDirectories(new[] { picker.CurrentDirectory });
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Console.WriteLine(Localisation.DeleteFile_Error + ex.Message);
                                    }
                                }
                                break;
                            case ConsoleKey.F3:
                                System.Console.WriteLine(Localisation.OpeningFileInExplorer + path);
                                try
                                {
                                    // The /select switch makes the window highlight the file. Any
                                    // exception from starting the process is printed instead of
                                    // ending the loop.
                                    Process.Start("explorer.exe", string.Format("/select,\"{0}\"", path));
                                }
                                catch (Exception ex)
                                {
                                    System.Console.WriteLine(Localisation.OpeningFileInExplorer_Error + ex.Message);
                                }
                                break;
                            case ConsoleKey.F4:
                                // Apart from the two early returns, this is the only way out of
                                // Main.
                                return;
                            default:
                                goto nextFolder;
                        }
                    }
                }
            nextFolder:
                ;
            }
            // ReSharper disable once FunctionNeverReturns
        }

        private static string[] GetExtensionFilters()
        {
            var filters = DefaultFilenameFilters;
            System.Console.WriteLine(Localisation.NameFilters_Status, string.Join("; ", filters));

            var edit = false;
            // The thread ends only once a key has been read, so its state tells the countdown
            // whether the user pressed something.
            var thread = new Thread(() =>
            {
                // Waits in managed code until a key is there, so that Abort can end the wait.
                while (!System.Console.KeyAvailable)
                    Thread.Sleep(50);
                ReadAnyKey();
            });
            thread.Start();
            // Six half-second ticks show 3 - i / 2, which gives 3, 3, 2, 2, 1, 1 for i from 0 to
            // 5, so the countdown lasts about three seconds.
            for (var i = 0; i < 6; i++)
            {
                System.Console.Write(Localisation.NameFilters_EditPrompt + (3 - i / 2));
                Thread.Sleep(TimeSpan.FromSeconds(.5));
                ClearConsoleLine();
                // If the thread has finished, a key was consumed, which switches to editing the
                // filters.
                if (!thread.IsAlive)
                {
                    edit = true;
                    break;
                }
            }
            // Ends the thread's wait for a key so a later keypress is not swallowed by the
            // leftover thread once the countdown is over.
            if (thread.IsAlive)
                thread.Abort();

            // The prompt repeats until the user accepts a list with Y.
            while (edit)
            {
                System.Console.WriteLine(Localisation.NameFilters_EditInfo);
                var s = System.Console.ReadLine() ?? string.Empty;
                // Input is lowercased and split on spaces and commas, with empty pieces dropped.
                // For example, "PNG, gif" becomes ["png", "gif"], and blank input gives an empty
                // array.
                filters = s.ToLower().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                System.Console.WriteLine(Localisation.NameFilters_Status + "\n" + Localisation.NameFilters_AcceptPrompt, string.Join("; ", filters));
                if (System.Console.ReadKey(true).Key == ConsoleKey.Y)
                    edit = false;
            }
            return filters;
        }

        /// <summary>
        /// Returns the cursor to the start of the line, overwrites the line with spaces and returns
        /// again. The padding is one short of the buffer width so the write stays on the current
        /// line.
        /// </summary>
        private static void ClearConsoleLine()
        {
            System.Console.Write("\r");
            System.Console.Write(new string(' ', System.Console.BufferWidth - 1));
            System.Console.Write("\r");
        }

        /// <summary>
        /// Blocks until any key is pressed, without echoing it.
        /// </summary>
        private static void ReadAnyKey()
        {
            System.Console.ReadKey(true);
        }
    }
}
