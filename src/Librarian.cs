/*
 * Holds the program's three shared dose lists, the playback queue, the library and an ignore list,
 * and fills the library from the dose files in the doses folder. Files opened from the shell or
 * command line go through ProcessShellFile, which loads the file and warns on failure. Depending
 * on whether the dose's name is already in the library or the ignore list, and on where the file
 * lives, it may copy the file into the doses folder and add it to library and queue. Queue entries
 * are always new PlayDoseItem copies, separate objects from the library entries.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;

using ZalveLix.Utility;

namespace ZalveLix
{
    public static class Librarian
    {
        private static PlayDosesCollection _playbackQueue;
        private static PlayDosesCollection _library;
        private static PlayDosesCollection _ignoreList;

        public static PlayDosesCollection Queue
        {
            get { return _playbackQueue; }
        }

        public static PlayDosesCollection Library
        {
            get { return _library; }
        }

        public static PlayDosesCollection Ignore
        {
            get { return _ignoreList; }
        }

        /// <summary>
        /// Runs once, on first use of Librarian. Files that fail to parse are skipped without
        /// notice, and an exception from Directory.GetFiles reaches callers as a
        /// TypeInitializationException.
        /// </summary>
        static Librarian()
        {
            _playbackQueue = new PlayDosesCollection();
            _library = new PlayDosesCollection();
            _ignoreList = new PlayDosesCollection();

            string[] fileNames = Directory.GetFiles(FS.DosesLocation, FS.DoseFilesMask, SearchOption.TopDirectoryOnly);

            foreach (string fileName in fileNames)
            {
                DoseItem dose = DoseFileParser.LoadFile(fileName);
                if (dose.IsLoaded)
                {
                    PlayDoseItem item = new PlayDoseItem(dose);
                    _library.Add(item);
                }
            }
        }

        public static bool ProcessShellFile(Window owner, string fileName)
        {
            DoseItem dose = LoadDoseFile(owner, fileName);
            if (!dose.IsLoaded)
            {
                return false;
            }

            PlayDoseItem item = new PlayDoseItem(dose);

            // Names are compared with ==, so a match is exact and case-sensitive. A library match
            // copies nothing and adds nothing to the library; the user only chooses whether to
            // queue it, and true is returned either way.
            foreach (PlayDoseItem lItem in _library)
            {
                if (lItem.DoseName == dose.DoseName)
                {
                    MessageBoxResult result = InfoBox(  owner,
                                                        string.Format("{0} dose is already in your library.\nDo you want to add it to the queue?", dose.DoseName),
                                                        "Add dose",
                                                        MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (result == MessageBoxResult.Yes)
                    {
                        _playbackQueue.Add(new PlayDoseItem(item));
                    }
                    return true;
                }
            }

            // A dose whose name is on the ignore list goes into library and queue from its current
            // path, without the folder check or copy below.
            foreach (PlayDoseItem iItem in _ignoreList)
            {
                if (iItem.DoseName == dose.DoseName)
                {
                    _library.Add(item);
                    _playbackQueue.Add(new PlayDoseItem(item));
                    return true;
                }
            }

            // If file is not in Doses folder, copy it to Doses folder
            if (! Path.GetDirectoryName(dose.FileName).Equals(FS.DosesLocation, StringComparison.CurrentCultureIgnoreCase))
            {
                // Add to library
                InfoBox(owner, "You are opening a dose file that is not in your dose library.\nProgram will add it to your library.", "Library", MessageBoxButton.OK, MessageBoxImage.Information);

                // FS.GenerateNewName is given the target path in the doses folder with the
                // original file name, and the copy goes to the name it returns.
                string dstFilePath = FS.GenerateNewName(Path.Combine(FS.DosesLocation, Path.GetFileName(dose.FileName)));

                // Exceptions from File.Copy are not caught here and reach the caller.
                File.Copy(dose.FileName, dstFilePath);

                // item was copied from dose earlier, so each path is set on its own; the library
                // entry and its queue copy then point at the copied file.
                dose.FileName = dstFilePath;
                item.FileName = dstFilePath;
                _library.Add(item);
                _playbackQueue.Add(new PlayDoseItem(item));
                return true;
            }

            // Already in the Doses folder, e.g. added after startup: add it as it is
            _library.Add(item);
            _playbackQueue.Add(new PlayDoseItem(item));
            return true;
        }

        /// <summary>
        /// Returns the parsed dose whether or not it loaded, so callers check IsLoaded. On failure
        /// it first shows a warning: a format message for Corrupted, and the enum name for any
        /// other result.
        /// </summary>
        private static DoseItem LoadDoseFile(Window owner, string fileName)
        {
            DoseItem dose = DoseFileParser.LoadFile(fileName);
            if (!dose.IsLoaded)
            {
                if (dose.LoadResult == ParsingResult.Corrupted)
                {
                    InfoBox(owner, "There is a problem with the file format.\nPlease get a new dose from www.audiotones.example.", null, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    InfoBox(owner, "Failed to load dose file.\nFunction returned: " + dose.LoadResult.ToString(), null, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            return dose;
        }

        /// <summary>
        /// Clearing raises a Reset so bound views empty before the rescan refills them. The queue
        /// is left untouched; its entries are separate objects and stay as they are.
        /// </summary>
        public static void ReloadLibrary()
        {
            _library.Clear();

            Trace.WriteLine("Refreshing Dose Library.");
            string[] fileNames = Directory.GetFiles(FS.DosesLocation, FS.DoseFilesMask, SearchOption.TopDirectoryOnly);

            foreach (string fileName in fileNames)
            {
                DoseItem dose = DoseFileParser.LoadFile(fileName);
                if (dose.IsLoaded)
                {
                    PlayDoseItem item = new PlayDoseItem(dose);
                    _library.Add(item);
                }
            }
        }

        /// <summary>
        /// The whole string is taken as one file path, and an empty string does nothing. The main
        /// window, if any, is brought forward and used as owner for message boxes; when it is null,
        /// InfoBox shows them without an owner.
        /// </summary>
        public static void ProcessCmdLineArgs(string args)
        {
            if (args.Length > 0)
            {
                Window mainWindow = System.Windows.Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    WinAPI.ActivateWindow(System.Windows.Application.Current.MainWindow);
                }

                ProcessShellFile(mainWindow, args);
            }
        }

        private static MessageBoxResult InfoBox(Window owner, string text, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            if (owner == null)
            {
                return MessageBox.Show(text, title, buttons, image);
            }
            else
            {
                return MessageBox.Show(owner, text, title, buttons, image);
            }
        }
    }
}
