/*
 * Modal notice window whose OK button just closes it.
 */
using System.Windows;

namespace BelsaNor
{
	public partial class PopUpNew : Window
	{
		public PopUpNew()
		{
			InitializeComponent();
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
