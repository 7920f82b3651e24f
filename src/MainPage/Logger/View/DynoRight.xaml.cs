/*
 * Code-behind for the right dyno panel user control, with nullable annotations on; it only loads
 * its XAML.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using LiveCharts;

using BelsaNor.MainPage.Logger.Commands;
using BelsaNor.MainPage.Logger.Models;
using BelsaNor.MainPage.Logger.ViewModels;

namespace BelsaNor.MainPage.Logger.View
{
    public partial class DynoRight : UserControl
    {
        public DynoRight()
        {
            InitializeComponent();
        }
    }
}
