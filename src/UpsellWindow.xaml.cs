/*
 * Shows one promotional picture chosen by UpsellType and opens the store page when it is clicked.
 * The click is handled like a button: the press captures the mouse, and the release opens the link
 * only if the pointer is still over the image, so dragging off cancels it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZalveLix.Utility;

namespace ZalveLix;

public partial class UpsellWindow : Window
{
    /// <summary>
    /// True between a press on the image and its release or the loss of capture.
    /// </summary>
    private bool _clicked;

    public UpsellWindow()
    {
        InitializeComponent();
        upsellImage.LostMouseCapture += OnLostMouseCapture;
        Loaded += UpsellWindow_Loaded;
        Closed += UpsellWindow_Closed;
    }

    private void UpsellWindow_Loaded(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// The owner must call this before showing the window; otherwise the image stays empty.
    /// </summary>
    public void LoadUpsellImage(UpsellType upsellType)
    {
        string imageName = GetImageName(upsellType);

        // Resolves a resource file built into the application, for example Skins.jpg for
        // UpsellType.Skins.
        var imageUri = new Uri($"pack://application:,,,/Installer/Upsells/{imageName}", UriKind.Absolute);
        
        var bitmapImage = new BitmapImage();
        bitmapImage.BeginInit();
        bitmapImage.UriSource = imageUri;
        bitmapImage.EndInit();
        
        upsellImage.Source = bitmapImage;
    }

    private string GetImageName(UpsellType upsellType)
    {
        switch (upsellType)
        {
            case UpsellType.Skins: 
                return "Skins.jpg";
            case UpsellType.DisableAd: 
                return "AdDisable.jpg";
            case UpsellType.ExportMP3: 
                return "MP3Export.jpg";
            case UpsellType.BgMusic: 
                return "MusicMix.jpg";
            case UpsellType.Visuals:
                return "Visualizations.jpg";
            case UpsellType.Moodscapes:
                return "Moodscapes.jpg";
            default: 
                // Any unlisted value falls back to the general promotion image.
                return "WhatsNew.jpg";
        }
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        _clicked = false;
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _clicked = true;
        upsellImage.CaptureMouse();
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var hit = e.GetPosition(upsellImage);
        
        // InputHitTest returns null for a point outside the image, for example a release at (-5,
        // 10) after dragging off to the left, so nothing opens.
        if (_clicked && upsellImage.InputHitTest(hit) == upsellImage)
        {
            FS.OpenLocation("https://store.example/index.php?main_page=product_info&cPath=35&products_id=277");
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }

        upsellImage.ReleaseMouseCapture();
        _clicked = false;
    }
    
    private void UpsellWindow_Closed(object sender, EventArgs e)
    {
        upsellImage.Source = null;
    }
}
