/*
 * Window that binds a dyno view model supplied by the caller.
 */
using System.Windows;
using System.Windows.Controls;
using LiveCharts;
using BelsaNor.MainPage.Logger.Commands;
using BelsaNor.MainPage.Logger.Models;
using BelsaNor.MainPage.Logger.ViewModels;
using BelsaNor.MainPage.Logger.Views;

namespace BelsaNor.MainPage.Logger.View
{
    public partial class DynoWindow : Window
    {
        public DynoWindow(DynoViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // The view model's Cleanup runs when the window starts closing, so the caller does not
            // have to release it.
            Closing += (sender, e) => viewModel.Cleanup();
        }
    }
}
