/*
 * Series of time-stamped double values, with its point type nested inside Chart.
 */
using System;
using System.Collections.Generic;

namespace RENRILIO.CoreLib.Models
{
    public class Chart
    {
        public List<Point> Points { get; set; } = new List<Point>();
        public class Point
        {
            public DateTime Time { get; set; }
            public double Value { get; set; }
        }
    }
}
