// Stand-in for the maker's SM.Measurer package (not served by any registry): only the members
// RENRILIO.CoreLib calls.
using System;
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace SM.Measurer
{
    /// <summary>
    /// Records each sensor's elapsed milliseconds into a System.Diagnostics.Metrics histogram of
    /// the sensor's name, so any metrics listener can read them.
    /// </summary>
    public class MeasurerProvider : IMeasurerProvider
    {
        private static readonly Meter _meter = new Meter("SM.Measurer");

        public IDisposable GetHistogram(string name) => new Sensor(_meter.CreateHistogram<double>(name, "ms"));

        private sealed class Sensor : IDisposable
        {
            private readonly Histogram<double> _histogram;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            public Sensor(Histogram<double> histogram)
            {
                _histogram = histogram;
            }

            public void Dispose() => _histogram.Record(_stopwatch.Elapsed.TotalMilliseconds);
        }
    }
}
