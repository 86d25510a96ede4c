/*
 * Mutable per-signal state for frequency checks: last frequency and deviation, limit and islanding
 * flags, last valid time and consecutive NaN count, all returned to defaults by Reset.
 */
using System;

namespace IslandingDetection {
    public class FrequencyStatus {
        public double LastFrequency { get; set; }
        public double LastDeviation { get; set; }
        public bool ExceedingLimit { get; set; }
        public DateTime? LastValid { get; set; }
        public bool Islanding { get; set; }
        public int ConsecutiveNaNCount { get; set; }

        public void Reset() {
            LastFrequency = 0;
            LastDeviation = 0;
            ExceedingLimit = false;
            LastValid = null;
            Islanding = false;
            ConsecutiveNaNCount = 0;
        }
    }
}
