// Stand-in for GSF.TimeSeries, GSF.TimeSeries.Adapters and GSF.TimeSeries.Model: measurements,
// frames and the adapter base that a host loads. Not the GSF code; written from its callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GSF.Data;
using GSF.Diagnostics;
using GSF.Units.EE;

namespace GSF.TimeSeries
{
    /// <summary>The one key of a signal, shared by every measurement of it.</summary>
    public class MeasurementKey
    {
        private static readonly ConcurrentDictionary<Guid, MeasurementKey> s_keys = new();

        private MeasurementKey(Guid signalID) => SignalID = signalID;

        public Guid SignalID { get; }

        /// <summary>The point number of the "SOURCE:ID" identifier.</summary>
        public ulong ID { get; private set; }

        public MeasurementMetadata Metadata { get; private set; }

        /// <summary>
        /// A signal ID not yet registered gives null in this stub, where GSF gives
        /// MeasurementKey.Undefined.
        /// </summary>
        public static MeasurementKey LookUpBySignalID(Guid signalID) => s_keys.GetValueOrDefault(signalID);

        /// <summary>Registers the signal of an ActiveMeasurements row, updating a key already known.</summary>
        public static MeasurementKey CreateOrUpdate(Guid signalID, string id, string pointTag)
        {
            MeasurementKey key = s_keys.GetOrAdd(signalID, _ => new MeasurementKey(signalID));
            key.ID = ulong.Parse(id[(id.IndexOf(':') + 1)..]);
            key.Metadata = new MeasurementMetadata(key, pointTag);
            return key;
        }

        public override string ToString() => Metadata.TagName;
    }

    public record MeasurementMetadata(MeasurementKey Key, string TagName);

    public interface IMeasurement
    {
        MeasurementMetadata Metadata { get; }
        MeasurementKey Key { get; }
        double Value { get; }
        double AdjustedValue { get; }
        Ticks Timestamp { get; }
    }

    public class Measurement : IMeasurement
    {
        public MeasurementMetadata Metadata { get; set; }
        public MeasurementKey Key => Metadata.Key;
        public double Value { get; set; }
        /// <summary>
        /// In this stub AdjustedValue is the raw Value, where GSF's Measurement applies its
        /// multiplier and adder.
        /// </summary>
        public double AdjustedValue => Value;
        public Ticks Timestamp { get; set; }

        public static Measurement Clone(IMeasurement measurement, double value, Ticks timestamp) =>
            new() { Metadata = measurement.Metadata, Value = value, Timestamp = timestamp };
    }

    public interface IFrame
    {
        Ticks Timestamp { get; }
        IDictionary<MeasurementKey, IMeasurement> Measurements { get; }
    }

    public class Frame(Ticks timestamp) : IFrame
    {
        public Ticks Timestamp { get; } = timestamp;
        public IDictionary<MeasurementKey, IMeasurement> Measurements { get; } = new Dictionary<MeasurementKey, IMeasurement>();
    }
}

