/*
 * Window whose only behavior is loading its XAML-defined content in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace LanAdapterConfig
{
	public partial class frmOpenFile : System.Windows.Window
	{
		public frmOpenFile()
		{
			this.InitializeComponent();
		}
	}
}
