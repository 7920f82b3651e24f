/*
 * Turns a native per-sample callback into a managed event, and builds chart view models for the
 * checked RAM variables. The constructor creates one UIOutputFunction delegate and stores it in a
 * field. GetCallback returns that same instance, so any code that registers it with native code is
 * passing a delegate this object still references. Each callback copies `count` doubles from the
 * native pointer into a new array and raises DataReceived with the timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using LiveCharts;
using BelsaNor.LoadPage.VolvoNative;
using static VolvoLoggerNative;

namespace BelsaNor.MainPage.Logger.Models
{
    public class DataService
    {
        /// <summary>
        /// Created once in the constructor and kept for the object's lifetime, so every GetCallback
        /// call returns the same delegate instance.
        /// </summary>
        private readonly UIOutputFunction _callback;
        public event Action<double, double[]> DataReceived;

        public DataService()
        {
            _callback = new UIOutputFunction(HandleDataCallback);
        }

        public UIOutputFunction GetCallback()
        {
            return _callback;
        }

        /// <summary>
        /// Called with a pointer to `count` doubles. Exceptions from the copy or from any
        /// subscriber are caught and discarded, so none propagate to the caller.
        /// </summary>
        private void HandleDataCallback(double timestamp, IntPtr values, int count)
        {
            try
            {
                // Convert the raw pointer to managed array
                double[] valuesArray = new double[count];
                Marshal.Copy(values, valuesArray, 0, count);

                // Forward the parsed data to subscribers
                DataReceived?.Invoke(timestamp, valuesArray);
            }
            catch (Exception)
            {
                // Silently handle any conversion errors
            }
        }

        /// <summary>
        /// Returns an empty sequence when the variable array is null or empty. Otherwise it returns
        /// a deferred sequence with one new PIDViewModel per checked variable, named by its
        /// Comment. Each enumeration creates fresh instances.
        /// </summary>
        public IEnumerable<PIDViewModel> GetSelectedPIDs()
        {
            var ramVariables = GlobalDataManager.RamVariables;
            if (ramVariables == null || ramVariables.Length == 0)
                return Enumerable.Empty<PIDViewModel>();

            return ramVariables
                .Where(rv => rv.IsChecked)
                .Select(rv => new PIDViewModel
                {
                    Name = rv.Comment,
                    ChartValues = new ChartValues<double>(),
                    CurrentValue = 0.0
                });
        }
    }
}
