using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using GSF;
using GSF.Collections;
using GSF.Configuration;
using GSF.Data;
using GSF.Data.Model;
using GSF.Diagnostics;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using GSF.TimeSeries.Model;
using GSF.Units.EE;
using PhasorProtocolAdapters;

namespace IslandingDetection
{
    /// <summary>
    /// Islanding Detection class.
    /// </summary>
    [Description("Islanding Detector: Determines if islanding is occurring.")]
    public class IslandingDetection : CalculatedMeasurementBase
    {
        #region [ Members ]

        // Constants
        public const string DefaultMeasurementTable = "ActiveMeasurements";
        private const double DefaultDeltaFrequencyThreshold = 0.02;
        private const double DefaultDeltaAngleThreshold = 30;
        private const double DefaultThresholdTime = 3; // seconds
        private const double DefaultAngleLookback = 3; // seconds
        private const int DefaultMaxIslands = 3;
        /// <summary>
        /// All 64 bits set, so the whole quality value is kept by default.
        /// </summary>
        private const string DefaultQualityMask = "18446744073709551615"; // 0xFFFF_FFFF_FFFF_FFFF
        private const bool DefaultIsZeroBadQuality = false;

        // Fields
        private List<IslandingPMU> m_islandingCheck = new List<IslandingPMU>();
        /// <summary>
        /// Placeholder until Initialize sizes the window from the frame rate and threshold time.
        /// </summary>
        private RollingWindow<double> m_referenceFrequency = new RollingWindow<double>(1);
        private double m_lastReferenceFrequency = double.NaN;
        private MeasurementKey[] m_frequencyInputMeasurementKeys = Array.Empty<MeasurementKey>();
        private MeasurementKey[] m_angleInputMeasurementKeys = Array.Empty<MeasurementKey>();
        private MeasurementKey[] m_qualityInputMeasurementKeys = Array.Empty<MeasurementKey>();
        private ManualResetEventSlim m_configurationReloaded;
        private bool m_disposed;

        #endregion

        #region [ Properties ]

        public override DataSet DataSource
        {
            get => base.DataSource;
            // Setting the event lets WaitForSignalsToLoad in Initialize see the reloaded
            // configuration. Without it, the wait would only end when it times out.
            set
            {
                base.DataSource = value;
                m_configurationReloaded?.Set();
            }
        }

        /// <summary>
        /// Gets or sets the threshold for frequency changes above which a particular PMU will be considered to be islanding.
        /// </summary>
        [ConnectionStringParameter]
        [Description("The frequency difference threshold.")]
        [DefaultValue(DefaultDeltaFrequencyThreshold)]
        public double DeltaFrequencyThreshold { get; set; }

        /// <summary>
        /// Gets or sets the threshold for angle differences between pairs of PMUs above which a particular PMU will be considered to be islanding.
        /// </summary>
        [ConnectionStringParameter]
        [Description("The angle difference threshold.")]
        [DefaultValue(DefaultDeltaAngleThreshold)]
        public double DeltaAngleThreshold { get; set; }

        /// <summary>
        /// Gets or sets the time limit that the frequency delta can exceed the frequency threshold.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Allowable Time for exceeding the frequency threshold (sec).")]
        [DefaultValue(DefaultThresholdTime)]
        public double DeltaFrequencyThresholdTime { get; set; }

        /// <summary>
        /// Gets or sets the time limit that the angle difference can exceed the angle threshold.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Allowable Time for exceeding the angle difference threshold (sec).")]
        [DefaultValue(DefaultThresholdTime)]
        public double DeltaAngleThresholdTime { get; set; }

        /// <summary>
        /// Gets or sets the time frame for which angle difference change is calculated.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Time for calculating angle difference change (sec).")]
        [DefaultValue(DefaultAngleLookback)]
        public double AngleDifferenceTimeSpan { get; set; }

        /// <summary>
        /// Gets the maximum of islands to seperately identify.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Maxmum Number of Islands to be identified.")]
        [DefaultValue(DefaultMaxIslands)]
        public int MaxIslands { get; set; }

        /// <summary>
        /// Gets or sets the quality mask applied to input PMU quality measurements.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Mask applied to quality measurements to isolate the relevant quality bits")]
        [DefaultValue(typeof(ulong), DefaultQualityMask)]
        public ulong QualityMask { get; set; }

