/*
 * A bindable record for one parameter: CurrentValue raises change notification for the live
 * readout, while ChartValues holds the charted history.
 */
using System.ComponentModel;
using LiveCharts;

namespace BelsaNor.MainPage.Logger.Models
{
    /// <summary>
    /// One logged parameter: its name, its latest value and the values charted for it.
    /// </summary>
    public class PIDViewModel : INotifyPropertyChanged
    {
        private double _currentValue;

        public string Name { get; set; }
        /// <summary>
        /// This is not created here and stays null unless the creator sets it; DynoViewModel clears
        /// and appends to it without a null check.
        /// </summary>
        public ChartValues<double> ChartValues { get; set; }

        public double CurrentValue
        {
            get => _currentValue;
            set
            {
                // A repeated identical value raises no PropertyChanged, so a steady reading does
                // not refresh bindings.
                if (_currentValue != value)
                {
                    _currentValue = value;
                    OnPropertyChanged(nameof(CurrentValue));
                }
            }
        }

        public void UpdateValue(double value)
        {
            CurrentValue = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
