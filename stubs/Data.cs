// Stand-in for GSF.Configuration, GSF.Data and GSF.Data.Model: the connection-string parser and
// the configuration database on SQLite. Not the GSF code; written from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace GSF.Configuration
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    public class ConnectionStringParser<TAttribute> where TAttribute : Attribute
    {
        /// <summary>
        /// Sets each property of <paramref name="target"/> marked with <typeparamref name="TAttribute"/>
        /// from the pair named like the property or its [SettingName], else from its [DefaultValue].
        /// </summary>
        /// <exception cref="ArgumentException">A key without a default value is missing.</exception>
        public void ParseConnectionString(string connectionString, object target)
        {
            Dictionary<string, string> settings = connectionString.ParseKeyValuePairs(';', '=', '{', '}', true);

            foreach (PropertyInfo property in target.GetType().GetProperties().Where(property => property.IsDefined(typeof(TAttribute))))
            {
                string name = property.GetCustomAttribute<SettingNameAttribute>()?.Name;

                if ((name is not null && settings.TryGetValue(name, out string text)) || settings.TryGetValue(property.Name, out text))
                    property.SetValue(target, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(null, CultureInfo.InvariantCulture, text));
                else if (property.GetCustomAttribute<DefaultValueAttribute>() is DefaultValueAttribute defaultValue)
                    property.SetValue(target, defaultValue.Value);
                else
                    throw new ArgumentException($"Required connection string parameter \"{name ?? property.Name}\" is missing.");
            }
        }
    }
}

namespace GSF.Data
{
    public static class DataRowExtensions
    {
        /// <summary>Gets the field as <typeparamref name="T"/>; DBNull gives the default.</summary>
        public static T ConvertField<T>(this DataRow row, string field) => row[field] switch
        {
            DBNull => default,
            T value => value,
            object value => (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFrom(null, CultureInfo.InvariantCulture, value.ToString())
        };

        public static Guid ConvertGuidField(this DataRow row, string field) => row.ConvertField<Guid>(field);
    }

    /// <summary>An open connection to the SQLite database that the host sets for a settings category.</summary>
    public class AdoDataConnection : IDisposable
    {
        /// <summary>Connection strings by settings category, set by the host.</summary>
        public static Dictionary<string, string> ConnectionStrings { get; } = [];

        public AdoDataConnection(string settingsCategory)
        {
            Connection = new SqliteConnection(ConnectionStrings[settingsCategory]);
            Connection.Open();
        }

        public SqliteConnection Connection { get; }

        /// <summary>Runs <paramref name="sql"/> with its values bound to @p0, @p1, ….</summary>
        public object ExecuteScalar(string sql, params object[] parameters)
        {
            using SqliteCommand command = new(sql, Connection);

            for (int i = 0; i < parameters.Length; i++)
                command.Parameters.AddWithValue($"@p{i}", parameters[i] ?? DBNull.Value);

            return command.ExecuteScalar();
        }

        public void Dispose() => Connection.Dispose();
    }
}

namespace GSF.Data.Model
{
    /// <summary>Reads the records of the table named like <typeparamref name="T"/>.</summary>
    public class TableOperations<T>(GSF.Data.AdoDataConnection connection) where T : new()
    {
        public IEnumerable<T> QueryRecords()
        {
            using SqliteCommand command = new($"SELECT * FROM {typeof(T).Name}", connection.Connection);
            using SqliteDataReader reader = command.ExecuteReader();
            List<T> records = [];

            while (reader.Read())
            {
                T record = new();

                foreach (PropertyInfo property in typeof(T).GetProperties())
                    property.SetValue(record, Convert.ChangeType(reader[property.Name], property.PropertyType, CultureInfo.InvariantCulture));

                records.Add(record);
            }

            return records;
        }
    }
}
