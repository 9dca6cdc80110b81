/*
 * Shows the running version and runs an AutoUpdater.NET check against a fixed XML feed. The result
 * arrives through UpdateStatus or NoUpdateAvailable, which fill in the available version and
 * status. When an update exists, the same button is rewired from checking to downloading, using
 * the event args kept from that report.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Reflection;
using System.Windows.Documents;
using AutoUpdaterDotNET;

namespace ZalveLix;

public partial class UpdateCheckWindow : Window
{
    /// <summary>
    /// Points at the most recently constructed window, so code elsewhere can reach it and report
    /// check results.
    /// </summary>
    public static UpdateCheckWindow Instance { get; private set; }
    
    /// <summary>
    /// Stored by UpdateStatus because UpdateNowButton_Click needs the same args to start the
    /// download; null until a report arrives.
    /// </summary>
    private UpdateInfoEventArgs _updateInfoArgs;

    public UpdateCheckWindow()
    {
        InitializeComponent();
        Instance = this;
        
        string currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        CurrentVersionTextBlock.Text = "Current Version: " + currentVersion;
    }
    
    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        StatusTextBlock.Text = "Status: Checking for updates...";
        string updateUrl = "https://vendor.example/update/winfree/winfreeupdate.xml";
        try
        {
            // Set the isManualCheck flag to true
            ((MainWindow)Application.Current.MainWindow).isManualCheck = true;

            // Invoke AutoUpdater
            await System.Threading.Tasks.Task.Run(() => AutoUpdater.Start(updateUrl));

            // This text appears once Start returns, and a later UpdateStatus or NoUpdateAvailable
            // call replaces it with the actual outcome; only exceptions thrown by Start itself
            // reach the catch below.
            StatusTextBlock.Text = "Status: Update check completed.";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = "Status: Can't connect to server."; 
            CheckConnectionLink.Visibility = Visibility.Visible;
            Trace.WriteLine($"Error checking for updates: {ex.Message}");
        }
    }
    
    public void UpdateStatus(UpdateInfoEventArgs args)
    {
        _updateInfoArgs = args;

        string availableVersion = args.CurrentVersion;
        AvailableVersionTextBlock.Text = "Available Version: " + availableVersion;

        if (args.IsUpdateAvailable)
        {
            StatusTextBlock.Text = "Status: Update is available.";
            CheckConnectionLink.Visibility = Visibility.Hidden;

            // Swapping the handlers, not just the label, keeps a single click from starting both a
            // new check and a download.
            CheckUpdateButton.Content = "Update Now";
            CheckUpdateButton.Style = (Style)FindResource("GreenButtonStyle");
            CheckUpdateButton.Click -= CheckUpdateButton_Click; // Remove the old event handler
            CheckUpdateButton.Click += UpdateNowButton_Click; // Set the new event handler
        }
        else
        {
            NoUpdateAvailable(args, true);
        }
    }
    
    private void UpdateNowButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Close();    //close update window so it doesn't block shutdown
            AutoUpdater.DownloadUpdate(_updateInfoArgs);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error during update: {ex.Message}");
            MessageBox.Show("There was an error while updating the application: " + ex.Message, "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    
    public void NoUpdateAvailable(UpdateInfoEventArgs args, bool canConnect)
    {
        // An empty CurrentVersion from the feed is treated like no connection: the connection link
        // is shown and the available version text is left as it was.
        if (!canConnect || string.IsNullOrEmpty(args.CurrentVersion))
        {
            StatusTextBlock.Text = "Status: Can't Connect to Server.";
            CheckConnectionLink.Visibility = Visibility.Visible;
        }
        else
        {
            string availableVersion = args.CurrentVersion; // available version
            AvailableVersionTextBlock.Text = "Available Version: " + availableVersion;

            StatusTextBlock.Text = "Status: No Update Available.";
            CheckConnectionLink.Visibility = Visibility.Hidden;
        }
    }
    
    private void AutoUpdater_ApplicationExitEvent()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            Trace.WriteLine("Application is exiting for update.");
            MessageBox.Show("The application is going to exit for updating.");
        });
    }
    
    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // On .NET 6 UseShellExecute must be true for a URL to open in the default browser; Handled
        // stops the Hyperlink from navigating by itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
