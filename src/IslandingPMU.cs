using System;
using System.Collections.Generic;
using System.Linq;
using GSF;
using GSF.Collections;
using GSF.TimeSeries;

namespace IslandingDetection
{
    /// <summary>
    /// Frequency and phase angle checks of one PMU for islanding detection.
    /// </summary>
    public class IslandingPMU
    {
        #region [ Members ]

        // Fields
        private readonly double m_deltaFrequencyThreshold;
        private readonly double m_deltaAngleThreshold;
        private readonly int m_framesPerSecond;
        private readonly double m_deltaFrequencyThresholdTime;
        private readonly double m_deltaAngleThresholdTime;
        private readonly ulong m_qualityMask;
        private readonly bool m_isZeroBadQuality;
        private readonly RollingWindow<double> m_frequency;
        private readonly int m_angleWindowSize;
        private readonly Dictionary<MeasurementKeyPair, AngleStatus> m_angleStatus = new Dictionary<MeasurementKeyPair, AngleStatus>();
        private readonly HashSet<MeasurementKeyPair> m_updatedPairs = new HashSet<MeasurementKeyPair>();
        private double m_angle = double.NaN;
        private Ticks m_timestamp;

        #endregion

        #region [ Constructors ]

        public IslandingPMU(double deltaFrequencyThreshold, double deltaAngleThreshold, int framesPerSecond, double angleDifferenceTimeSpan, double deltaFrequencyThresholdTime, double deltaAngleThresholdTime, ulong qualityMask, bool isZeroBadQuality)
        {
            m_deltaFrequencyThreshold = deltaFrequencyThreshold;
            m_deltaAngleThreshold = deltaAngleThreshold;
            m_framesPerSecond = framesPerSecond;
            m_deltaFrequencyThresholdTime = deltaFrequencyThresholdTime;
            m_deltaAngleThresholdTime = deltaAngleThresholdTime;
            m_qualityMask = qualityMask;
            m_isZeroBadQuality = isZeroBadQuality;

            // Same length as the adapter's reference frequency window, so the two align at their newest frame
            m_frequency = new RollingWindow<double>((int)Math.Ceiling(framesPerSecond * deltaFrequencyThresholdTime) + 10);

            // Newest and oldest angle differences lie AngleDifferenceTimeSpan apart
            m_angleWindowSize = (int)Math.Ceiling(framesPerSecond * angleDifferenceTimeSpan) + 1;
        }

        #endregion

        #region [ Properties ]

        public string Name { get; set; }

        public MeasurementKey PhaseKey { get; set; }

        public MeasurementKey FrequencyKey { get; set; }

        public MeasurementKey QualityKey { get; set; }

        /// <summary>
        /// Gets or sets the index of this PMU's Island output; negative when it has none.
        /// </summary>
        public int OutputMeasurementIndex { get; set; } = -1;

        public int Island { get; set; }

        public bool IsValidResult { get; set; }

        public double LastDeltaFrequency { get; set; }

        public double[] LastAngleDifferences { get; set; } = Array.Empty<double>();

        public bool IsFrequencyIslanding { get; set; }

        public bool IsAngleIslanding { get; set; }

        /// <summary>
        /// Gets the frequency history of this PMU, oldest first, NaN where missing or of bad quality.
        /// </summary>
        public RollingWindow<double> Frequency => m_frequency;

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Takes this PMU's frequency and phase angle from the frame.
        /// </summary>
        public void AddMeasurements(IDictionary<MeasurementKey, IMeasurement> measurements, Ticks timestamp)
        {
            double GetValue(MeasurementKey key) =>
                key is not null && measurements.TryGetValue(key, out IMeasurement measurement) ? measurement.AdjustedValue : double.NaN;

            double frequency = GetValue(FrequencyKey);
            double angle = GetValue(PhaseKey);
            double quality = GetValue(QualityKey);

            if (!double.IsNaN(quality))
            {
                ulong qualityBits = (ulong)quality & m_qualityMask;

                if (m_isZeroBadQuality ? qualityBits == 0 : qualityBits != 0)
                {
                    frequency = double.NaN;
                    angle = double.NaN;
                }
            }

            m_frequency.Add(frequency);
            m_angle = angle;
            m_timestamp = timestamp;
            m_updatedPairs.Clear();
        }

