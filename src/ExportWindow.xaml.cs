/*
 * Converts every dose in the shared play queue to an MP3 file in the export folder, one dose at a
 * time. The constructor copies Librarian.Queue into the window's own export list, and the Start
 * button calls EncodeDose on the first item. Each completion event from the exporter removes that
 * dose from both lists and starts the next, until the list empties or the user stops. Tick events
 * refresh the status text, and the window refuses to close while Encoding is true. Stopping
 * cancels the running export, deletes its partial file and opens the destination folder, which
 * also closes the window.
 */
using AutoUpdaterDotNET;
using ZalveLix.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;

namespace ZalveLix
{
    public partial class ExportWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// A single exporter is reused for every dose, and its ExportComplete and Tick events drive
        /// the whole queue.
        /// </summary>
        private SbaExporter _exporter = new SbaExporter();
        /// <summary>
        /// The window's working list, taken from the XAML resource; item 0 is the dose encoded
        /// next, and finished items are removed from it.
        /// </summary>
        private ExportDosesCollection _exportQueue;
        private ExportDoseItem _activeDose;
        private string _exportLocation = string.Empty;
        /// <summary>
        /// Output path of the dose being exported, kept so that a cancel can delete the partial
        /// file.
        /// </summary>
        private string _activeFileName = string.Empty;
        /// <summary>
        /// True until Start is pressed and again after Stop; while it is true, OnExportComplete
        /// does not chain to the next dose.
        /// </summary>
        private bool _manualStop = true;
        private bool _encoding;
        private bool _exportComplete;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The properties below pass their own names as strings, so renaming a property also means
        /// changing its string, or bindings stop updating.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        ///////////////////////////////////////////////////////////////////
        //                                                               //
        //  Public Properties                                            //
        //                                                               //
        ///////////////////////////////////////////////////////////////////
        public ExportDoseItem ActiveDose
        {
            get { return _activeDose; }
            protected set { _activeDose = value; NotifyPropertyChanged("ActiveDose"); }
        }
        public string ExportLocation { get { return _exportLocation; } protected set { _exportLocation = value; NotifyPropertyChanged("ExportLocation"); } }
        public bool Encoding { get { return _encoding; } protected set { _encoding = value; NotifyPropertyChanged("Encoding"); } }
        public bool ExportComplete { get { return _exportComplete; } protected set { _exportComplete = value; NotifyPropertyChanged("ExportComplete"); } }

        public ExportWindow()
        {
            InitializeComponent();

            // Read from the resource declared in the XAML, so this must come after
            // InitializeComponent.
            _exportQueue = Resources["queueDataSource"] as ExportDosesCollection;


            _exporter.ExportComplete += OnExportComplete;
            _exporter.Tick += OnTick;
            ExportLocation = ZalveLix.Utility.FS.ExportLocation;

            // Takes a snapshot of the play queue, so doses added to Librarian.Queue later are not
            // exported by this window.
            foreach (PlayDoseItem dose in Librarian.Queue)
            {
                _exportQueue.Add(new ExportDoseItem(dose));
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            // The percentage is truncated to an int, so 42.9 shows as 42%.
            exportStatus.Text = "Converting " + _activeDose.DoseName + " (" + (int)_activeDose.ExportPercentage + "%)";
        }

        private void OnExportComplete(object sender, EventArgs e)
        {

            // A completion event with no active dose does nothing.
            if (_activeDose != null)
            {
                Trace.WriteLine("Completed conversion for: " + _activeDose.DoseName);

                //Remove the dose from the export and Queue lists
                _exportQueue.Remove(_activeDose);

                // Locate the PlayDoseItem by DoseName  
                PlayDoseItem matchingDose = Librarian.Queue.FirstOrDefault(dose => dose.DoseName == _activeDose.DoseName);

                // If found, remove it from the collection  
                if (matchingDose != null)
                {
                    // Matching is by name, so when the play queue holds two doses with the same
                    // name, only the first is removed for each completion.
                    Librarian.Queue.Remove(matchingDose);
                    Trace.WriteLine(_activeDose.DoseName + " successfully removed from the queue.");
                }
                else
                {
                    Trace.WriteLine("Could not find " + _activeDose.DoseName + " in Librarian.Queue.");
                }

                ActiveDose = null;

                //Process the next dose in the queue, or finish if the queue is empty
                if (_exportQueue.Count > 0 && _manualStop == false)
                {
                    Trace.WriteLine("Starting conversion for the next dose in the queue...");
                    ExportDoseItem nextItem = _exportQueue[0];
                    // If EncodeDose fails it returns false, which turns Encoding off and leaves
                    // the remaining doses in the list without further chaining.
                    SetEncodingState(EncodeDose(nextItem));
                }
                else
                {
                    // Reached when the list is empty or Stop was pressed.
                    SetEncodingState(false);
                    ExportComplete = true;
                    itemProgress.Value = 0;
                    exportStatus.Text = "CONVERSION COMPLETE";
                    Trace.WriteLine("All doses have been processed. Conversion complete.");
                }
            }
        }


        ///////////////////////////////////////////////////////////////////
        //                                                               //
        //  App Events                                                   //
        //                                                               //
        ///////////////////////////////////////////////////////////////////
        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (Encoding)
            {
                // Blocks closing while a conversion runs; Stop resets Encoding before it closes
                // the window, so its close goes through.
                e.Cancel = true;
            }
        }

