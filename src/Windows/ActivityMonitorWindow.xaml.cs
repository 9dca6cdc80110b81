/*
 * Lists trace messages from a static collection shared by every instance and scrolls to each new
 * one. It also keeps a show-on-startup choice: the constructor reads it from Settings.cfg, and
 * closing writes it back together with the window position through MainWindow.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Windows;

namespace ZalveLix.Windows;

public partial class ActivityMonitorWindow : Window
{
    /// <summary>
    /// Static, so messages added while no window is open still appear when one opens.
    /// </summary>
    public static ObservableCollection<string> TraceMessages = new ObservableCollection<string>();

    public ActivityMonitorWindow()
    {
        InitializeComponent();
        lstTraceMessages.ItemsSource = TraceMessages;

        string filePath = Path.Combine(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), 
            "Temp\\zalveLix"), "Settings.cfg");
        if (File.Exists(filePath))
        {
            // Only the first line that starts with the key counts; the value after '=' must be
            // True or False in any letter case, or bool.Parse throws and the constructor fails.
            string[] lines = File.ReadAllLines(filePath);
            foreach (var line in lines)
            {
                if (line.StartsWith("ShowActivityMonitorOnStartup="))
                {
                    var value = bool.Parse(line.Split('=')[1]);
                    // Ticking the box here raises Checked, which saves the settings right away.
                    chkShowOnStartup.IsChecked = value;
                    MainWindow.Instance.lastShowActivityMonitorValue = value;
                    break;
                }
            }
        }

        TraceMessages.CollectionChanged += TraceMessages_CollectionChanged;
    }

    private void chkShowOnStartup_Checked(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance.SaveSettingsToFile();
    }

    private void chkShowOnStartup_Unchecked(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance.SaveSettingsToFile();
    }

    private void TraceMessages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            // The item just added is the last one, so this keeps the newest message in view.
            lstTraceMessages.ScrollIntoView(lstTraceMessages.Items[lstTraceMessages.Items.Count - 1]);
        }
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        TraceMessages.Clear();
    }
    
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        TraceMessages.CollectionChanged -= TraceMessages_CollectionChanged;
        MainWindow.Instance.ActivityMonitorTop = this.Top;
        MainWindow.Instance.ActivityMonitorLeft = this.Left;
        // An undetermined box is saved as false.
        MainWindow.Instance.lastShowActivityMonitorValue = chkShowOnStartup.IsChecked.GetValueOrDefault();
        MainWindow.Instance.SaveSettingsToFile();
        MainWindow.ActivityMonitorInstance = null;
    }
}
