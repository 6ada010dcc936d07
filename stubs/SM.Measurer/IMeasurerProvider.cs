// Stand-in for the maker's SM.Measurer package (not served by any registry): only the members
// RENRILIO.CoreLib calls.
using System;

namespace SM.Measurer
{
    /// <summary>
    /// Gives a histogram sensor that times the work until it is disposed.
    /// </summary>
    public interface IMeasurerProvider
    {
        IDisposable GetHistogram(string name);
    }
}
