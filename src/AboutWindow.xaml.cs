/*
 * Shows the About window and, once it has loaded, puts a bitmap from the application's packed
 * resources into the element named AboutImage.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace ZalveLix
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            Loaded += AboutWindow_Loaded;
        }

        private void AboutWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SetImage("pack://application:,,,/Resources/Images/AboutFree.jpg");
        }

        private void SetImage(string imageUri)
        {
            var img = new BitmapImage(new Uri(imageUri, UriKind.Absolute));
            // FindName gives null when no element has that name, and the as cast gives null for an
            // element that is not an Image; either way the image source stays unset.
            var image = FindName("AboutImage") as Image;
            if (image != null)
            {
                image.Source = img;
            }

        }
    }
}
