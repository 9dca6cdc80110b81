using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ZalveLix.Utility
{
    /// <summary>
    /// Product names, addresses and the folders the program keeps its doses and exports in, with
    /// the file helpers the windows share.
    /// </summary>
    public static class FS
    {
        public const string ProductName = "ZalveLix Free";
        public const string ZalveLixStoreURL = "https://store.example";
        public const string DoseExtension = ".drg";
        public const string DoseFilesMask = "*.drg";

        /// <summary>
        /// Documents\Dose Files, the library folder that MainWindow fills with the free doses. It
        /// is created when missing, since Librarian lists it before anything else has made it.
        /// </summary>
        public static string DosesLocation
        {
            get
            {
                return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Dose Files")).FullName;
            }
        }

        /// <summary>
        /// Where exported MP3 files go, created when missing.
        /// </summary>
        public static string ExportLocation
        {
            get { return Directory.CreateDirectory(Path.Combine(DosesLocation, "MP3 Exports")).FullName; }
        }

        /// <summary>
        /// Returns the path itself when no file has it, else the first free "name (2).ext",
        /// "name (3).ext" and so on in the same folder.
        /// </summary>
        public static string GenerateNewName(string path)
        {
            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);

            string newPath = path;
            for (int i = 2; File.Exists(newPath); i++)
            {
                newPath = Path.Combine(folder, $"{name} ({i}){extension}");
            }

            return newPath;
        }

        /// <summary>
        /// Opens a web address or a folder with the shell; a failure is only traced.
        /// </summary>
        public static void OpenLocation(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed to open " + target + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Shows an open-file dialog and returns the chosen path, or "" when cancelled. The filter
        /// comes in Win32 form, description and pattern separated by null characters.
        /// </summary>
        public static string BrowseForFile(Window owner, string filter, string defaultExt, string initialPath)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = string.Join("|", filter.Split('\0', StringSplitOptions.RemoveEmptyEntries)),
                DefaultExt = defaultExt,
                InitialDirectory = initialPath
            };

            return dialog.ShowDialog(owner) == true ? dialog.FileName : "";
        }
    }
}
