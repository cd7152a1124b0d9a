// Stand-in for the Windows event log's EventLogRecord and EventProperty, which machines other
// than Windows lack. It holds one record built from that record's event XML, as Windows exports
// it, and gives only the members that Format-ESeriesEventLog calls.
using System.Collections.Generic;
using System.Xml;

namespace System.Diagnostics.Eventing.Reader
{
    public class EventProperty
    {
        private object m_Value;

        internal EventProperty(object value)
        {
            m_Value = value;
        }

        public object Value
        {
            get { return m_Value; }
        }
    }

    public class EventLogRecord
    {
        private const string m_EventNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";

        private XmlDocument m_EventXml = new XmlDocument();
        private XmlNamespaceManager m_NamespaceManager;
        private string m_Message;
        private List<EventProperty> m_Properties = new List<EventProperty>();

        /// <summary>
        /// Windows builds records only through its event log reader; this public constructor lets
        /// callers make one from exported event XML.
        /// </summary>
        public EventLogRecord(string xml)
        {
            m_EventXml.LoadXml(xml);

            m_NamespaceManager = new XmlNamespaceManager(m_EventXml.NameTable);
            m_NamespaceManager.AddNamespace("e", m_EventNamespace);

            // The rendered message is kept apart; Windows leaves RenderingInfo out of ToXml().
            XmlNode renderingInfo = m_EventXml.SelectSingleNode("/e:Event/e:RenderingInfo", m_NamespaceManager);
            if (renderingInfo != null)
            {
                XmlNode message = renderingInfo.SelectSingleNode("e:Message", m_NamespaceManager);
                m_Message = (message == null) ? null : message.InnerText;
                renderingInfo.ParentNode.RemoveChild(renderingInfo);
            }

            foreach (XmlNode data in m_EventXml.SelectNodes("/e:Event/e:EventData/e:Data", m_NamespaceManager))
            {
                // Each value is kept as its element's text string, whereas the Windows class gives
                // values typed by the event's template.
                m_Properties.Add(new EventProperty(data.InnerText));
            }
        }

        public string ProviderName
        {
            get { return SystemValue("e:Provider/@Name"); }
        }

        public int Id
        {
            get { return Int32.Parse(SystemValue("e:EventID")); }
        }

        public byte? Level
        {
            get
            {
                String value = SystemValue("e:Level");
                return (value == null) ? (byte?)null : Byte.Parse(value);
            }
        }

        public short? Opcode
        {
            get
            {
                String value = SystemValue("e:Opcode");
                return (value == null) ? (short?)null : Int16.Parse(value);
            }
        }

        public DateTime? TimeCreated
        {
            get
            {
                String systemTime = SystemValue("e:TimeCreated/@SystemTime");
                return (systemTime == null) ? (DateTime?)null : XmlConvert.ToDateTime(systemTime, XmlDateTimeSerializationMode.Local);
            }
        }

        public string MachineName
        {
            get { return SystemValue("e:Computer"); }
        }

        public long? RecordId
        {
            get
            {
                String value = SystemValue("e:EventRecordID");
                return (value == null) ? (long?)null : Int64.Parse(value);
            }
        }

        public IList<EventProperty> Properties
        {
            get { return m_Properties; }
        }

        /// <summary>
        /// Gives the message cut from RenderingInfo, or null; Windows renders it from the
        /// provider's message resources instead.
        /// </summary>
        public string FormatDescription()
        {
            return m_Message;
        }

        public string ToXml()
        {
            return m_EventXml.OuterXml;
        }

        private string SystemValue(string path)
        {
            XmlNode node = m_EventXml.SelectSingleNode("/e:Event/e:System/" + path, m_NamespaceManager);
            return (node == null) ? null : node.InnerText;
        }
    }
}
