/*
 * Shows the blog web page. MainWindow keeps one open at a time.
 */
using System.Windows;

namespace ZalveLix.Windows;

public partial class zalveLixBlog : Window
{
    public zalveLixBlog()
    {
        InitializeComponent();
        // Not awaited: the page loads in the background while the window shows.
        _ = WebViewSetup.NavigateAsync(webView, "https://blog.example/");
    }
}
