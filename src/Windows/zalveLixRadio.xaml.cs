/*
 * Shows the radio web page. MainWindow keeps one open at a time and closes it when a dose starts.
 */
using System.Windows;

namespace ZalveLix.Windows;

public partial class zalveLixRadio : Window
{
    public zalveLixRadio()
    {
        InitializeComponent();
        // Not awaited: the page loads in the background while the window shows.
        _ = WebViewSetup.NavigateAsync(webView, "https://radio.example/");
    }
}
