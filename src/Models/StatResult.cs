/*
 * List of per-entity statistics, each holding a RENRILIOId, a double value and an integer count.
 */
using System.Collections.Generic;
using RENRILIO.CoreLib.Data;

namespace RENRILIO.CoreLib.Models
{
    public class StatResult
    {
        public List<StatElement> Result { get; set; } = new List<StatElement>();
    }

    public class StatElement
    {
        public RENRILIOId Entity { get; set; }
        public double Value { get; set; }
        public int Count { get; set; }
    }
}
