/*
 * Code-behind for the left dyno panel user control; it only loads its XAML and holds no logic of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;
using LiveCharts;

using BelsaNor.MainPage.Logger.Models;
using BelsaNor.MainPage.Logger.ViewModels;

namespace BelsaNor.MainPage.Logger.View
{
    public partial class DynoLeft : UserControl
    {
        public DynoLeft()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {  
        }
    }
}
