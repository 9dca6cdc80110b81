/*
 * Asks whether to stop or pause playback, applies the choice straight to the MainWindow passed in,
 * and records it in Result. Stop halts both players and clears the active dose and queue progress,
 * while Pause only pauses them so the session can resume.
 */
using System.Windows;

namespace ZalveLix;

public partial class StopWindow : Window
{
    private MainWindow mainWindow;
    
    public StopResult Result { get; private set; }

    public StopWindow(MainWindow mainWindow)
    {
        InitializeComponent();
        // Closing the window any other way leaves Cancelled and makes no change to playback.
        Result = StopResult.Cancelled;
        this.mainWindow = mainWindow;
    }

    private void OnModeSelected(object sender, RoutedEventArgs e)
    {
        // Any sender other than stopButton, that is the Pause button, counts as a pause.
        Result = sender == stopButton ? StopResult.Stopped : StopResult.Paused;
        Close();
        
        if (Result == StopResult.Stopped)
        {
            if(mainWindow != null) mainWindow._manualStop = true;
            mainWindow?._player.Stop();
            mainWindow?._backgroundMusicPlayer.Stop();
            mainWindow?.SetActiveDose(null);
            mainWindow?.ResetQueueProgress(resetElapsed: true);
            mainWindow?.UpdateButtonStates();
            mainWindow?.UpdateQueueStatus();
            mainWindow?.UpdateVisualizationState();
            mainWindow?.UpdateMoodscapeState();
        }
        else if (Result == StopResult.Paused)
        {
            mainWindow?._player.Pause();
            mainWindow?._backgroundMusicPlayer.Pause();
            mainWindow?.UpdateButtonStates();
            mainWindow?.UpdateQueueStatus();
            mainWindow?.UpdateVisualizationState();
            mainWindow?.UpdateMoodscapeState();
        }
        
    }
    
}
