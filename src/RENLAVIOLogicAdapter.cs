using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using GSF;
using GSF.Configuration;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using Measurement = GSF.TimeSeries.Measurement;

namespace IslandingDetection;

/// <summary>
/// RENLAVIOLogicAdapter determines the Status of a PMU. 
/// Monitored Measurements: Frequency, Voltage Magnitude.
/// Output Measurements: 1] Status (Valid, Invalid), 2] Frequency Alarms [STATUS, EVENT], 3] Voltage Alarms [STATUS, EVENT].
/// </summary>
[Description("RENLAVIO Alarm Logic: Determines Status of a PMU based on voltage and frequency and applies alarm/warnings to voltage magnitude, phase and frequency.")]
public class RENLAVIOLogicAdapter : ActionAdapterBase
{
    #region [ Members ]

    // Nested Types
    private enum Output : int
    {
        /// <summary>
        /// The enum values are offsets into OutputMeasurements. Status is always output 0, and
        /// alarm pairs begin at AlarmStatus.
        /// </summary>
        Status, 
        AlarmStatus, 
        AlarmEvent
    }

    private class ThresholdDefinition
    {
        [ConnectionStringParameter]
        public double Min { get; set; }

        [ConnectionStringParameter]
        public double Max { get; set; }

        [ConnectionStringParameter]
        public double Delay { get; set; }

        public ThresholdDefinition(string definition)
        {
            // Keys are matched to the Min, Max and Delay properties, for example "min=49.8;
            // max=50.2; delay=1".
            new ConnectionStringParser<ConnectionStringParameterAttribute>().ParseConnectionString(definition, this);
        }
    }
    
    // This class represents a collection of filters (thresholds) for a particular signal.
    private class Threshold
    {
        public Threshold(ThresholdDefinition definition)
        {
            Min = definition.Min;
            Max = definition.Max;
            // Delay is configured in seconds.
            Delay = TimeSpan.FromSeconds(definition.Delay);
        }

        public Threshold(string definition) : this(new ThresholdDefinition(definition))
        { }

        public double Min { get; }

        public double Max { get; }

        public TimeSpan Delay { get; }

        public Ticks? Trigger { get; private set; }

        public Ticks LastUpdate { get; private set; }

        // This flag indicates if the alarm was raised. (Valid threshold for more than the delay)
        public bool IsAlarmRaised => Trigger is not null && TimeSinceTrigger >= Delay;

        // The time difference between when the alarm was trigreed and when it was last updated.
        private TimeSpan TimeSinceTrigger => LastUpdate - Trigger.GetValueOrDefault();

        /// <summary>
        /// Only the trigger is reset. LastUpdate keeps its old value, but IsAlarmRaised is false
        /// until a new trigger is set.
        /// </summary>
        public void Clear()
        {
            Trigger = null;
        }

        /// <summary>
        /// A value outside [Min, Max] sets the trigger to the time the excursion began, and a value
        /// inside clears it.
        /// </summary>
        public void Update(double value, Ticks timestamp)
        {
            LastUpdate = timestamp;

            if (value < Min || value > Max)
                Trigger ??= timestamp;
            else
                Trigger = null;
        }

        public override string ToString()
        {
            return $"min={Min}; max={Max}; Delay={Delay}; " +
                   $"Trigger={Trigger.GetValueOrDefault():yyyy-MM-dd HH:mm:ss.fffffff}; " +
                   $"{LastUpdate:yyyy-MM-dd HH:mm:ss.fffffff}";
        }
    }

    // Default value for maximum frequency.
    public const double DefaultMaximumFreq = 55.0D;

    // Default value for minimum frequency.
    public const double DefaultMinimumFreq = 45.0D;

    // Default value for minimum voltage.
    public const double DefaultMinimumVoltage = 10000.0D;

    // Default value for anti-chatter count.
    public const int DefaultAntiChatterCount = 2;

    // Default value for frequency threshold definitions.
    public const string DefaultFrequencyThresholdDefinitions = 
        "t1={min=49.8; max=50.2; delay=1}; t2={min=49.9; max=50.1; delay=300}; t3={min=49.95; max=50.05; delay=900}";

    // Default value for voltage threshold definitions.
    public const string DefaultVoltageThresholdDefinitions = 
        "t1={min=187000; max=253000; delay=30}; t2={min=198000; max=246000; delay=30}";

