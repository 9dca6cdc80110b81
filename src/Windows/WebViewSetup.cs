/*
 * Opens a page in a WebView2 whose environment keeps its data in the temp folder that
 * MainWindow_Closing deletes after ending this program's WebView2 processes. Shared by the radio,
 * blog and changelog windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZalveLix.Windows;

public static class WebViewSetup
{
    /// <summary>
    /// Browser process ids of the WebView2 controls this program opened; MainWindow_Closing ends
    /// only these.
    /// </summary>
    public static readonly HashSet<int> BrowserProcessIds = new HashSet<int>();

    /// <summary>
    /// Creates the environment, initializes the control with it and navigates to url. A failure,
    /// for example a missing WebView2 Runtime or a window closed before initialization finished,
    /// is only traced and leaves the page empty.
    /// </summary>
    public static async Task NavigateAsync(WebView2 webView, string url)
    {
        try
        {
            string userDataFolder = Path.Combine(Path.GetTempPath(), "zalveLix", "WebUserData");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await webView.EnsureCoreWebView2Async(environment);
            BrowserProcessIds.Add((int)webView.CoreWebView2.BrowserProcessId);
            webView.CoreWebView2.Navigate(url);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Error opening web page " + url + ": " + ex.Message);
        }
    }
}
