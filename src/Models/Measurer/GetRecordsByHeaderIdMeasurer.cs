/*
 * Immutable pair of a measurer provider and the measurer name used when timing reads of records by
 * header id. Both values are fixed at construction and exposed read-only.
 */
using SM.Measurer;

namespace RENRILIO.CoreLib.Models.Measurer
{
    public class GetRecordsByHeaderIdMeasurer
    {
        private readonly IMeasurerProvider measurerProvider;

        private readonly string getHeaderIdReadMeasurerName;

        public IMeasurerProvider MeasurerProvider => measurerProvider;
        public string GetHeaderIdReadMeasusrerName => getHeaderIdReadMeasurerName;

        public GetRecordsByHeaderIdMeasurer(IMeasurerProvider measurerProvider, string getHeaderIdReadMeasurerName)
        {
            this.measurerProvider = measurerProvider;
            this.getHeaderIdReadMeasurerName = getHeaderIdReadMeasurerName;
        }
    }

}
