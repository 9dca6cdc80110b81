/*
 * Dialog that shows the listening terms in agreementText and reports the user's acceptance through
 * its dialog result.
 */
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

			agreementText.Text = "Before you listen, please agree to the following:\n\n" +
			                     "- Listen with stereo headphones; the doses rely on a different tone in each ear.\n" +
			                     "- Do not listen while driving or operating machinery.\n" +
			                     "- Do not listen if you have epilepsy or a heart condition.\n" +
			                     "- Stop listening at once if you feel unwell.";
		}

        private void OnAgree(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true; closing it any other way makes ShowDialog return false.
            DialogResult = true;
        }
    }
}
