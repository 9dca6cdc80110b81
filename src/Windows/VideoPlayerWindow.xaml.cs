/*
 * Plays one visualization video in a loop while a dose plays. MainWindow opens it, may swap the
 * video by setting videoPlayer.Source and calling Play, and closes it when the dose stops or
 * pauses. The player's LoadedBehavior is Manual so those calls control it.
 */
using System;
using System.Windows;

namespace ZalveLix.Windows;

public partial class VideoPlayerWindow : Window
{
    public VideoPlayerWindow(Uri asset, string title)
    {
        InitializeComponent();
        Title = title;
        videoPlayer.Source = asset;
        Loaded += VideoPlayerWindow_Loaded;
    }

    private void VideoPlayerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        videoPlayer.Play();
    }

    /// <summary>
    /// Starts the video again from the beginning, so it repeats for as long as the window is open.
    /// </summary>
    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        videoPlayer.Position = TimeSpan.Zero;
        videoPlayer.Play();
    }
}
