/*
 * Holds a converter that dims false values to 0.2 opacity, and the 0-60 timing window. The window
 * builds its own stop light service, combines it with the given logging and data services in a
 * view model, and cleans that view model up on closing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using BelsaNor.MainPage.Logger.Models;
using BelsaNor.MainPage.Logger.ViewModels;
using BelsaNor.MainPage.Logger.Services;

namespace BelsaNor.MainPage.Logger.Views
{
    // Converter class for boolean-to-opacity conversions.
    public class BoolToOpacityConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The cast throws if the bound value is null or not a bool; true gives full opacity.
            return ((bool)value) ? 1.0 : 0.2;
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings can use this converter.
            throw new System.NotSupportedException();
        }
    }

    public partial class ZeroSixtyWindow : Window
    {
        private readonly ZeroSixtyViewModel _viewModel;
        public ZeroSixtyWindow(LoggingService loggingService, DataService dataService)
        {
            InitializeComponent();
            var stopLightService = new StopLightService();
            // Inject dataService into the ViewModel.
            _viewModel = new ZeroSixtyViewModel(loggingService, dataService, stopLightService);
            DataContext = _viewModel;
            Closing += ZeroSixtyWindow_Closing;
        }
        private void ZeroSixtyWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _viewModel.Cleanup();
        }
    }
}
