// Stand-in for the InfluxDB.Collector metrics library: points in InfluxDB line protocol, POSTed over HTTP in the background.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace InfluxDB.Collector
{
    public class CollectorConfiguration
    {
        string writeUri;

        public CollectorConfiguration WriteTo => this;

        /// <summary>
        /// This stub ignores username and password, so writes are sent without credentials.
        /// InfluxDB.Collector passes them along with each write.
        /// </summary>
        public CollectorConfiguration InfluxDB(string url, string database, string username, string password)
        {
            writeUri = url + "write?db=" + Uri.EscapeDataString(database);
            return this;
        }

        public MetricsCollector CreateCollector()
        {
            return new MetricsCollector(writeUri);
        }
    }

    public class MetricsCollector
    {
        static readonly HttpClient client = new HttpClient();
        readonly string writeUri;

        internal MetricsCollector(string writeUri)
        {
            this.writeUri = writeUri;
        }

        /// <summary>
        /// Sends one point without waiting; a failed write is dropped.
        /// </summary>
        public void Write(string measurement, IReadOnlyDictionary<string, object> fields, IReadOnlyDictionary<string, string> tags)
        {
            // This stub adds no timestamp, so the server stamps each point when it arrives.
            // InfluxDB.Collector stamps each point with the time Write was called.
            var line = Escape(measurement, ", ")
                // the protocol has no empty tag values
                + string.Concat(tags.Where(t => !string.IsNullOrEmpty(t.Value)).Select(t => "," + Escape(t.Key, ",= ") + "=" + Escape(t.Value, ",= ")))
                + " " + string.Join(",", fields.Select(f => Escape(f.Key, ",= ") + "=" + FieldValue(f.Value)));

            Task.Run(async () =>
            {
                try
                {
                    using (await client.PostAsync(writeUri, new StringContent(line)))
                    {
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        static string Escape(string text, string specials)
        {
            foreach (var c in specials)
                text = text.Replace(c.ToString(), "\\" + c);
            return text;
        }

        static string FieldValue(object value)
        {
            switch (value)
            {
                case string s:
                    return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case bool b:
                    return b ? "true" : "false";
                case float _:
                case double _:
                case decimal _:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture) + "i";
            }
        }
    }

    public static class Metrics
    {
        public static MetricsCollector Collector { get; set; }

        public static void Write(string measurement, IReadOnlyDictionary<string, object> fields, IReadOnlyDictionary<string, string> tags)
        {
            Collector?.Write(measurement, fields, tags);
        }
    }
}
