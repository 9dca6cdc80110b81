/*
 * Shows the changelog web page. MainWindow keeps one open at a time and focuses it on a repeat
 * click.
 */
using System.Windows;

namespace ZalveLix.Windows;

public partial class Changelog : Window
{
    public Changelog()
    {
        InitializeComponent();
        // Not awaited: the page loads in the background while the window shows.
        _ = WebViewSetup.NavigateAsync(webView, "https://www.vendor.example/software/changelog.html");
    }
}
