// Stand-in for the maker's SM.Measurer package (not served by any registry): only the members
// RENRILIO.CoreLib calls.
using System;

namespace SM.Measurer.Services
{
    /// <summary>
    /// Chosen when metrics are off: its sensors measure nothing.
    /// </summary>
    public class ErsatzMeasurerProvider : IMeasurerProvider
    {
        public IDisposable GetHistogram(string name) => new Nothing();

        private sealed class Nothing : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
