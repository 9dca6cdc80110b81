/*
 * Plays a moodscape while a dose plays: a muted video and the ambient sound from the .mp3 beside
 * it, each repeating on its own. MainWindow opens it, may swap both sources and call Play, sets
 * AudioVolume from the background volume slider and closes it when the dose stops or pauses.
 */
using System;
using System.Windows;

namespace ZalveLix.Windows;

public partial class MoodscapesWindow : Window
{
    public MoodscapesWindow(Uri video, Uri audio, string title)
    {
        InitializeComponent();
        Title = title;
        moodscapesPlayer.Source = video;
        audioPlayer.Source = audio;
        Loaded += MoodscapesWindow_Loaded;
    }

    /// <summary>
    /// Volume of the ambient sound, from 0.0 (silent) to 1.0 (full).
    /// </summary>
    public double AudioVolume
    {
        get { return audioPlayer.Volume; }
        set { audioPlayer.Volume = value; }
    }

    private void MoodscapesWindow_Loaded(object sender, RoutedEventArgs e)
    {
        moodscapesPlayer.Play();
        audioPlayer.Play();
    }

    private void OnVideoEnded(object sender, RoutedEventArgs e)
    {
        moodscapesPlayer.Position = TimeSpan.Zero;
        moodscapesPlayer.Play();
    }

    private void OnAudioEnded(object sender, RoutedEventArgs e)
    {
        audioPlayer.Position = TimeSpan.Zero;
        audioPlayer.Play();
    }
}
