/*
 * Holds a sample's execution log in memory and round-trips it through XML. The root element
 * ExecutionLog carries client id, sample id, method name and final state as attributes, and each
 * line becomes an Entry child with time and level attributes and the message as text. WriteToXml
 * produces exactly the shape ReadFromXmlDocument parses, and ExecutionLogEntry values cannot
 * change after construction.
 */
namespace Telbezo.Palplus.SampleLibrary.DtoImplementation
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml;

    /// <summary>
    /// One line of an execution log.
    /// </summary>
    public class ExecutionLogEntry
    {
        /// <summary>
        /// Creates a line.
        /// </summary>
        public ExecutionLogEntry(DateTime time, string level, string message)
        {
            this.Time = time;
            this.Level = level;
            this.Message = message;
        }

        /// <summary>When it was written.</summary>
        public DateTime Time { get; private set; }

        /// <summary>Info, Warn, Error or Debug.</summary>
        public string Level { get; private set; }

        /// <summary>The text.</summary>
        public string Message { get; private set; }
    }

    /// <summary>
    /// A sample's stored execution log (the XML file the execution logger writes).
    /// </summary>
    public class ExecutionLogData : IExecutionLogData
    {
        /// <summary>
        /// Shared by reader and writer; changing either name makes logs written with the old name
        /// fail the root check or lose their entries on reading.
        /// </summary>
        private const string RootElement = "ExecutionLog";
        private const string EntryElement = "Entry";

        /// <summary>
        /// Creates an empty log.
        /// </summary>
        public ExecutionLogData()
        {
            // Entries has a private setter, so callers fill this list rather than replacing it,
            // and ReadFromXmlDocument adds to it directly.
            this.Entries = new List<ExecutionLogEntry>();
        }

        /// <summary>Client id.</summary>
        public string ClientId { get; set; }

        /// <summary>Sample id.</summary>
        public string SampleId { get; set; }

        /// <summary>Method name.</summary>
        public string MethodName { get; set; }

        /// <summary>The state the sample ended in.</summary>
        public string FinalState { get; set; }

        /// <summary>The lines.</summary>
        public IList<ExecutionLogEntry> Entries { get; private set; }

        /// <summary>
        /// Reads a log written by WriteToXml.
        /// </summary>
        public static IExecutionLogData ReadFromXmlDocument(XmlReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            var document = new XmlDocument();
            // Load reads the whole input and throws XmlException on malformed XML before any field
            // is set.
            document.Load(reader);
            var root = document.DocumentElement;
            if (root == null || root.Name != RootElement)
            {
                throw new XmlException("Not an execution log.");
            }

            // GetAttribute returns an empty string for a missing attribute, so absent ids come
            // back as empty, never null; a null written by WriteToXml therefore also reads back as
            // empty.
            var data = new ExecutionLogData
            {
                ClientId = root.GetAttribute("clientId"),
                SampleId = root.GetAttribute("sampleId"),
                MethodName = root.GetAttribute("methodName"),
                FinalState = root.GetAttribute("state")
            };
            // GetElementsByTagName matches Entry elements at any depth below the root, in document
            // order.
            foreach (XmlElement entry in root.GetElementsByTagName(EntryElement))
            {
                // The "o" format written by WriteToXml plus RoundtripKind restores the
                // DateTimeKind as well as the ticks; a missing time attribute gives an empty
                // string and Parse throws FormatException.
                var time = DateTime.Parse(entry.GetAttribute("time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                // InnerText concatenates all text below the entry, which is the escaped message
                // text that WriteString wrote.
                data.Entries.Add(new ExecutionLogEntry(time, entry.GetAttribute("level"), entry.InnerText));
            }
            return data;
        }

        /// <summary>
        /// Writes the log as XML.
        /// </summary>
        public void WriteToXml(XmlWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteStartDocument();
            writer.WriteStartElement(RootElement);
            // Null properties are written as empty attributes, which is why they read back as
            // empty strings.
            writer.WriteAttributeString("clientId", this.ClientId ?? string.Empty);
            writer.WriteAttributeString("sampleId", this.SampleId ?? string.Empty);
            writer.WriteAttributeString("methodName", this.MethodName ?? string.Empty);
            writer.WriteAttributeString("state", this.FinalState ?? string.Empty);
            foreach (var entry in this.Entries)
            {
                writer.WriteStartElement(EntryElement);
                // Round-trip format keeps full precision and the kind marker so
                // ReadFromXmlDocument restores the same value.
                writer.WriteAttributeString("time", entry.Time.ToString("o", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("level", entry.Level);
                // WriteString escapes markup characters such as & and <, so any message text
                // survives the round trip.
                writer.WriteString(entry.Message);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            // Closes the document after the root element has been ended.
            writer.WriteEndDocument();
        }
    }
}
