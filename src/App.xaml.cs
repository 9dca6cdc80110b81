using System.Windows;
using System.Windows.Threading;

namespace ZalveLix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// An exception nothing caught on the UI thread is shown in ExceptionWindow, and then the
        /// program ends.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;

            ExceptionWindow exceptionWindow = new ExceptionWindow();
            exceptionWindow.exceptionText.Text = e.Exception.Message;
            exceptionWindow.exceptionStack.Text = e.Exception.ToString();
            exceptionWindow.ShowDialog();

            Shutdown(1);
        }
    }
}