        /// <summary>
        /// Gets or sets flag indicates whether zero represents bad quality
        /// </summary>
        [ConnectionStringParameter]
        [Description("Indicates whether zero represents bad quality")]
        [DefaultValue(DefaultIsZeroBadQuality)]
        public bool IsZeroBadQuality { get; set; }

        #endregion

        #region [ Methods ]

        [AdapterCommand("List PMU frequency deltas used for islanding detection")]
        public string GetFrequencyDetails()
        {
            StringBuilder status = new StringBuilder();
            status.AppendLine($"Frequency deltas for {m_islandingCheck.Count} PMUs...");

            foreach (IslandingPMU pmu in m_islandingCheck)
            {
                status.AppendLine(string.Format("[{0}] {1}", pmu.Name, pmu.LastDeltaFrequency));
            }

            return status.ToString();
        }

        [AdapterCommand("List PMU angle differences used for islanding detection")]
        public string GetAngleDetails(string pmuName)
        {
            // SingleOrDefault throws if two PMUs share a name that differs only in case.
            IslandingPMU target = m_islandingCheck.SingleOrDefault(pmu =>
                pmu.Name.Equals(pmuName, StringComparison.OrdinalIgnoreCase));

            if (target is null)
                return string.Empty;

            double[] angleDifferences = target.LastAngleDifferences;

            StringBuilder status = new StringBuilder();
            status.AppendLine("Angle differences for " + pmuName + "...");

            // LastAngleDifferences is indexed by position in m_islandingCheck. "???" marks
            // positions it does not cover, for example before the first frame is processed.
            for (int i = 0; i < m_islandingCheck.Count; i++)
            {
                IslandingPMU pmu = m_islandingCheck[i];

                string angleDifference =
                    i < angleDifferences.Length
                    ? angleDifferences[i].ToString("N3")
                    : "???";

                status.AppendLine($"[{pmu.Name}] {angleDifference}");
            }

            return status.ToString();
        }

        [AdapterCommand("List PMUs that have indicators suggesting they are islanding")]
        public string GetIslandingDetails()
        {
            StringBuilder status = new StringBuilder();
            status.AppendLine("F = frequency indiator, A = angle indicator, V = validity indicator...");

            foreach (IslandingPMU pmu in m_islandingCheck)
            {
                // Only PMUs with a frequency or angle indicator are listed. V only appears next to
                // one of those.
                if (pmu.IsFrequencyIslanding || pmu.IsAngleIslanding)
                {
                    string f = pmu.IsFrequencyIslanding ? "F" : "";
                    string a = pmu.IsAngleIslanding ? "A" : "";
                    string v = pmu.IsValidResult ? "V" : "";
                    status.AppendLine("[" + pmu.Name + "] " + f + a + v);
                }
            }

            return status.ToString();
        }

