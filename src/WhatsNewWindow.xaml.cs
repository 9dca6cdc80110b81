/*
 * Downloads an XML list of news items at startup, picks one at random and shows its image with a
 * progress bar, falling back to a built-in image when a request fails. A countdown from 10 keeps
 * the window open: Closing is cancelled while _useCounter is true, and only DisableCountdown
 * clears that flag, reached when the timer ends, More Info is used or loading fails with an error
 * other than a request failure. A second timer writes a connection warning into the loading
 * overlay after 10 seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

namespace ZalveLix;

public partial class WhatsNewWindow : Window, INotifyPropertyChanged
{
    #region Public Variables

    public string ImageLink { get; set; }

    /// <summary>
    /// Bound to the overlay's progress bar with a range of 0 to 100; setting it raises
    /// PropertyChanged so the bar repaints.
    /// </summary>
    public double LoadingProgress
    {
        get => _loadingProgress;
        set
        {
            _loadingProgress = value;
            OnPropertyChanged(nameof(LoadingProgress));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    #endregion

    #region Private Variables
    private readonly HttpClient _httpClient = new();
    /// <summary>
    /// Each entry pairs an image URL with the page More Info opens; the list stays empty until
    /// LoadNewsItems succeeds.
    /// </summary>
    private List<(string ImageSource, string ImageLink)> _newsItems = new();
    
    private DispatcherTimer _countTimer = new();
    private DispatcherTimer _statusTimer = new();
    private int _countdown = 10;
    private bool _useCounter = true;
    private double _loadingProgress = 0;
    #endregion

    public WhatsNewWindow()
    {
        InitializeComponent();
        Title = "What's New at Binaural Blog";
        DataContext = this;

        _useCounter = true;
        _countTimer.Tick += OnCountTick;
        _countTimer.Interval = TimeSpan.FromMilliseconds(1000);
        closeButton.Content = _countdown.ToString();
        
        _statusTimer.Interval = TimeSpan.FromSeconds(10);
        _statusTimer.Tick += OnStatusTimerTick;
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (_useCounter)
        {
            _countTimer.Start(); // Start the timer in a non-blocking way
        }
        else
        {
            DisableCountdown();
        }

        _statusTimer.Start(); // Start the status check timer
        
        // The box shows the inverse of the stored flag, so ticked means not shown at startup.
        dontShowCheckBox.IsChecked = !MainWindow.Instance.showWhatsNew;    // Enable or Disable startup window from settings
        
        try
        {
            // An HttpRequestException from either the XML or the image download leads to the
            // embedded fallback; any other error, such as malformed XML, reaches the second catch.
            await LoadNewsItems();
            await DisplayRandomItem();
            
            loadingOverlay.Visibility = Visibility.Hidden;
            moreInfoButton.IsEnabled = true;
        }
        catch (HttpRequestException)
        {
            DisplayEmbeddedItem();
            
            loadingOverlay.Visibility = Visibility.Hidden;
            moreInfoButton.IsEnabled = true;
            Trace.WriteLine("Failed to Verify Internet. Check Connection or Disable VPN.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error: {ex.Message}");
            DisableCountdown();
            Close();
        }
    }

    private void OnStatusTimerTick(object sender, EventArgs e)
    {
        // The text sits in the loading overlay, so it can only be seen while the overlay is still
        // shown.
        statusTextBlock.Text = "CHECK CONNECTION!";
        _statusTimer.Stop();
    }

    private void OnCountTick(object sender, EventArgs e)
    {
        // Pre-decrement: the first tick shows 9, the ninth shows 1, and the tenth reaches 0 and
        // enables Close, about ten seconds after loading.
        if (--_countdown > 0)
        {
            closeButton.Content = _countdown.ToString();
        }
        else
        {
            DisableCountdown();
        }
    }

    private void OnMoreInfo(object sender, RoutedEventArgs e)
    {
        // Cleared first because OnWindowClosing cancels any close while the countdown is active,
        // so the Close below would otherwise do nothing.
        DisableCountdown();

        // Only an absolute http or https link is opened; a null, relative or other-scheme link
        // just closes the window.
        if (!string.IsNullOrEmpty(ImageLink)
            && Uri.TryCreate(ImageLink, UriKind.Absolute, out Uri linkUri)
            && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
        {
            Process.Start(new ProcessStartInfo(linkUri.AbsoluteUri) { UseShellExecute = true });
        }
        
        Close();
    }

    private async Task LoadNewsItems()
    {
        HttpResponseMessage xmlResponse = await _httpClient.GetAsync("https://www.vendor.example/software/pc_ads/whatsnew.xml");
        xmlResponse.EnsureSuccessStatusCode();

        string xmlContent = await xmlResponse.Content.ReadAsStringAsync();
        
        _newsItems = ParseXml(xmlContent);
    }

    private List<(string ImageSource, string ImageLink)> ParseXml(string xmlContent)
    {
        var items = new List<(string ImageSource, string ImageLink)>();
        // The root must be named News; any other root yields an empty list, after which
        // DisplayRandomItem shows nothing and More Info only closes.
        XElement xmlNews = XDocument.Parse(xmlContent).Element("News");
        
        if (xmlNews != null)
        {
            foreach (var newsItem in xmlNews.Elements("NewsItem"))
            {
                string imageSource = newsItem.Attribute("imageSource")?.Value;
                string imageLink = newsItem.Attribute("imageLink")?.Value;

                if (!string.IsNullOrEmpty(imageSource) && !string.IsNullOrEmpty(imageLink))
                {
                    items.Add((imageSource, imageLink));
                }
            }
        }
        Trace.WriteLine("Parsed XML for Blog Post.");
        return items;
    }

    private async Task DisplayRandomItem()
    {
        if (_newsItems.Count > 0)
        {
            Random random = new Random();
            var randomItem = _newsItems[random.Next(_newsItems.Count)];
            await LoadImageWithProgress(randomItem.ImageSource);
            ImageLink = randomItem.ImageLink; // Save the ImageLink
            Trace.WriteLine("Displayed Blog Post.");
        }
    }
    
    private async Task LoadImageWithProgress(string imageUrl)
    {
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // in chunks and progress reported during the download.
            using var response = await _httpClient.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            long? contentLength = response.Content.Headers.ContentLength ?? 1; // Prevent division by zero
            using var imageBytes = new MemoryStream();

            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                int totalBytesRead = 0;
                int bytesRead;
                var buffer = new byte[8192];

                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    imageBytes.Write(buffer, 0, bytesRead);
                    // With a Content-Length of 65536, two 8192-byte reads give 16384 bytes and a
                    // progress of 25.
                    totalBytesRead += bytesRead;

                    // Update progress
                    LoadingProgress = (double)totalBytesRead / contentLength.Value * 100;

                    // Allow UI to update
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                }
            }

            // Convert bytes to BitmapImage
            using (var ms = new MemoryStream(imageBytes.ToArray()))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the MemoryStream can be
                // disposed when its using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();

                newsImage.Source = image;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Error loading image: {ex.Message}");
            // Rethrown so OnWindowLoaded decides between the fallback and closing.
            throw;
        }
    }

    private void DisplayEmbeddedItem()
    {
        string projectName = "ZalveLix Free";
        // Loads the image built into the assembly named above and sets a store page as the More
        // Info target.
        var embeddedItemUri = new Uri($"pack://application:,,,/{projectName};component/Installer/Upsells/WhatsNew.jpg");
        
        newsImage.Source = new BitmapImage(embeddedItemUri);
        ImageLink = "https://store.example";
        Trace.WriteLine("No Connection. Displayed Default Embedded Blog.");
    }

    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        // Keeps the window open until the countdown has ended or DisableCountdown has run.
        e.Cancel = _useCounter;
    }

    private void OnDontShowClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
        {
            // The box cannot stay ticked: the flag ends up true, the box is cleared, and the
            // ad-removal promotion is shown in its place.
            MainWindow.Instance.showWhatsNew = !checkBox.IsChecked ?? true;
            MainWindow.Instance.showWhatsNew = true;
            checkBox.IsChecked = false;

            MainWindow.ShowUpsell(this, UpsellType.DisableAd);
        }
    }

    public void DisableCountdown()
    {
        _useCounter = false;
        _countdown = 0;
        _countTimer.Stop();
        closeButton.Content = "Close";
        closeButton.IsEnabled = true;
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void CheckBox_Checked(object sender, RoutedEventArgs e)
    {
    }
}
