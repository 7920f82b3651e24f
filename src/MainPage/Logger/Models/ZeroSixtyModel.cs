/*
 * Tracks one acceleration run from standstill. AddSpeedPoint starts logging once speed exceeds the
 * start threshold and wipes all state whenever speed drops below it. While logging, it keeps the
 * highest boost and the RPM recorded with it. CalculateZeroSixtyTime finds the first logged sample
 * at or above the target speed and subtracts the run's start time. It returns 0 when no run is
 * active or no sample has reached the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelsaNor.MainPage.Logger.Models
{
    public class ZeroSixtyModel
    {
        /// <summary>
        /// 96.5 km/h is about 60 mph. The resulting time is in whatever unit the timestamps use.
        /// </summary>
        private const double TARGET_SPEED_KPH = 96.5;
        private const double START_THRESHOLD = 1.0;
        private readonly List<(double Time, double Speed)> _speedLog;
        private bool _runStarted;
        private double _startTime;
        private double _peakBoost;
        private double _peakBoostRPM;
        private readonly List<(double Boost, double RPM)> _boostLog;
        
        public ZeroSixtyModel()
        {
            _speedLog = new List<(double, double)>();
            _boostLog = new List<(double, double)>();
            _runStarted = false;
            _startTime = 0;
            _peakBoost = 0;
            _peakBoostRPM = 0;
        }

        public void AddSpeedPoint(double timestamp, double speed, double boost, double rpm)
        {
            // _speedLog also serves as the lock object. CalculateZeroSixtyTime and
            // GetPeakBoostData read the fields without taking it.
            lock (_speedLog)
            {
                // A speed exactly equal to the threshold neither resets nor starts a run, but an
                // active run still logs it. For example, the samples 0.5, 1.0, 2.0 start the run
                // at the 2.0 sample's timestamp.
                if (speed < START_THRESHOLD)
                {
                    _runStarted = false;
                    _startTime = 0;
                    _speedLog.Clear();
                    _boostLog.Clear();
                    _peakBoost = 0;
                    _peakBoostRPM = 0;
                }
                else if (!_runStarted && speed > START_THRESHOLD)
                {
                    _runStarted = true;
                    _startTime = timestamp;
                }

                if (_runStarted)
                {
                    _speedLog.Add((timestamp, speed));
                    _boostLog.Add((boost, rpm));

                    if (boost > _peakBoost)
                    {
                        _peakBoost = boost;
                        _peakBoostRPM = rpm;
                    }
                }
            }
        }

        public void ClearLog()
        {
            lock (_speedLog)
            {
                _speedLog.Clear();
                _boostLog.Clear();
                _runStarted = false;
                _startTime = 0;
                _peakBoost = 0;
                _peakBoostRPM = 0;
            }
        }

        public double CalculateZeroSixtyTime()
        {
            if (!_runStarted || _speedLog.Count < 2)
                return 0;

            var zeroSixtyPoint = _speedLog.FirstOrDefault(x => x.Speed >= TARGET_SPEED_KPH);

            // An unmatched FirstOrDefault yields (0, 0). A real match has a speed of at least
            // 96.5, so it can never equal default.
            if (zeroSixtyPoint == default)
                return 0;

            return zeroSixtyPoint.Time - _startTime;
        }

        public (double PeakBoost, double PeakRPM) GetPeakBoostData()
        {
            return (_peakBoost, _peakBoostRPM);
        }
    }
}
