// Stand-in for the metadata helpers that adapters use to provision their own output measurements
// in the configuration database. Not the GSF code; written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GSF.Data;
using GSF.TimeSeries.Adapters;
using GSF.Units.EE;

namespace PhasorProtocolAdapters
{
    public record MeasurementRecord(Guid SignalID);

    public static class MetadataHelpers
    {
        /// <summary>Finds or creates the device named <c>string.Format(template, adapter.Name)</c> and returns its ID.</summary>
        public static int GetParentDevice(this ActionAdapterBase adapter, string template)
        {
            string acronym = string.Format(template, adapter.Name);
            using AdoDataConnection connection = new("systemSettings");

            return Convert.ToInt32(
                connection.ExecuteScalar("SELECT ID FROM Device WHERE Acronym = @p0", acronym) ??
                connection.ExecuteScalar("INSERT INTO Device(Acronym, Name) VALUES(@p0, @p0) RETURNING ID", acronym));
        }

        /// <summary>Inserts a measurement, which the database gives a new SignalID.</summary>
        public static MeasurementRecord GetMeasurementRecord(this ActionAdapterBase adapter, int deviceID, string pointTag, string alternateTag, string signalReference, string description, SignalType signalType, string historian)
        {
            using AdoDataConnection connection = new("systemSettings");

            return new MeasurementRecord(Guid.Parse((string)connection.ExecuteScalar(
                "INSERT INTO Measurement(DeviceID, PointTag, AlternateTag, SignalReference, Description, SignalType, Historian) " +
                "VALUES(@p0, @p1, @p2, @p3, @p4, @p5, @p6) RETURNING SignalID",
                deviceID, pointTag, alternateTag, signalReference, description, signalType.ToString(), historian)));
        }

        /// <summary>
        /// Checks that every signal stands in the adapter's DataSource table, waiting on the handle
        /// (set when the host hands over a new DataSource) up to <paramref name="attempts"/> times.
        /// </summary>
        public static bool WaitForSignalsToLoad(this ActionAdapterBase adapter, ManualResetEventSlim waitHandle, IEnumerable<Guid> signalIDs, int timeout, int attempts, string tableName)
        {
            for (int attempt = 0; ; attempt++)
            {
                waitHandle.Reset();

                HashSet<Guid> loaded = [.. adapter.DataSource.Tables[tableName].Select().Select(row => row.ConvertGuidField("SignalID"))];

                if (signalIDs.All(loaded.Contains))
                    return true;

                if (attempt == attempts)
                    return false;

                waitHandle.Wait(timeout);
            }
        }

        public static string ElapsedWaitTimeString(int timeout, int attempts) => $"{timeout * attempts / 1000.0D:0.###} seconds";
    }
}