        private void OnExportQueue(object sender, RoutedEventArgs e)
        {
            // One button toggles between Stop while encoding and Start otherwise, matching the
            // label that SetEncodingState sets.
            if (Encoding == true)
            {
                 CancelEncoding();
            }
            else
            {
                StartEncoding();
            }
        }

        void OnOpenDestination(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the folder path in its default viewer
                // instead of trying to run it as a program.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = _exportLocation,
                    UseShellExecute = true // Open in Windows Explorer
                };

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to open destination folder: {_exportLocation}\nReason: {ex.Message}");
            }

            // Runs even when opening failed, so this button always asks the window to close, and
            // Window_Closing can still refuse.
            Close();
        }

        void StartEncoding()
        {
            // With nothing to export the button does nothing, and Encoding stays false.
            if (_exportQueue.Count == 0)
            {
                return;
            }

            _manualStop = false;

            //Begin by processing the dose at position 0 in the queue
            SetEncodingState(EncodeDose(_exportQueue[0]));

        }

        void CancelEncoding()
        {
            // Set first, so that any completion event raised by the cancel does not start the next
            // dose.
            _manualStop = true;
            if (_exporter.IsExporting)
            {
                _exporter.Cancel();
                // The partial output is deleted only when the exporter reports that it was still
                // exporting.
                File.Delete(_activeFileName);
            }
            // Encoding must be false before OnOpenDestination calls Close, or Window_Closing would
            // cancel the close.
            SetEncodingState(false);

            OnOpenDestination(this, new RoutedEventArgs());
        }

        void SetEncodingState( bool state )
        {
            Encoding = state;
            exportButton.Content = state ? "Stop" : "Start";
        }

        bool EncodeDose(ExportDoseItem dose)
        {
            ActiveDose = dose;

            //Create an export file name and location
            string safeName = dose.DoseName + ".mp3";
            // Strips characters that are not allowed in file names, so a dose named "A/B:C"
            // becomes "ABC.mp3".
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalidChar.ToString(), string.Empty);
            }

            _activeFileName = FS.GenerateNewName(Path.Combine(_exportLocation, safeName));

            //Asynchronously encode the track.
            bool state = _exporter.Export(dose, _activeFileName);

            // On failure the user is told and false is returned, which the caller uses to turn
            // Encoding off.
            if ( !state )
            {
                MessageBox.Show($"Failed to export dose file {dose.DoseName} to location:\n{_activeFileName}");
            }

            return state;
        }
    }
}
