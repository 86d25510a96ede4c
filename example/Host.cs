// The example host: does the part of the time-series host that loads the adapters, and no more.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GSF;
using GSF.Data;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using Microsoft.Data.Sqlite;

namespace Example;

public sealed class Host : IDisposable
{
    // Keeps the in-memory configuration database alive while the host runs
    private readonly SqliteConnection m_database;

    /// <summary>
    /// Builds a fresh configuration database from the shipped schema and <paramref name="configSql"/>,
    /// and creates the adapter of type <paramref name="adapterType"/> with its DataSource.
    /// </summary>
    public Host(string configSql, string adapterType, string name, string connectionString, Action<string> print)
    {
        string databaseConnectionString = $"Data Source=config-{Guid.NewGuid()};Mode=Memory;Cache=Shared";
        AdoDataConnection.ConnectionStrings["systemSettings"] = databaseConnectionString;
        m_database = new SqliteConnection(databaseConnectionString);
        m_database.Open();

        using (SqliteCommand command = new(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")) + configSql, m_database))
            command.ExecuteNonQuery();

        Adapter = (ActionAdapterBase)Activator.CreateInstance(typeof(IslandingDetection.IslandingDetection).Assembly.GetType(adapterType, true));
        Adapter.Name = name;
        Adapter.ConnectionString = connectionString;
        Adapter.StatusMessage += (level, message) => print($"[{level}] {message}");
        Adapter.ConfigurationChanged += () => Adapter.DataSource = LoadDataSource();
        Adapter.NewMeasurements += measurements =>
        {
            Published.AddRange(measurements);

            foreach (IMeasurement measurement in measurements)
                print(string.Create(CultureInfo.InvariantCulture, $"{(DateTime)measurement.Timestamp:yyyy-MM-ddTHH:mm:ss.fffZ},{measurement.Key},{measurement.Value}"));
        };
        Adapter.DataSource = LoadDataSource();
    }

    public ActionAdapterBase Adapter { get; }

    /// <summary>Every measurement that the adapter has published.</summary>
    public List<IMeasurement> Published { get; } = [];

    /// <summary>
    /// Queues the frames of a CSV text (header "Timestamp,&lt;point tag&gt;,…", one row a frame, an empty
    /// cell for a missing value) to the adapter.
    /// </summary>
    public void QueueFrames(IEnumerable<string> lines)
    {
        using IEnumerator<string> line = lines.GetEnumerator();
        line.MoveNext();

        DataRow[] rows = Adapter.DataSource.Tables["ActiveMeasurements"].Select();
        MeasurementKey[] keys = [.. line.Current.Split(',').Skip(1).Select(tag =>
            MeasurementKey.LookUpBySignalID(rows.Single(row => tag.Trim() == row.ConvertField<string>("PointTag")).ConvertGuidField("SignalID")))];

        while (line.MoveNext())
        {
            string[] cells = line.Current.Split(',');
            Ticks timestamp = DateTime.Parse(cells[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

            Adapter.QueueMeasurementsForProcessing(keys
                .Select((key, index) => (key, cell: cells[index + 1].Trim()))
                .Where(item => item.cell.Length > 0)
                .Select(item => new Measurement { Metadata = item.key.Metadata, Value = double.Parse(item.cell, CultureInfo.InvariantCulture), Timestamp = timestamp }));
        }
    }

    /// <summary>Runs "Status" or an [AdapterCommand] method by name, its arguments after spaces.</summary>
    public string Run(string command)
    {
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (words[0].Equals("Status", StringComparison.OrdinalIgnoreCase))
            return Adapter.Status;

        MethodInfo method = Adapter.GetType().GetMethods().SingleOrDefault(method =>
            method.IsDefined(typeof(AdapterCommandAttribute)) && method.Name.Equals(words[0], StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"\"{words[0]}\" is not a command of {Adapter.GetType().Name}.");

        return method.Invoke(Adapter, words[1..])?.ToString();
    }

    public void Dispose()
    {
        Adapter.Dispose();
        m_database.Dispose();
    }

    private DataSet LoadDataSource()
    {
        DataSet dataSource = new();
        using SqliteCommand command = new("SELECT * FROM ActiveMeasurements", m_database);
        using SqliteDataReader reader = command.ExecuteReader();
        dataSource.Tables.Add("ActiveMeasurements").Load(reader);
        return dataSource;
    }
}