    // Fields
    private bool m_lastFrameStatus;
    private bool m_lastPublishedStatus;
    private int m_chatterCountdown;
    private double m_lastValidFrequency;
    private double m_lastValidVoltage;

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets or sets the minimum reasonable frequency.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(DefaultMinimumFreq)]
    [Description("Defines the minimum reasonable frequency in Hz.")]
    public double MinStatusFrequency { get; set; }

    /// <summary>
    /// Gets or sets the maximum reasonable frequency.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(DefaultMaximumFreq)]
    [Description("Defines the maximum reasonable frequency in Hz.")]
    public double MaxStatusFrequency { get; set; }

    /// <summary>
    /// Gets or sets the minimum reasonable voltage.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(DefaultMinimumVoltage)]
    [Description("Defines the minimum reasonable voltage in V.")]
    public double MinStatusVoltage { get; set; }

    /// <summary>
    /// Gets or sets the anti-chatter count for the status flag.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(DefaultAntiChatterCount)]
    [Description("Defines the minimum number of points the status has to persist for it to change the output.")]
    public int AntiChatterCount { get; set; }

    /// <summary>
    /// Gets or sets the frequency threshold definitions.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(DefaultFrequencyThresholdDefinitions)]
    [Description("Defines the minimum number of points the status has to persist for it to change the output.")]
    [SettingName("FrequencyThresholds")]
    public string FrequencyThresholdDefinitions { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the voltage threshold definitions.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(DefaultVoltageThresholdDefinitions)]
    [Description("Defines the minimum number of points the status has to persist for it to change the output.")]
    [SettingName("VoltageThresholds")]
    public string VoltageThresholdDefinitions { get; set; } = string.Empty;

    // Frequency thresholds.
    private List<Threshold> FrequencyThresholds { get; } = [];

    // Voltage thresholds.
    private List<Threshold> VoltageThresholds { get; } = [];

    /// <summary>
    /// Gets a flag that indicates if the adapter supports temporal processing.
    /// </summary>
    public override bool SupportsTemporalProcessing => false;

    /// <summary>
    /// Returns the detailed status of the adapter.
    /// </summary>
    public override string Status
    {
        get
        {
            StringBuilder status = new(base.Status);

            status.AppendLine();
            status.AppendLine("Frequency Thresholds:");
            status.AppendLine();

            foreach (Threshold threshold in FrequencyThresholds)
            {
                status.AppendLine($"    {threshold}");
            }

            status.AppendLine();
            status.AppendLine("  Voltage Thresholds:");
            status.AppendLine();

            foreach (Threshold threshold in VoltageThresholds)
            {
                status.AppendLine($"    {threshold}");
            }

            return status.ToString();
        }
    }

    // Returns the number of output measurements to be generated for the set of defined thresholds.
    private int OutputCount => 1 + (2 * FrequencyThresholds.Count) + (2 * VoltageThresholds.Count);

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Initializes <see cref="RENLAVIOLogicAdapter"/> and validates all input parameters.
    /// </summary>
    /// <exception cref="ArgumentException">Too few output measurements compared to the number of thresholds defined for this adapter</exception>
    /// <exception cref="ArgumentException">At least 2 input measurements (frequency and voltage magnitude) must be defined for this adapter</exception>
    public override void Initialize()
    {
        // Clearing first keeps a re-initialize from appending duplicate thresholds.
        FrequencyThresholds.Clear();
        VoltageThresholds.Clear();

        // Connection string values must be applied before the definitions below are parsed, since
        // those definitions come from these properties.
        new ConnectionStringParser<ConnectionStringParameterAttribute>().ParseConnectionString(ConnectionString, this);
        base.Initialize();

        FrequencyThresholds.AddRange(Parse(FrequencyThresholdDefinitions));
        VoltageThresholds.AddRange(Parse(VoltageThresholdDefinitions));

        // Every output index computed in PublishFrame must exist, or Clone would index out of
        // range.
        if (OutputMeasurements.Length < OutputCount)
            throw new ArgumentException("Too few output measurements compared to the number of thresholds defined for this adapter");

        // Input 0 is read as frequency and input 1 as voltage, so their order in the configuration
        // matters.
        if (InputMeasurementKeys.Length < 2)
            throw new ArgumentException("At least 2 input measurements (frequency and voltage magnitude) must be defined for this adapter");

        // Starting as reasonable means a first good frame publishes immediately with no settling.
        // A first bad frame starts a countdown while the published status remains false.
        m_lastFrameStatus = true;
        m_chatterCountdown = 0;
        // NaN marks that no valid value has been seen yet, so a bad frame during initial settling
        // forwards NaN to the thresholds.
        m_lastValidFrequency = double.NaN;
        m_lastValidVoltage = double.NaN;
    }

    /// <summary>
    /// Publishes a <see cref="IFrame"/> of time-aligned collection of <see cref="IMeasurement"/> values that arrived within the concentration window.
    /// </summary>
    /// <param name="frame">Frame of measurements to be processed.</param>
    /// <param name="index">Index of the frame within a second ranging from zero to frames per second - 1.</param>
    protected override void PublishFrame(IFrame frame, int index)
    {
        double frequency = double.NaN;
        double voltage = double.NaN;

        if (frame.Measurements.TryGetValue(InputMeasurementKeys[0], out IMeasurement? measurement))
            frequency = measurement.AdjustedValue;

        if (frame.Measurements.TryGetValue(InputMeasurementKeys[1], out measurement))
            voltage = measurement.AdjustedValue;

        // Determine if current frame is reasonable.
        bool isCurrentFrameReasonable = 
            MinStatusFrequency < frequency && frequency < MaxStatusFrequency && 
            MinStatusVoltage < voltage;

        // Latch current frame status if status has changed.
        if (isCurrentFrameReasonable != m_lastFrameStatus)
            m_chatterCountdown = AntiChatterCount;
        else if (m_chatterCountdown > 0)
            m_chatterCountdown--;

        // While the countdown is above zero the published status stays at its previous value. With
        // AntiChatterCount=2, a flip arms the countdown at 2, the next matching frame takes it to
        // 1, and the new status is published on the third consecutive frame. A flip back in the
        // meantime re-arms it at 2.
        bool statusSettling = m_chatterCountdown > 0;

        bool isCurrentStatusReasonable = statusSettling ? m_lastPublishedStatus : isCurrentFrameReasonable;
        // Only a frame that is both unreasonable and still settling gets the last valid value.
        // Once settled, an unreasonable value passes through, but its thresholds are cleared
        // anyway because the status is then false.
        double outputFrequency = isCurrentFrameReasonable || !statusSettling ? frequency : m_lastValidFrequency;
        double outputVoltage = isCurrentFrameReasonable || !statusSettling ? voltage : m_lastValidVoltage;

        List<IMeasurement> outputMeasurements =
        [
            Measurement.Clone(OutputMeasurements[(int)Output.Status], isCurrentStatusReasonable ? 1.0D : 0.0D, frame.Timestamp)
        ];

        // The frequency pairs start right after the single Status output. With 3 frequency
        // thresholds, frequency uses outputs 1..6 and voltage starts at 7.
        int offset = (int)Output.AlarmStatus;
        int voltageOffset = offset + FrequencyThresholds.Count * 2;

        outputMeasurements.AddRange(ProcessThresholds(FrequencyThresholds, offset, isCurrentStatusReasonable, outputFrequency, frame.Timestamp));
        outputMeasurements.AddRange(ProcessThresholds(VoltageThresholds, voltageOffset, isCurrentStatusReasonable, outputVoltage, frame.Timestamp));
        OnNewMeasurements(outputMeasurements);

        // These are stored after publishing so the next frame compares against this frame's raw
        // and published states.
        m_lastFrameStatus = isCurrentFrameReasonable;
        m_lastPublishedStatus = isCurrentStatusReasonable;

        // Only reasonable frames refresh the values substituted during settling.
        if (!isCurrentFrameReasonable) 
            return;

        m_lastValidFrequency = frequency;
        m_lastValidVoltage = voltage;
    }

    private IEnumerable<IMeasurement> ProcessThresholds(List<Threshold> thresholds, int outputMeasurementOffset, bool status, double value, Ticks timestamp)
    {
        int offset = outputMeasurementOffset;
        bool suppressed = false;

        foreach (Threshold threshold in thresholds)
        {
            // This is captured before the update so that a change can be detected for the event
            // output.
            bool wasRaised = threshold.IsAlarmRaised;

            // Thresholds are evaluated only while the published status is reasonable. An
            // unreasonable status resets all of them.
            if (status && !suppressed)
            {
                threshold.Update(value, timestamp);
            }
            else
            {
                threshold.Clear();
            }

            bool isRaised = threshold.IsAlarmRaised;

            // After one threshold raises, every later threshold in the list is cleared instead of
            // updated. List order therefore decides which alarm wins.
            suppressed |= isRaised;

            yield return Measurement.Clone(OutputMeasurements[offset], isRaised ? 1.0D : 0.0D, timestamp);

            // The event output is emitted only on a raised/cleared transition, while the status
            // output is emitted on every frame.
            if (isRaised != wasRaised)
                yield return Measurement.Clone(OutputMeasurements[offset + 1], isRaised ? 1.0D : 0.0D, timestamp);

            offset += 2;
        }
    }

    /// <summary>
    /// Definitions are ordered by key as strings, so "t10" sorts before "t2". That order fixes both
    /// output positions and suppression precedence.
    /// </summary>
    private static IEnumerable<Threshold> Parse(string thresholdDefinitions) => 
        thresholdDefinitions
            .ParseKeyValuePairs(';', '=', '{', '}', true)
            .OrderBy(kvp => kvp.Key)
            .Select(kvp => kvp.Value)
            .Select(definition => new Threshold(definition));

    #endregion
}
