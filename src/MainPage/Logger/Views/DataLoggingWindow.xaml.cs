using System.Windows;
using BelsaNor.MainPage.Logger.ViewModels;

namespace BelsaNor.MainPage.Logger.Views
{
    public partial class DataLoggingWindow : Window
    {
        private readonly DataloggingViewModel _viewModel;

        public DataLoggingWindow(DataloggingViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
            Closing += DataLoggingWindow_Closing;
        }

        /// <summary>
        /// Stops the logger and detaches the view model whenever the window closes.
        /// </summary>
        private void DataLoggingWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _viewModel.Cleanup();
        }
    }
}
