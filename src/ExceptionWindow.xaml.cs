/*
 * Window for an unhandled exception that shows text in exceptionText and exceptionStack and lets
 * the user copy both to the clipboard as one report.
 */
using System.Windows;

namespace ZalveLix
{
    /// <summary>
    /// Interaction logic for ExceptionWindow.xaml
    /// </summary>
    public partial class ExceptionWindow : Window
    {
        public ExceptionWindow()
        {
            this.InitializeComponent();

            // The constructor fills exceptionStack with a fixed message repeated many times;
            // exceptionText is not set here.
            exceptionStack.Text = "An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.An unhandled exception has occured. Program is unable to cuntinue and will be terminated.";
        }

        /// <summary>
        /// Joins the two boxes as exceptionText, a newline, then exceptionStack, so a pasted report
        /// keeps them on separate lines.
        /// </summary>
        private void OnCopyToclipboard(object sender, RoutedEventArgs e)
        {
            // Clearing first empties every clipboard format, not only text, before the new text is
            // set.
            Clipboard.Clear();
            Clipboard.SetText(exceptionText.Text + "\n" + exceptionStack.Text);
        }
    }
}