        public override string Status
        {
            get
            {
                StringBuilder status = new StringBuilder();

                status.AppendFormat("   Frequency Difference Threshold: {0:N3} Hz", DeltaFrequencyThreshold);
                status.AppendLine();
                status.AppendFormat("   Angle Difference Threshold: {0:N3}\u00B0", DeltaAngleThreshold);
                status.AppendLine();
                status.AppendFormat("   Frequency Difference Time Threshold: {0:N3} seconds", DeltaFrequencyThresholdTime);
                status.AppendLine();
                status.AppendFormat("   Angle Difference Time Threshold: {0:N3} seconds", DeltaAngleThresholdTime);
                status.AppendLine();
                status.AppendFormat("   Last Reference Frequency: {0:N3} Hz", m_lastReferenceFrequency);
                status.AppendLine();
                status.Append(base.Status);

                return status.ToString();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            try
            {
                // Managed resources are only released on an explicit Dispose. m_disposed is still
                // set on the finalizer path.
                if (!disposing)
                    return;

                if (m_configurationReloaded is not null)
                {
                    // Setting the event before disposing it releases any wait still blocked on the
                    // configuration reload.
                    m_configurationReloaded.Set();
                    m_configurationReloaded.Dispose();
                }

                m_configurationReloaded = null;
            }
            finally
            {
                m_disposed = true;
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Initializes <see cref="IslandingDetection"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// Not enough input measurements have been specified.
        /// </exception>
        public override void Initialize()
        {
            // Parse the connection string parameters from the connection string set via the adapter's ConnectionString property 
            new ConnectionStringParser<ConnectionStringParameterAttribute>().ParseConnectionString(ConnectionString, this);

            base.Initialize();

            // Split input measurements into frequency and phase angle types for easier reference
            m_frequencyInputMeasurementKeys = InputMeasurementKeys
                .Where((_, index) => InputMeasurementKeyTypes[index] == SignalType.FREQ)
                .ToArray();

            m_configurationReloaded = new ManualResetEventSlim();

            m_angleInputMeasurementKeys = InputMeasurementKeys
                .Where((_, index) => InputMeasurementKeyTypes[index] == SignalType.DPHA)
                .ToArray();

            // Every input that is neither FREQ nor DPHA is treated as a quality input.
            m_qualityInputMeasurementKeys = InputMeasurementKeys
                .Where((_, index) => InputMeasurementKeyTypes[index] != SignalType.FREQ
                    && InputMeasurementKeyTypes[index] != SignalType.DPHA)
                .ToArray();

            HashSet<Guid> signalSet = new HashSet<Guid>();

            foreach (Guid guid in InputMeasurementKeys.Select(key => key.SignalID)) {
                signalSet.Add(guid);
            }

            // Device name falls back to PointTag when the row has no Device, and
            // GetSignalDeviceName falls back to the signal ID text. Signals that resolve to the
            // same name are grouped into one PMU.
            ILookup<Guid, string> deviceLookup = DataSource.Tables[DefaultMeasurementTable].Select()
                .Where(row => signalSet.Contains(row.ConvertField<Guid>("SignalID")))
                .ToLookup(
                    row => row.ConvertField<Guid>("SignalID"),
                    row => row.ConvertField<string>("Device") ?? row.ConvertField<string>("PointTag")
                );

            string GetSignalDeviceName(Guid signalID) =>
                deviceLookup[signalID].FirstOrDefault() ?? signalID.ToString();

            Dictionary<string, IslandingPMU> islandingPMUs = new Dictionary<string, IslandingPMU>();

            foreach (MeasurementKey inputMeasurementKey in m_angleInputMeasurementKeys)
            {
                string deviceName = GetSignalDeviceName(inputMeasurementKey.SignalID);

                // Phase and frequency keys of the same device share one IslandingPMU through
                // GetOrAdd. A device with only a frequency still gets an entry from the next loop.
                IslandingPMU islandingPMU = islandingPMUs.GetOrAdd(deviceName, _ => new IslandingPMU(
                    DeltaFrequencyThreshold,
                    DeltaAngleThreshold,
                    FramesPerSecond,
                    AngleDifferenceTimeSpan,
                    DeltaFrequencyThresholdTime,
                    DeltaAngleThresholdTime,
                    QualityMask,
                    IsZeroBadQuality
                ));

                islandingPMU.Name = deviceName;
                islandingPMU.PhaseKey = inputMeasurementKey;
            }

            foreach (MeasurementKey inputMeasurementKey in m_frequencyInputMeasurementKeys)
            {
                string deviceName = GetSignalDeviceName(inputMeasurementKey.SignalID);

                IslandingPMU islandingPMU = islandingPMUs.GetOrAdd(deviceName, _ => new IslandingPMU(
                    DeltaFrequencyThreshold,
                    DeltaAngleThreshold,
                    FramesPerSecond,
                    AngleDifferenceTimeSpan,
                    DeltaFrequencyThresholdTime,
                    DeltaAngleThresholdTime,
                    QualityMask,
                    IsZeroBadQuality
                ));

                islandingPMU.Name = deviceName;
                islandingPMU.FrequencyKey = inputMeasurementKey;
            }

            foreach (MeasurementKey inputMeasurementKey in m_qualityInputMeasurementKeys)
            {
                string deviceName = GetSignalDeviceName(inputMeasurementKey.SignalID);

                // Quality inputs only attach to PMUs that already have an angle or frequency key.
                // Others are ignored.
                if (islandingPMUs.TryGetValue(deviceName, out IslandingPMU islandingPMU))
                    islandingPMU.QualityKey = inputMeasurementKey;
            }

            // The list position of each PMU here is the index used in LastAngleDifferences and in
            // GetAngleDetails.
            m_islandingCheck = islandingPMUs.Values.ToList();

            // These checks run after m_islandingCheck is set, so the command methods can still
            // list the PMUs when Initialize throws.
            if (m_frequencyInputMeasurementKeys.Length == 0)
                throw new InvalidOperationException("No valid frequency measurements were specified.");

            if (m_angleInputMeasurementKeys.Length == 0)
                throw new InvalidOperationException("No valid angle pair measurements were specified.");

            // Window size is frames for the frequency threshold time plus 10 spare. For example,
            // 30 fps and 3 s give 90 + 10 = 100 values.
            m_referenceFrequency = new RollingWindow<double>((int)Math.Ceiling(FramesPerSecond * DeltaFrequencyThresholdTime) + 10);

            // Tags are upper-cased "name!type", so lookups against PointTag must use GetOutputTag
            // too. For example, device "Abc" gives "ABC!ISLAND".
            HashSet<string> outputTagSet = [
                GetOutputTag(Name, nameof(Output.IslandingAlarm)),
                GetOutputTag(Name, nameof(Output.FrequencyBasedIslanding)),
                GetOutputTag(Name, nameof(Output.AngleBasedIslanding)),
                ..islandingPMUs.Keys.Select(name => GetOutputTag(name, nameof(Output.Island)))
            ];

            // Look up output signal IDs that were not explicitly declared via the OutputMeasurements adapter input parameter (when configured, this will be redundant)
            Dictionary<string, Guid> signalLookup = DataSource.Tables[DefaultMeasurementTable].Select()
                .Where(row => outputTagSet.Contains(row.ConvertField<string>("PointTag")))
                .ToDictionary(
                    row => row.ConvertField<string>("PointTag"),
                    row => row.ConvertGuidField("SignalID")
                );

            // Summary outputs are added before any PMU Island output. A PMU's
            // OutputMeasurementIndex is the count at the moment its output is added, so the first
            // PMU gets index 3.
            List<Guid> signalIDs = [];
            Dictionary<string, int> deviceLookupTable;
            bool recordsAdded = false;

            void AddOutputMeasurementRecord(int? deviceID, string deviceName, string type)
            {
                string tagName = GetOutputTag(deviceName, type);

                // See if output measurement needs to be created
                if (!signalLookup.TryGetValue(tagName, out Guid signalID))
                {
                    // The output measurement has not been defined, need to create it now
                    string signalReference = SignalReference.ToString(tagName, SignalKind.Calculation);
                    OnStatusMessage(MessageLevel.Info, $"Creating output measurement \"{signalReference}\"...");
                    string description = $"{deviceName} {type.ToLowerInvariant()}";
                    signalID = this.GetMeasurementRecord(deviceID ?? this.GetParentDevice("{0}!RESULTS"), tagName, null, signalReference, description, SignalType.ALOG, "PPA").SignalID;
                    recordsAdded = true;
                }

                signalIDs.Add(signalID);
            }

            // These three calls must come first and stay in Output enum order, because
            // PublishFrame indexes OutputMeasurements with (int)Output values 0, 1 and 2.
            AddOutputMeasurementRecord(null, Name, nameof(Output.IslandingAlarm));
            AddOutputMeasurementRecord(null, Name, nameof(Output.FrequencyBasedIslanding));
            AddOutputMeasurementRecord(null, Name, nameof(Output.AngleBasedIslanding));

            using (AdoDataConnection connection = new AdoDataConnection("systemSettings"))
            {
                deviceLookupTable = new TableOperations<Device>(connection)
                    .QueryRecords()
                    .ToDictionary(device => device.Acronym, device => device.ID);
            }

            foreach (KeyValuePair<string, IslandingPMU> kvp in islandingPMUs)
            {
                string deviceName = kvp.Key;
                IslandingPMU target = kvp.Value;

                // PMUs whose name is not a device acronym get no Island output. PublishFrame skips
                // any PMU whose OutputMeasurementIndex is negative.
                if (!deviceLookupTable.TryGetValue(deviceName, out int deviceID))
                    continue;

                // Update the PMU for the output index of Island based on the position it will have in the output measurement list
                target.OutputMeasurementIndex = signalIDs.Count;

                // Add output for each island
                AddOutputMeasurementRecord(deviceID, deviceName, nameof(Output.Island));
            }

            if (recordsAdded)
            {
                // Since we may have automatically provisioned new records, we notify host system that it should reinitialize if possible
                OnConfigurationChanged();

                // Computed columns (like ProtocolID) are not immediately updated to active configuration post adding new records, so we
                // wait for the new records to appear in active configuration, otherwise adapter will have failed to initialize from
                // lack of available output measurements:
                OnStatusMessage(MessageLevel.Info, "Waiting for the newly created output result measurements to be loaded into active configuration...");

                // Waits up to 4 attempts of 5000 ms each. The DataSource setter signals
                // m_configurationReloaded, so each configuration reload wakes the wait and lets it
                // recheck for the new signals.
                if (!this.WaitForSignalsToLoad(m_configurationReloaded, signalIDs, 5000, 4, DefaultMeasurementTable))
                    OnStatusMessage(MessageLevel.Warning, "Output measurements not found in active configuration after waiting " + MetadataHelpers.ElapsedWaitTimeString(5000, 4) + " - adapter may not initialize.");
            }

            // Output order must match the Output enum. The first three entries are the alarm,
            // frequency and angle outputs added above, followed by one Island output per PMU at
            // its OutputMeasurementIndex.
            OutputMeasurements = [.. signalIDs
                .Select(signalID =>
                {
                    MeasurementKey key = MeasurementKey.LookUpBySignalID(signalID);

                    return new Measurement()
                    {
                        Metadata = key.Metadata
                    };
                })
            ];
        }

        /// <summary>
        /// Computes all the necessary indicators for islanding for the incoming frame.
        /// </summary>
        /// <param name="frame">The <see cref="IFrame"/> of the measurements to compute from.</param>
        protected override void PublishFrame(IFrame frame, int index)
        {
            // Gather all the frequencies available for the current frame.
            IEnumerable<double> frequencies = frame.Measurements
                .Where(m => m_frequencyInputMeasurementKeys.Contains(m.Key))
                .Select(m => m.Value.AdjustedValue);

            foreach (IslandingPMU item in m_islandingCheck)
                item.AddMeasurements(frame.Measurements, frame.Timestamp);

            bool frequencyIslanding = false;
            bool angleBasedIslanding = false;

            // When no frequency input arrives in the frame, no check runs. Every PMU keeps its
            // previous Island value and the three summary flags publish 0.
            if (frequencies.Any())
            {
                // Determine a common reference frequency for this frame using a median of the collected frequencies
                double referenceFrequency = frequencies.Median().First();

                // Set default reference frequency if none specified
                if (double.IsNaN(referenceFrequency))
                    referenceFrequency = 60.0D;

                // Update historical record of reference frequency for bookkeeping
                m_referenceFrequency.Add(referenceFrequency);

                // Update last reference frequency for status display
                m_lastReferenceFrequency = referenceFrequency;

                // Retrieve current set of reference frequencies
                double[] referenceFrequencies = m_referenceFrequency.ToArray();

                // Run the islanding check on all configured PMUs until no new islands are detected
                for (int identify = 0; identify < MaxIslands; identify++)
                {
                    // Calculate the median reference frequency for a PMU with the current pass identifier
                    if (identify > 0)
                        referenceFrequencies = GetMedian(m_islandingCheck.Where(item => item.Island == identify).Select(v => v.Frequency)).ToArray();

                    // Compute the islanding status for each PMU
                    foreach (IslandingPMU item in m_islandingCheck)
                    {
                        bool frequencyIsland = false;
                        bool angleBasedIsland = false;
                        double[] angleDifferences = null;

                        // Only pass 0 resets Island and allocates angle differences. Later passes
                        // pass a null array, so angle results are only recorded on the first pass.
                        if (identify == 0)
                        {
                            // Make sure the base island for the PMU is cleared
                            item.Island = 0;

                            // The angle based check cannot identify multiple islands
                            angleDifferences = new double[m_islandingCheck.Count];

                            for (int i = 0; i < m_islandingCheck.Count; i++)
                                angleDifferences[i] = double.NaN;
                        }

                        // A PMU takes part in pass n only if it reached island n in earlier
                        // passes. For example, a PMU never flagged stays at 0 and is skipped from
                        // pass 1 on.
                        if (identify <= item.Island)
                        {
                            // A PMU moves to the next island only when both the frequency and the
                            // angle checks flag it.
                            bool Increment(bool a, bool b) => a && b;

                            // Get all PMUs that are already considered to be islanded to compute the islanding condition
                            IEnumerable<IslandingPMU> islanded = m_islandingCheck.Where(item => item.Island >= identify);

                            // Compute if this PMU is considered to be islanding by running the check
                            item.IsValidResult = item.ComputeIsland(referenceFrequencies, islanded, angleDifferences, out double deltaFrequency, out frequencyIsland, out angleBasedIsland);

                            // Invalid results neither move the PMU nor raise the summary flags.
                            if (item.IsValidResult)
                            {
                                // Update Island index
                                item.Island += Increment(frequencyIsland, angleBasedIsland) ? 1 : 0;

                                frequencyIslanding |= frequencyIsland;
                                angleBasedIslanding |= angleBasedIsland;
                            }

                            // For the first pass, need to populate some additional properties to be exposed via commands
                            if (identify == 0)
                            {
                                item.LastDeltaFrequency = deltaFrequency;
                                item.LastAngleDifferences = angleDifferences;
                                item.IsFrequencyIslanding = frequencyIsland;
                                item.IsAngleIslanding = angleBasedIsland;
                            }
                        }
                    }
                }
            }

            // Update PMU islanding indices based on consensus simplification so that looking for islands of 2 actually means that it is standalone
            m_islandingCheck
                .GroupBy(pmu => pmu.Island)
                .OrderByDescending(d => d.Count())
                .Select((PMUs, Island) => new { PMUs, Island })
                .SelectMany(grouping => grouping.PMUs, (grouping, PMU) => new { PMU, grouping.Island })
                .ToList()
                .ForEach(mapping => mapping.PMU.Island = mapping.Island);

            // We'll send the indicators along with the frame
            IMeasurement[] outputMeasurements = OutputMeasurements;

            List<IMeasurement> computedMeasurements = new List<IMeasurement>(3) {
                // Update alarm state based on whether both frequency and angle-difference based islanding have occurred
                Measurement.Clone(outputMeasurements[(int)Output.IslandingAlarm], frequencyIslanding && angleBasedIslanding ? 1 : 0, frame.Timestamp),

                // Update output to indicate whether frequency islanding was detected
                Measurement.Clone(outputMeasurements[(int)Output.FrequencyBasedIslanding], frequencyIslanding ? 1 : 0, frame.Timestamp),

                // Update output to indicate whether angle islanding was detected
                Measurement.Clone(outputMeasurements[(int)Output.AngleBasedIslanding], angleBasedIslanding ? 1 : 0, frame.Timestamp)
            };

            // Update PMU islanding index for which ever islanding indicators indicate that islanding has occurred for PMU valid for comparison
            computedMeasurements.AddRange(
                m_islandingCheck
                    .Where(pmu => pmu.IsValidResult && !(pmu.OutputMeasurementIndex < 0))
                    .Select(pmu => Measurement.Clone(outputMeasurements[pmu.OutputMeasurementIndex], pmu.Island, frame.Timestamp))
            );

            // We publish our measurements
            OnNewMeasurements(computedMeasurements);
        }

        /// <summary>
        /// Takes a per-position median across several value sequences. The output stops at the
        /// shortest sequence. For example, sequences of lengths 5, 3 and 4 give 3 medians.
        /// </summary>
        private IEnumerable<double> GetMedian(IEnumerable<IEnumerable<double>> values)
        {
            // When there are no sequences, DefaultIfEmpty supplies one empty sequence, so MoveNext
            // fails at once and nothing is yielded. Without it, All over an empty list would be
            // true every time, and the loop would never end.
            List<IEnumerator<double>> enumerators = values
                .DefaultIfEmpty([])
                .Select(item => item.GetEnumerator())
                .ToList();

            while (enumerators.All(item => item.MoveNext()))
                yield return enumerators.Select(item => item.Current).Median().First();
        }

        internal static string GetOutputTag(string deviceName, string type) =>
            $"{deviceName}!{type}".ToUpperInvariant();

        #endregion

        #region [ Enumerations ]

        private enum Output
        {
            IslandingAlarm,
            FrequencyBasedIslanding,
            AngleBasedIslanding,
            /// <summary>
            /// Index of the first Island output. Each PMU uses its own OutputMeasurementIndex
            /// instead of this value.
            /// </summary>
            Island // Output index recalculated per PMU
        }

        #endregion
    }
}