        /// <summary>
        /// Runs the frequency check against the reference frequencies and the angle check against the other PMUs in
        /// <paramref name="islanded"/>, and returns whether the result is valid.
        /// </summary>
        /// <param name="angleDifferences">When given, receives the current angle difference to each PMU of <paramref name="islanded"/>.</param>
        public bool ComputeIsland(double[] referenceFrequencies, IEnumerable<IslandingPMU> islanded, double[] angleDifferences, out double deltaFrequency, out bool frequencyIsland, out bool angleBasedIsland)
        {
            frequencyIsland = IsFrequencyIsland(referenceFrequencies, out deltaFrequency);
            angleBasedIsland = IsAngleIsland(islanded.ToList(), angleDifferences);

            if (double.IsNaN(m_frequency.LastOrDefault(double.NaN)) || double.IsNaN(referenceFrequencies.LastOrDefault(double.NaN)) || double.IsNaN(m_angle))
            {
                frequencyIsland = false;
                angleBasedIsland = false;
                return false;
            }

            return true;
        }

        // Follows the deviation from the reference oldest to newest; islanding once the newest deviation has exceeded the
        // threshold for at least the frequency threshold time.
        private bool IsFrequencyIsland(double[] referenceFrequencies, out double deltaFrequency)
        {
            double[] frequencies = m_frequency.ToArray();
            int count = Math.Min(frequencies.Length, referenceFrequencies.Length);
            FrequencyStatus status = new FrequencyStatus();

            deltaFrequency = double.NaN;

            for (int i = 0; i < count; i++)
            {
                deltaFrequency = frequencies[frequencies.Length - count + i] - referenceFrequencies[referenceFrequencies.Length - count + i];

                if (double.IsNaN(deltaFrequency))
                    continue;

                DateTime time = ((DateTime)m_timestamp).AddTicks((i - count + 1) * TimeSpan.TicksPerSecond / m_framesPerSecond);
                status.ExceedingLimit = Math.Abs(deltaFrequency) > m_deltaFrequencyThreshold;

                if (!status.ExceedingLimit)
                    status.LastValid = time;

                // A history that exceeds from its first frame counts from that frame
                status.LastValid ??= time;
                status.Islanding = status.ExceedingLimit && time - status.LastValid.Value >= TimeSpan.FromSeconds(m_deltaFrequencyThresholdTime);
            }

            return status.Islanding;
        }

        // Islanding when more than half of the other PMUs with a valid angle difference form islanding pairs with this one.
        private bool IsAngleIsland(List<IslandingPMU> islanded, double[] angleDifferences)
        {
            int validCount = 0;
            int islandingCount = 0;

            // A PMU without a phase angle forms no angle pairs
            if (PhaseKey is null)
                return false;

            for (int i = 0; i < islanded.Count; i++)
            {
                IslandingPMU other = islanded[i];

                if (other == this || other.PhaseKey is null)
                    continue;

                double angleDifference = WrapAngle(m_angle - other.m_angle);
                MeasurementKeyPair pair = new MeasurementKeyPair(PhaseKey, other.PhaseKey);
                AngleStatus status = m_angleStatus.GetOrAdd(pair, _ => new AngleStatus());

                // Passes after the first see the same frame, so each pair takes one angle difference a frame
                if (m_updatedPairs.Add(pair))
                    UpdateAngleStatus(status, angleDifference);

                if (angleDifferences is not null)
                    angleDifferences[i] = angleDifference;

                if (double.IsNaN(angleDifference))
                    continue;

                validCount++;

                if (status.Islanding)
                    islandingCount++;
            }

            return islandingCount * 2 > validCount;
        }

        private void UpdateAngleStatus(AngleStatus status, double angleDifference)
        {
            if (double.IsNaN(angleDifference))
            {
                // A run of missing differences as long as the time span resets the status; the history stays
                if (++status.ConsecutiveNaNCount >= m_angleWindowSize - 1)
                    status.Reset();

                return;
            }

            DateTime time = m_timestamp;
            status.ConsecutiveNaNCount = 0;
            status.AngleComparison.Enqueue(angleDifference);

            while (status.AngleComparison.Count > m_angleWindowSize)
                status.AngleComparison.Dequeue();

            status.ExceedingLimit = Math.Abs(WrapAngle(angleDifference - status.AngleComparison.Peek())) > m_deltaAngleThreshold;

            if (!status.ExceedingLimit)
                status.LastValid = time;

            // A first difference after a reset that already exceeds counts from itself
            status.LastValid ??= time;
            status.Islanding = status.ExceedingLimit && time - status.LastValid.Value >= TimeSpan.FromSeconds(m_deltaAngleThresholdTime);
        }

        // Wraps an angle in degrees into (-180, 180]
        private static double WrapAngle(double angle)
        {
            angle %= 360.0D;

            if (angle > 180.0D)
                return angle - 360.0D;

            return angle <= -180.0D ? angle + 360.0D : angle;
        }

        #endregion
    }
}
