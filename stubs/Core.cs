// Stand-in for the GSF core library: Ticks, the key/value parser and the collection helpers
// that src/ calls. Not the GSF code; written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GSF
{
    /// <summary>A point in time as 100-nanosecond ticks since 0001-01-01 UTC.</summary>
    public readonly struct Ticks(long value) : IFormattable
    {
        public readonly long Value = value;

        public static implicit operator Ticks(long value) => new(value);
        public static implicit operator long(Ticks ticks) => ticks.Value;
        public static implicit operator Ticks(DateTime value) => new(value.Ticks);
        public static implicit operator DateTime(Ticks ticks) => new(ticks.Value, DateTimeKind.Utc);
        public static TimeSpan operator -(Ticks left, Ticks right) => new(left.Value - right.Value);

        public string ToString(string format, IFormatProvider formatProvider) => ((DateTime)this).ToString(format, formatProvider);
        public override string ToString() => ((DateTime)this).ToString("o");
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Splits "key=value; key={nested; value}" into pairs, keys case-insensitive; a value in
        /// start/end delimiters may hold parameter delimiters and nested pairs.
        /// </summary>
        public static Dictionary<string, string> ParseKeyValuePairs(this string value, char parameterDelimiter, char keyValueDelimiter, char startValueDelimiter, char endValueDelimiter, bool ignoreDuplicateKeys)
        {
            Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);
            List<string> parameters = [];
            StringBuilder parameter = new();
            int depth = 0;

            foreach (char c in value ?? string.Empty)
            {
                if (c == startValueDelimiter)
                    depth++;
                else if (c == endValueDelimiter)
                    depth--;

                if (c == parameterDelimiter && depth == 0)
                {
                    parameters.Add(parameter.ToString());
                    parameter.Clear();
                }
                else
                {
                    parameter.Append(c);
                }
            }

            parameters.Add(parameter.ToString());

            foreach (string item in parameters.Where(item => item.Contains(keyValueDelimiter)))
            {
                int index = item.IndexOf(keyValueDelimiter);
                string key = item[..index].Trim();
                string text = item[(index + 1)..].Trim();

                if (text.Length > 1 && text[0] == startValueDelimiter && text[^1] == endValueDelimiter)
                    text = text[1..^1].Trim();

                if (ignoreDuplicateKeys)
                    pairs[key] = text;
                else
                    pairs.Add(key, text);
            }

            return pairs;
        }
    }
}

namespace GSF.Collections
{
    /// <summary>Keeps the last <c>size</c> items, enumerated oldest first.</summary>
    public class RollingWindow<T>(int size) : IEnumerable<T>
    {
        private readonly Queue<T> m_items = new();

        public void Add(T item)
        {
            m_items.Enqueue(item);

            while (m_items.Count > size)
                m_items.Dequeue();
        }

        public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class CollectionExtensions
    {
        /// <summary>The middle value of the sorted sequence, or its two middle values when the count is even.</summary>
        public static IEnumerable<T> Median<T>(this IEnumerable<T> source)
        {
            T[] sorted = source.Order().ToArray();
            return sorted.Skip((sorted.Length - 1) / 2).Take(2 - sorted.Length % 2);
        }

        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
        {
            if (!dictionary.TryGetValue(key, out TValue value))
                dictionary.Add(key, value = valueFactory(key));

            return value;
        }
    }
}

namespace GSF.Diagnostics
{
    public enum MessageLevel
    {
        Info,
        Warning
    }
}

namespace GSF.Units.EE
{
    public enum SignalType
    {
        FREQ,
        DPHA,
        VPHM,
        FLAG,
        ALOG
    }

    public enum SignalKind
    {
        Calculation
    }

    public static class SignalReference
    {
        /// <summary>Gives the signal reference "ACRONYM-CV" of a calculated value.</summary>
        public static string ToString(string acronym, SignalKind kind) =>
            $"{acronym}-{(kind == SignalKind.Calculation ? "CV" : kind.ToString())}";
    }
}
