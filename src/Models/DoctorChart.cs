/*
 * TimeChart tagged with the identifier of one doctor.
 */
using System;

namespace RENRILIO.CoreLib.Models
{
    public class DoctorChart : TimeChart
    {
        public UInt64 DoctorId { get; set; }
        
    }

    
}
