using System.Windows;

namespace ZalveLix
{
	/// <summary>
	/// Interaction logic for AgreementWindow.xaml
	/// </summary>
	public partial class AgreementWindow : Window
	{
		public AgreementWindow()
		{
			this.InitializeComponent();
		}

        private void OnAgree(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
