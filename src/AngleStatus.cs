/*
 * Mutable per-signal state for angle-difference checks: a queue of comparison values, latest
 * difference, limit and islanding flags, last valid time and consecutive NaN count.
 */
using System;
using System.Collections.Generic;

namespace IslandingDetection {
    public class AngleStatus {
        public Queue<double> AngleComparison { get; set; } = new Queue<double>();
        public double LastAngleDifference { get; set; }
        public bool ExceedingLimit { get; set; }
        public DateTime? LastValid { get; set; }
        public bool Islanding { get; set; }
        public int ConsecutiveNaNCount { get; set; }

        /// <summary>
        /// Leaves the AngleComparison queue's contents untouched.
        /// </summary>
        public void Reset() {
            LastAngleDifference = 0;
            ExceedingLimit = false;
            LastValid = null;
            Islanding = false;
            ConsecutiveNaNCount = 0;
        }
    }
}
