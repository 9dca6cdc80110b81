/*
 * Lets the user pick a dose from the library list and copy it into the shared play queue, by
 * button, by double-click or by dragging. Enqueuing a dose closes the window, and so does a file
 * opened successfully through Browse. The preview mouse handlers share _dragStart and _dragItem. A
 * left press records both, a move past the system drag distance starts a copy drag of the pressed
 * item, and release or lost capture clears the item. DurationToSizeConverter turns a duration in
 * milliseconds into an estimated size label.
 */
using ZalveLix.Controls;
using ZalveLix.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Drawing;
using Point = System.Windows.Point;
using System.IO;


namespace ZalveLix
{
    public class DurationToSizeConverter : IValueConverter
    {
        /// <summary>
        /// For example, 60000 ms gives 60 s, then 60 / 10 * 401.4 = 2408.4, and dividing by 1024
        /// gives "2.35 MB". Any value that is neither a double nor an int, including null, yields
        /// "0 MB".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double durationMilliseconds = 0;

            // 1) Check if double
            if (value is double doubleValue)
            {
                durationMilliseconds = doubleValue;
            }
            // 2) Check if int
            else if (value is int intValue)
            {
                durationMilliseconds = intValue;
            }
            else
            {
                Trace.WriteLine("Invalid value passed to converter. Expected milliseconds as numeric value.");
                return "0 MB";
            }

            // 3) Convert ms -> seconds
            double seconds = durationMilliseconds / 1000.0;
            Trace.WriteLine($"Duration: {seconds} seconds");

            // 4) Calculate approximate MB
            double avgBitrate = 401.4;

            // Calculation
            // ((detectedDurationSeconds / 10) * avgBitrate) / 1024
            double size = (seconds / 10 * avgBitrate) / 1024;  // in MB
            Trace.WriteLine($"Calculated Size: {size:F2} MB");

            return $"{size:F2} MB";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion works one way only; a two-way binding that writes back would throw.
            throw new NotSupportedException();
        }
    }


    public static class DurationToStringConverter
    {
        /// <summary>
        /// Turns milliseconds into hours, minutes and seconds, for example 3723000 into
        /// "01:02:03".
        /// </summary>
        public static string Convert(int durationMilliseconds)
        {
            TimeSpan duration = TimeSpan.FromMilliseconds(durationMilliseconds);
            return string.Format("{0:00}:{1:00}:{2:00}", (int)duration.TotalHours, duration.Minutes, duration.Seconds);
        }
    }


    /// <summary>
    /// Interaction logic for LibraryWindow.xaml
    /// </summary>
    public partial class LibraryWindow : Window
    {
        private Point _dragStart;
        private ListBoxItem _dragItem;

        public LibraryWindow()
        {
            InitializeComponent();
        }

        private void OnBuyDose( object sender, RoutedEventArgs e )
        {
            FS.OpenLocation(FS.ZalveLixStoreURL);
        }
        private void OnEnqueueDose(object sender, RoutedEventArgs e)
        {
            // Both Add buttons use libraryList.SelectedItem, and nothing happens unless a
            // PlayDoseItem is selected.
            if(libraryList.SelectedItem is PlayDoseItem dose)
            {
                EnqueueDose(dose);
            }
    
        }

        private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (libraryList.SelectedItem is PlayDoseItem dose)
            {
                EnqueueDose(dose);
            }

         }

        void EnqueueDose(PlayDoseItem dose)
        {
            // A new PlayDoseItem is built from the selected one, so the library entry itself is
            // not placed in the queue.
            Librarian.Queue.Add(new PlayDoseItem(dose));
            Close();
        }

        private void OnBrowseForFile( object sender, RoutedEventArgs e )
        {
            // The filter separates its description from its pattern with null characters.
            // File.Exists is false for an empty or missing path, so a cancelled dialog does
            // nothing.
            string outputFile = FS.BrowseForFile(this, "Dose files (.drg)\0*.drg\0\0", ".drg", "");
            if (File.Exists(outputFile))
            {
                // The window stays open when Librarian.ProcessShellFile returns false.
                if (Librarian.ProcessShellFile(this, outputFile))
                {
                    Close();
                }
            }
        }

        private void OnPreviewMouseDownLeft(object sender, MouseButtonEventArgs e)
        {
            // The position is in window coordinates, the same frame that OnPreviewMouseMove
            // compares against.
            _dragStart = e.GetPosition(this);
            // Remembers the list item under the press; when none is found, no drag can start.
            _dragItem = Controls.Helpers.FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point position = e.GetPosition(this);
            Vector diff = _dragStart - position;

            // A drag starts only after the pointer moves further than the system minimum on either
            // axis, so a plain click or double-click does not drag.
            if (_dragItem != null && e.LeftButton == MouseButtonState.Pressed &&
                (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                if (_dragItem.Content is PlayDoseItem dose)
                {
                    DataObject data = new DataObject("PlayDoseItemFormat", dose);
                    // DoDragDrop blocks until the drop finishes, and the drop target must ask for
                    // the same "PlayDoseItemFormat" name to read the dose.
                    DragDrop.DoDragDrop(_dragItem, data, DragDropEffects.Copy);
                }
                // reset drag state *after* drag completes
                _dragItem = null;
            }
        }

        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clearing the item here and on lost capture stops a later move with the button held
            // from dragging an item left over from an earlier press.
            _dragItem = null;
        }

        private void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            _dragItem = null;
        }
    }
}
