/*
 * Drives a five-light countdown for data binding. A one-second DispatcherTimer turns on one more
 * light per tick. On the fifth tick it marks the sequence complete and stops. Each light, and the
 * derived LightColor, raises PropertyChanged only when its value actually changes. LightColor is
 * green when the sequence is complete, yellow when ReadyState is nonzero, and red otherwise.
 * StartSequence resets the tick counter and starts the timer. StopSequence stops it and returns
 * ReadyState, the lights and the completion flag to their initial values.
 */
using System;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Media;

namespace BelsaNor.MainPage.Logger.Services
{
    public class StopLightService : INotifyPropertyChanged
    {
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread that created it, so the light
        /// properties change on that thread.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Counts ticks since StartSequence. Values 1 through 5 select the light pattern in
        /// Timer_Tick.
        /// </summary>
        private int _currentSecond;
        private int _readyState;
        private bool _light1On;
        private bool _light2On;
        private bool _light3On;
        private bool _light4On;
        private bool _light5On;
        private bool _isSequenceComplete;

        // Color bindings
        private readonly SolidColorBrush _redBrush = new SolidColorBrush(Colors.Red);
        private readonly SolidColorBrush _yellowBrush = new SolidColorBrush(Colors.Yellow);
        /// <summary>
        /// Full-intensity green (0, 255, 0), brighter than the named Colors.Green.
        /// </summary>
        private readonly SolidColorBrush _greenBrush = new SolidColorBrush(Color.FromRgb(0, 255, 0));

        public StopLightService()
        {
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += Timer_Tick;
        }

        public bool Light1On
        {
            get => _light1On;
            private set
            {
                if (_light1On != value)
                {
                    _light1On = value;
                    OnPropertyChanged(nameof(Light1On));
                }
            }
        }

        public bool Light2On
        {
            get => _light2On;
            private set
            {
                if (_light2On != value)
                {
                    _light2On = value;
                    OnPropertyChanged(nameof(Light2On));
                }
            }
        }

        public bool Light3On
        {
            get => _light3On;
            private set
            {
                if (_light3On != value)
                {
                    _light3On = value;
                    OnPropertyChanged(nameof(Light3On));
                }
            }
        }

        public bool Light4On
        {
            get => _light4On;
            private set
            {
                if (_light4On != value)
                {
                    _light4On = value;
                    OnPropertyChanged(nameof(Light4On));
                }
            }
        }

        public bool Light5On
        {
            get => _light5On;
            private set
            {
                if (_light5On != value)
                {
                    _light5On = value;
                    OnPropertyChanged(nameof(Light5On));
                }
            }
        }

        /// <summary>
        /// Private, and it raises a change for LightColor rather than for itself, because only the
        /// color depends on it.
        /// </summary>
        private bool IsSequenceComplete
        {
            get => _isSequenceComplete;
            set
            {
                if (_isSequenceComplete != value)
                {
                    _isSequenceComplete = value;
                    OnPropertyChanged(nameof(LightColor));
                }
            }
        }

        /// <summary>
        /// Completion takes precedence: after the fifth tick the color is green even though
        /// ReadyState is still nonzero.
        /// </summary>
        public Brush LightColor
        {
            get
            {
                if (IsSequenceComplete) return _greenBrush;
                if (_readyState != 0) return _yellowBrush;
                return _redBrush;
            }
        }
        /// <summary>
        /// A change notifies LightColor and turns all lights off. Assigning the current value does
        /// nothing, so the lights keep their state.
        /// </summary>
        public int ReadyState
        {
            get => _readyState;
            set
            {
                if (_readyState != value)
                {
                    _readyState = value;
                    OnPropertyChanged(nameof(LightColor));
                    ResetLights(); // Reset lights when ready state changes
                }
            }
        }

        /// <summary>
        /// Does not clear the lights itself. Lights from an earlier run stay on until the first
        /// tick rewrites all five.
        /// </summary>
        public void StartSequence()
        {
            _currentSecond = 0;
            IsSequenceComplete = false;
            _timer.Start();
        }

        /// <summary>
        /// Setting ReadyState to 0 resets the lights only if it was nonzero. The explicit
        /// ResetLights call covers the case where it was already 0.
        /// </summary>
        public void StopSequence()
        {
            _timer.Stop();
            IsSequenceComplete = false;
            ReadyState = 0; // Reset to prepare state
            ResetLights(); // Ensure lights are reset
        }

        /// <summary>
        /// Example: after StartSequence, the ticks at about 1, 2, 3 and 4 seconds light 1, 2, 3 and
        /// 4 lights. The tick at about 5 seconds lights all five, marks completion and stops the
        /// timer.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            _currentSecond++;
            switch (_currentSecond)
            {
                case 1:
                    Light1On = true;
                    Light2On = false;
                    Light3On = false;
                    Light4On = false;
                    Light5On = false;
                    break;
                case 2:
                    Light1On = true;
                    Light2On = true;
                    Light3On = false;
                    Light4On = false;
                    Light5On = false;
                    break;
                case 3:
                    Light1On = true;
                    Light2On = true;
                    Light3On = true;
                    Light4On = false;
                    Light5On = false;
                    break;
                case 4:
                    Light1On = true;
                    Light2On = true;
                    Light3On = true;
                    Light4On = true;
                    Light5On = false;
                    break;
                case 5:
                    Light1On = true;
                    Light2On = true;
                    Light3On = true;
                    Light4On = true;
                    Light5On = true;
                    IsSequenceComplete = true;
                    _timer.Stop();
                    break;
                // Covers any tick past the fifth by clearing the lights and completion and
                // stopping the timer.
                default:
                    ResetLights();
                    IsSequenceComplete = false;
                    _timer.Stop();
                    break;
            }
        }

        /// <summary>
        /// Also clears completion, which notifies LightColor if the color had been green.
        /// </summary>
        private void ResetLights()
        {
            Light1On = false;
            Light2On = false;
            Light3On = false;
            Light4On = false;
            Light5On = false;
            IsSequenceComplete = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
