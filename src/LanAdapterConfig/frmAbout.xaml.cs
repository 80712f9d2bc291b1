using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Selsatia.Localize;

namespace LanAdapterConfig
{
	/// <summary>
	/// This controller is responsible for the about dialog.
	/// It displays the version number and other copyright informations.
	/// </summary>
	public partial class frmAbout : System.Windows.Window
	{
		public frmAbout()
		{
			this.InitializeComponent();
			Translate();
		}

		void Translate()
		{
			Title = CTranslate.translate("#ab.Title");
			btnOK.Content = CTranslate.translate("#ab.btnOK");
			lblProduct.Content = CTranslate.translate("#ab.ProductName");
			// The version text is fixed here and is not translated.
			lblVersion.Content = "1.0.20110203";
		}
		
		void btnOK_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult closes the window, which only works when it is shown with
			// ShowDialog.
			DialogResult = true;
		}
	}
}