namespace GSF.TimeSeries.Adapters
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ConnectionStringParameterAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Method)]
    public class AdapterCommandAttribute(string description) : Attribute
    {
        public string Description { get; } = description;
    }

    /// <summary>
    /// An adapter that the host feeds with measurements, concentrated into frames by timestamp.
    /// </summary>
    public abstract class ActionAdapterBase : IDisposable
    {
        private DataSet m_dataSource;

        public string Name { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>The configuration; setting it registers the key of every ActiveMeasurements row.</summary>
        public virtual DataSet DataSource
        {
            get => m_dataSource;
            set
            {
                m_dataSource = value;

                foreach (DataRow row in value.Tables["ActiveMeasurements"].Rows)
                    MeasurementKey.CreateOrUpdate(row.ConvertGuidField("SignalID"), row.ConvertField<string>("ID"), row.ConvertField<string>("PointTag"));
            }
        }

        public MeasurementKey[] InputMeasurementKeys { get; set; } = [];

        public SignalType[] InputMeasurementKeyTypes { get; set; } = [];

        public IMeasurement[] OutputMeasurements { get; set; } = [];

        public int FramesPerSecond { get; set; }

        public virtual bool SupportsTemporalProcessing => false;

        public virtual string Status =>
            $"       Adapter name: {Name}{Environment.NewLine}" +
            $"  Input measurements: {InputMeasurementKeys.Length}{Environment.NewLine}" +
            $" Output measurements: {OutputMeasurements.Length}{Environment.NewLine}" +
            $"   Frames per second: {FramesPerSecond}{Environment.NewLine}";

        public event Action<MessageLevel, string> StatusMessage;

        public event Action<ICollection<IMeasurement>> NewMeasurements;

        public event Action ConfigurationChanged;

        /// <summary>
        /// Reads inputMeasurementKeys, outputMeasurements (lists of IDs such as PPA:3, SignalIDs or
        /// point tags of ActiveMeasurements) and framesPerSecond (30 when missing).
        /// </summary>
        public virtual void Initialize()
        {
            Dictionary<string, string> settings = ConnectionString.ParseKeyValuePairs(';', '=', '{', '}', true);
            DataRow[] inputs = FindRows(settings.GetValueOrDefault("inputMeasurementKeys"));

            InputMeasurementKeys = [.. inputs.Select(row => MeasurementKey.LookUpBySignalID(row.ConvertGuidField("SignalID")))];
            InputMeasurementKeyTypes = [.. inputs.Select(row => Enum.Parse<SignalType>(row.ConvertField<string>("SignalType")))];
            OutputMeasurements = [.. FindRows(settings.GetValueOrDefault("outputMeasurements"))
                .Select(row => new Measurement { Metadata = MeasurementKey.LookUpBySignalID(row.ConvertGuidField("SignalID")).Metadata })];
            FramesPerSecond = int.Parse(settings.GetValueOrDefault("framesPerSecond", "30"));
        }

        /// <summary>Sorts the measurements of the inputs into frames by timestamp and publishes them in timestamp order.</summary>
        public void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
        {
            // This stub publishes at once, on the caller's thread, and only from the measurements
            // of this one call, sorted by timestamp; GSF's concentrator collects measurements and
            // publishes frames on its own thread after a lag time.
            foreach (IGrouping<long, IMeasurement> group in measurements.Where(measurement => InputMeasurementKeys.Contains(measurement.Key)).GroupBy(measurement => (long)measurement.Timestamp).OrderBy(group => group.Key))
            {
                Frame frame = new(group.Key);

                foreach (IMeasurement measurement in group)
                    frame.Measurements[measurement.Key] = measurement;

                PublishFrame(frame, (int)(group.Key % TimeSpan.TicksPerSecond * FramesPerSecond / TimeSpan.TicksPerSecond));
            }
        }

        protected abstract void PublishFrame(IFrame frame, int index);

        protected void OnNewMeasurements(ICollection<IMeasurement> measurements) => NewMeasurements?.Invoke(measurements);

        protected void OnStatusMessage(MessageLevel level, string status) => StatusMessage?.Invoke(level, status);

        protected void OnConfigurationChanged() => ConfigurationChanged?.Invoke();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The base Dispose does nothing in this stub, where GSF's adapter base releases its own
        /// resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        private DataRow[] FindRows(string list)
        {
            DataRow[] rows = DataSource.Tables["ActiveMeasurements"].Select();

            return [.. (list ?? string.Empty).Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(item => rows.FirstOrDefault(row =>
                    item == row.ConvertField<string>("ID") || item == row.ConvertField<string>("PointTag") ||
                    (Guid.TryParse(item, out Guid signalID) && signalID == row.ConvertGuidField("SignalID")))
                    ?? throw new ArgumentException($"Measurement \"{item}\" is not in ActiveMeasurements."))];
        }
    }

    /// <summary>An action adapter that computes new measurements from its inputs.</summary>
    public abstract class CalculatedMeasurementBase : ActionAdapterBase;
}

namespace GSF.TimeSeries.Model
{
    public class Device
    {
        public int ID { get; set; }
        public string Acronym { get; set; }
    }
}
