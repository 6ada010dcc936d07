/*
 * Series of time-stamped double values, which DoctorChart extends for a single doctor.
 */
using System;
using System.Collections.Generic;

namespace RENRILIO.CoreLib.Models
{
    public class TimeChart
    {
        public List<TimeChartPoint> Points { get; set; } = new List<TimeChartPoint>();
    }
    public class TimeChartPoint
    {
        public DateTime Time { get; set; }
        public double Value { get; set; }
    }
}
