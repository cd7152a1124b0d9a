/*
 * Turns one Windows event log record into a single comma-separated line of alternating labels and
 * values, and writes it to the pipeline. FormatEventLogEntry loads the record as XML and emits the
 * header fields and the message. It then looks up the record's definition by Id and Source and
 * walks the component names that definition lists. Each name is resolved to a field layout in the
 * base components document, and DumpDsmComponent decodes the record's binary payload, held as hex
 * text, field by field through FormatData. m_EvtDataOffset is the shared read position:
 * ResetCounters zeroes it, and each header read and field dump moves it forward, so components
 * must be decoded in definition order.
 */
using GaldaLor.ESeries.PowerShell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Text;

using System.Xml;

using System.Diagnostics.Eventing.Reader;
using System.Xml.XPath;
using System.Collections;

namespace GaldaLor.ESeries.PowerShell.Commands
{
    /// <summary>
    /// Exposes the formatter as the Format-ESeriesEventLog cmdlet, and every parameter belongs to
    /// the single set "Set01".
    /// </summary>
    [Cmdlet(VerbsCommon.Format, "ESeriesEventLog")]
    public class FormatESeriesEventLogCommand : PSCmdlet
    {
        [Parameter(
            Position = 0,
            Mandatory = true,
            ParameterSetName = "Set01",
            HelpMessage = "An Event Log Record."
            )]
        public EventLogRecord EventLogEntry
        {
            get { return m_EventLogEntry; }
            set { m_EventLogEntry = value; }
        }

        [Parameter(
            Position = 1,
            Mandatory = true,
            ParameterSetName = "Set01",
            HelpMessage = "Event Components XML File."
            )]
        public XmlDocument EventComponentsXmlFile
        {
            get { return m_EventComponentsXmlFile; }
            set { m_EventComponentsXmlFile = value; }
        }

        [Parameter(
            Position = 2,
            Mandatory = true,
            ParameterSetName = "Set01",
            HelpMessage = "Base Components XML File."
            )]
        public XmlDocument BaseComponentsXmlFile
        {
            get { return m_BaseComponentsXmlFile; }
            set { m_BaseComponentsXmlFile = value; }
        }

        [Parameter(
            Position = 3,
            Mandatory = false,
            ParameterSetName = "Set01",
            HelpMessage = "Enable Tracing."
            )]
        public bool EnableTracing
        {
            get { return m_EnableTracing; }
            set { m_EnableTracing = value; }
        }

        /// <summary>
        /// Used only in trace messages to tell records apart, so it has no effect on the formatted
        /// output.
        /// </summary>
        [Parameter(
            Position = 4,
            Mandatory = false,
            ParameterSetName = "Set01",
            HelpMessage = "Index Offset."
            )]
        public int Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }

        private EventLogRecord m_EventLogEntry;
        private XmlDocument m_EventComponentsXmlFile;
        private XmlDocument m_BaseComponentsXmlFile;

        private bool m_EnableTracing;

        private int m_Index;

        /// <summary>
        /// Read position into the hex text of the payload, counted in hex characters, so each byte
        /// moves it by 2. It is shared by the header read, the field dumps and the skip over
        /// missing components.
        /// </summary>
        private int m_EvtDataOffset;

        /// <summary>
        /// Index into m_OpCodeNames used for System records and for records with no opcode; the
        /// value 1 selects "N/A".
        /// </summary>
        public static int m_OpCodeDefaultOffset = 1;
        public static string[] m_OpCodeNames = {"Info","N/A"};

        /// <summary>
        /// Indexed by level minus 1, so levels 1 to 4 map to Critical through Information; for
        /// example, level 2 gives "Error".
        /// </summary>
        public static string[] m_LevelNames = {"Critical","Error","Warning","Information"};

        /// <summary>
        /// Collects the output line, which is written with WriteObject once the record has been
        /// handled.
        /// </summary>
        private StringBuilder m_FormattedEventLog = new StringBuilder();

        protected override void ProcessRecord()
        {
            // Only "Set01" is declared, so the default branch is reached only for an unknown
            // parameter set name.
            switch (ParameterSetName)
            {
                case "Set01":
                    {
                        if (m_EnableTracing)
                        {
                            // The listener of an earlier traced record is replaced, not added again,
                            // so listeners do not pile up in the session.
                            System.Diagnostics.Trace.Listeners.Remove("FormatESeriesEventLog");
                            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(Console.Out, "FormatESeriesEventLog"));
                            // AutoFlush makes each Trace message appear on the console at once.
                            System.Diagnostics.Trace.AutoFlush = true;
                        }
                        FormatEventLogEntry();
                        break;
                    }
                default:
                    {
                        throw new ArgumentException("Bad ParameterSet Name");
                    }
            }
        }

        /// <summary>
        /// Builds the output in three parts: header fields, the message with its placeholders
        /// filled in, and the decoded component fields. Records with no unique definition stop
        /// after the message and the raw EventData. Records with a definition go on into component
        /// decoding, which dereferences baseComponentData, so they need a payload.
        /// </summary>
        private void FormatEventLogEntry()
        {
            DebugPrint("FormatEventLogEntry(" + m_Index + "): Enter");

            XmlDocument eventLogXmlFile = new XmlDocument();

            // ToXml gives the rendered event XML; loading it lets the Channel, Binary and Data
            // elements and the named data items be found by tag name and XPath.
            eventLogXmlFile.LoadXml(m_EventLogEntry.ToXml());

            int eventOpcode;
            int eventLevel;

            XmlNode baseComponentData;

            // Get Data Channel
            DebugPrint("FormatEventLogEntry(" + m_Index + "): GetElementsByTagName('Channel')");

            XmlNodeList eventChannelList = eventLogXmlFile.GetElementsByTagName("Channel");
            // Exactly one Channel element is required; otherwise an error line goes to the console
            // and nothing is written to the pipeline for this record.
            if (eventChannelList.Count != 1)
            {
                Console.WriteLine("ERROR >>> item mismatch");

                DebugPrint("FormatEventLogEntry(" + m_Index + "): Exit");

                return;
            }

            String eventChannel = eventChannelList.Item(0).InnerXml;

            // An exact, case-sensitive match on "System" selects the classic layout: the opcode is
            // fixed at 1, the payload comes from the Binary element and message arguments come
            // from Data elements. Other channels read the opcode from the record and the payload
            // from the data item named BaseComponentData.
            if (String.Compare(eventChannel, "System") == 0)
            {
                eventOpcode = m_OpCodeDefaultOffset;

                eventLevel = m_EventLogEntry.Level.Value;

                // Get Binary Data
                DebugPrint("FormatEventLogEntry(" + m_Index + "): GetElementsByTagName('Binary')");

                XmlNodeList eventBinaryDataList = eventLogXmlFile.GetElementsByTagName("Binary");

                // Item(0) returns null when the record has no Binary element; only a record without
                // an event definition allows for that later.
                baseComponentData = eventBinaryDataList.Item(0);
            }
            else
            {
                // A record without an opcode falls back to 1, while opcode 0 yields "Info".
                eventOpcode = m_EventLogEntry.Opcode ?? m_OpCodeDefaultOffset;

                eventLevel = m_EventLogEntry.Level.Value;

                baseComponentData = eventLogXmlFile.SelectSingleNode("//*[@Name='BaseComponentData']");
            }

            try
            {
                // If the level or opcode falls outside its name table, the indexing throws and the
                // catch below only traces the error. In that case the whole header segment is left
                // out of the output.
                m_FormattedEventLog.AppendFormat
                (
                    "ProviderName,{0},EventId,{1},TimeGenerated,{2},EventType,{3},EventTypeName,{4},OpCode,{5},OpCodeName,{6},Name,{7},EventRecordId,{8},",
                    m_EventLogEntry.ProviderName,
                    m_EventLogEntry.Id,
                    m_EventLogEntry.TimeCreated,
                    eventLevel,
                    m_LevelNames[eventLevel - 1],
                    eventOpcode,
                    m_OpCodeNames[eventOpcode],
                    m_EventLogEntry.MachineName,
                    m_EventLogEntry.RecordId
                );
            }
            catch (Exception ex)
            {
                DebugPrint("FormatEventLogEntry(" + m_Index + "): EXCEPTION");
                DebugPrint(ex + " Exception caught.");
            }

            // FormatDescription renders the message from the provider's resources. Commas become
            // semicolons so the text cannot break the comma-separated label,value pairs.
            String eventMessage = m_EventLogEntry.FormatDescription();

            if (!String.IsNullOrEmpty(eventMessage))
            {
                eventMessage = eventMessage.Replace(",", ";");
            }

            // A definition is used only when exactly one entry matches both Id and Source; no
            // match, or duplicates, take the early path below.
            XmlNode eventNode = GetDsmEventById(m_EventLogEntry.Id, m_EventLogEntry.ProviderName);
            if (eventNode == null)
            {
                // Without a definition, the raw payload text is appended as EventData, or an empty
                // value when there is no payload.
                m_FormattedEventLog.AppendFormat("Message,{0},EventData,{1}", eventMessage, (baseComponentData == null) ? "" : baseComponentData.InnerText);

                WriteObject(m_FormattedEventLog.ToString()); 

                DebugPrint("FormatEventLogEntry(" + m_Index + "): Exit");

                return;
            }

            // The definition's own message text, when non-empty, replaces the provider message and
            // becomes the template for placeholder substitution.
            String eventLogMessageText = eventNode["ec:LogMessageText"].InnerText;

            if (!String.IsNullOrEmpty(eventLogMessageText))
            {
                eventMessage = eventLogMessageText.Replace(",", ";");
            }

            if (String.Compare(eventChannel, "System") == 0)
            {
                DebugPrint("FormatEventLogEntry(" + m_Index + "): GetElementsByTagName('Data')");

                XmlNodeList eventDataList = eventLogXmlFile.GetElementsByTagName("Data");

                DebugPrint
                (
                    "FormatEventLogEntry(" + m_Index + "): Count(" + eventDataList.Count + ")"
                );

                // Counting down replaces "%10" before "%1"; counting up would turn "%10" into the
                // first value followed by "0". Only %1 to %10 are handled.
                for (int i = 10; i >= 1; i--)
                {
                    String value = String.Format("%{0}", i);

                    if (eventMessage.Contains(value))
                    {
                        try
                        {
                            // With a single Data element, every placeholder gets that one value.
                            // Otherwise %n takes the nth Data element, and a missing element
                            // throws, is traced and leaves the placeholder in the text.
                            if (eventDataList.Count == 1)
                            {
                                DebugPrint
                                (
                                    "FormatEventLogEntry: " +
                                    value + ";" +
                                    eventDataList[0].InnerText + ":"
                                );

                                eventMessage =
                                eventMessage.Replace
                                (
                                    value,
                                    eventDataList[0].InnerText
                                );
                            }
                            else
                            {
                                DebugPrint
                                (
                                    "FormatEventLogEntry: " +
                                    value + ";" +
                                    eventDataList[i - 1].InnerText + ":"
                                );

                                eventMessage =
                                eventMessage.Replace
                                (
                                    value,
                                    eventDataList[i - 1].InnerText
                                );
                            }
                        }
                        catch (Exception ex)
                        {
                            DebugPrint("FormatEventLogEntry: EXCEPTION");
                            DebugPrint(ex + " Exception caught.");
                        }
                    }
                }
            }
            else
            {
                // On other channels, placeholders start at %8, and the first 7 properties are not
                // used for substitution. Placeholders above the property count stay as they are.
                if (m_EventLogEntry.Properties.Count > 7)
                {
                    // With 12 properties, %8 to %12 take Properties[7] to Properties[11]; the loop
                    // never goes past %18.
                    for (int i = 8; i <= 18 && i <= m_EventLogEntry.Properties.Count; i++)
                    {
                        String value = String.Format("%{0}", i);

                        if (eventMessage.Contains(value))
                        {
                            eventMessage =
                            eventMessage.Replace
                            (
                                value,
                                m_EventLogEntry.Properties[i - 1].Value.ToString()
                            );
                        }
                    }
                }
            }

            // The EventData value is the payload as hex digits, two per byte, and it is
            // dereferenced without a null check here.
            m_FormattedEventLog.AppendFormat
            (
                "Message,{0},EventData,{1}",
                eventMessage,
                baseComponentData.InnerText
            );

            // Decoding below starts at the first hex character of the payload, and every later
            // read advances from here.
            ResetCounters();

            if (String.Compare(eventChannel, "System") == 0)
            {
                // On System records, the leading MS_EVENT_LOG fields at version 1 are decoded
                // first, which moves the offset past them before the listed components are read.
                XmlNode dsmMsEvent = GetDsmComponentByName("MS_EVENT_LOG", 1);

                DumpDsmComponent(dsmMsEvent, baseComponentData);
            }
            else
            {
                // The absolute "//" paths search the whole record XML, not only the Channel node,
                // so these values come from named data items anywhere in the record. Each item
                // must exist, or reading InnerText fails.
                XmlNode eventDataDsmSPDriver = eventChannelList.Item(0);

                m_FormattedEventLog.AppendFormat
                (
                    ",MajorFunctionCode,N/A,RetryCount,{0},TotalBaseComponentLength,{1},NumberBaseComponents,{2},ErrorCode,N/A,UniqueErrorValue,{3},FinalStatus,{4},SequenceNumber,{5}",
                    eventDataDsmSPDriver.SelectSingleNode("//*[@Name='RetryCount']").InnerText,
                    eventDataDsmSPDriver.SelectSingleNode("//*[@Name='TotalBaseComponentLength']").InnerText,
                    eventDataDsmSPDriver.SelectSingleNode("//*[@Name='NumberBaseComponents']").InnerText,
                    eventDataDsmSPDriver.SelectSingleNode("//*[@Name='UniqueErrorValue']").InnerText,
                    eventDataDsmSPDriver.SelectSingleNode("//*[@Name='FinalStatus']").InnerText,
                    eventDataDsmSPDriver.SelectSingleNode("//*[@Name='SequenceNumber']").InnerText
                );
            }

            XmlNamespaceManager eventNamespaceManager = new XmlNamespaceManager(eventLogXmlFile.NameTable);
            eventNamespaceManager.AddNamespace("ec", "http://www.galdalor.com");

            // Selects the children of the definition's ComponentList/BaseComponent element; each
            // child's text names a base component, in decoding order.
            string eventPathString =
            String.Format
            (
                "//*[@Id='{0}' and @Source='{1}']/ec:ComponentList/ec:BaseComponent/*",
                eventNode.Attributes.GetNamedItem("Id").InnerText,
                eventNode.Attributes.GetNamedItem("Source").InnerText
            );

            XmlNodeList baseComponentDataSequenceList = eventNode.SelectNodes(eventPathString, eventNamespaceManager);

            for (int j = 0; j < baseComponentDataSequenceList.Count; j++)
            {
                XmlAttributeCollection eventAttributeList = eventNode.Attributes;

                int componentVersion = 0;
                int componentLength = 0;

                // Definitions for logs other than System carry a per-component header in the
                // payload giving version and length, which is read and skipped here. Definitions
                // for the System log use version 1 and length 0.
                if (String.Compare(eventAttributeList.GetNamedItem("Log").Value, "System") != 0)
                {
                    GetComponentVersionAndLength(baseComponentData, ref componentVersion, ref componentLength);
                }
                else
                {
                    componentVersion = 1;
                }

                // The version comes from the header just read, so each listed name must exist at
                // that version in the base components document.
                XmlNode componentNode = GetDsmComponentByName(baseComponentDataSequenceList[j].InnerText, componentVersion);
                if (componentNode == null)
                {
                    m_FormattedEventLog.AppendFormat(",>>>ERROR: ComponentNotFound({0};{1}) <<<,", componentVersion, componentLength);

                    // A missing definition skips forward by componentLength bytes. On System logs that
                    // length is 0, so the following components are read from misaligned positions.
                    m_EvtDataOffset = m_EvtDataOffset + (componentLength * 2);

                    continue;
                }

                // The bc prefix must map to the namespace the base component XML uses, or the path
                // below matches nothing.
                XmlNamespaceManager baseNamespaceManager = new XmlNamespaceManager(m_BaseComponentsXmlFile.NameTable);
                baseNamespaceManager.AddNamespace("bc", "http://www.galdalor.com");

                string basePathString =
                String.Format
                (
                    "//*[@Id='{0}' and @Version='{1}']/bc:Components/bc:Component/*",
                    componentNode.Attributes.GetNamedItem("Id").InnerText,
                    componentNode.Attributes.GetNamedItem("Version").InnerText
                );

                // A component may be a composite that lists further component names; each of these
                // is looked up at the same version and dumped in order.
                XmlNodeList baseComponentList = componentNode.SelectNodes(basePathString, baseNamespaceManager);
                if (baseComponentList.Count == 0)
                {
                    // A component with no sub-list is dumped using its own fields.
                    DumpDsmComponent(componentNode, baseComponentData);

                    continue;
                }

                for (int k = 0; k < baseComponentList.Count; k++)
                {
                    XmlNode dsmComponentNode = GetDsmComponentByName(baseComponentList[k].InnerText, componentVersion);
                    if (dsmComponentNode == null)
                    {
                        m_FormattedEventLog.AppendFormat(",>>>ERROR: ComponentNotFound({0};{1}) <<<,", componentVersion, componentLength);

                        continue;
                    }

                    DumpDsmComponent(dsmComponentNode, baseComponentData);
                }
            }

            WriteObject(m_FormattedEventLog.ToString()); 

            DebugPrint("FormatEventLogEntry(" + m_Index + "): Exit");
        }

        /// <summary>
        /// Decodes one component's fields from EventData starting at m_EvtDataOffset and appends
        /// ",label,value" for each displayed field. The fields are the grandchildren of the element
        /// whose Id and Version match BaseComponent. Each field needs DataType and DisplayType
        /// attributes and bc:Length and bc:Label children.
        /// </summary>
        private void DumpDsmComponent(XmlNode BaseComponent, XmlNode EventData)
        {
            // Get Component Fields
            string pathString = String.Format("//*[@Id='{0}' and @Version='{1}']/*/*", BaseComponent.Attributes.GetNamedItem("Id").InnerText, BaseComponent.Attributes.GetNamedItem("Version").InnerText);

            // The path begins with "//", so it searches the whole base components document rather
            // than only below BaseComponent.
            XmlNodeList componentFieldList = BaseComponent.SelectNodes(pathString);

            IEnumerator enumerator = componentFieldList.GetEnumerator();

            DebugPrint("DumpDsmComponent(" + m_Index + "): Enter");

            while (enumerator.MoveNext())
            {
                XmlNode field = (XmlNode)enumerator.Current;

                XmlAttributeCollection fieldAttributes = field.Attributes;
                String fieldDataType = fieldAttributes.GetNamedItem("DataType").InnerText;
                String fieldDisplayType = fieldAttributes.GetNamedItem("DisplayType").InnerText;

                // The length is in bytes, and the payload text uses two hex characters per byte,
                // hence the doubling below.
                int fieldDataLength = Convert.ToInt32(field["bc:Length"].InnerText);

                DebugPrint
                (
                    "DumpDsmComponent(" + m_Index + "): " +
                    "Datatype('" + fieldDataType + "') " +
                    "DisplayType('" + fieldDisplayType + "') " +
                    "Length('" + fieldDataLength + "')"
                );

                // Fields shown as "None" are neither decoded nor output, but their bytes are still
                // skipped so that later fields stay aligned.
                if (String.Compare(fieldDisplayType, "None") != 0)
                {
                    // Substring throws if the field runs past the end of the payload text.
                    String rawData = EventData.InnerText.Substring(m_EvtDataOffset, (fieldDataLength * 2));

                    String formattedData = FormatData(rawData, fieldDataLength, fieldDataType, fieldDisplayType);

                    DebugPrint
                    (
                        "DumpDsmComponent(" + m_Index + "): " +
                        "RawData('" + rawData + "') " +
                        "FormattedData('" + formattedData + "')"
                    );

                    m_FormattedEventLog.AppendFormat
                    (
                        ",{0},{1}",
                        field["bc:Label"].InnerText,
                        formattedData
                    );
                }

                m_EvtDataOffset = m_EvtDataOffset + (fieldDataLength * 2);
            }

            DebugPrint("DumpDsmComponent(" + m_Index + "): Exit");
        }

        /// <summary>
        /// Must run before a record's components are decoded, since every read starts from
        /// m_EvtDataOffset.
        /// </summary>
        private void ResetCounters()
        {
            m_EvtDataOffset = 0;
        }

        /// <summary>
        /// Reads a 12-byte component header from the payload. The first two bytes of each of the
        /// first two 4-byte values give Version and Length as little-endian words, and the last 4
        /// bytes are skipped. For example, "03000000" gives version 3, and the offset ends 24 hex
        /// characters further on.
        /// </summary>
        private void GetComponentVersionAndLength(XmlNode EvtLogData, ref int Version, ref int Length)
        {
            String tempData = "";

            tempData = FormatData(EvtLogData.InnerText.Substring(m_EvtDataOffset, 8), 2, "Word", "Decimal");
            Version = Convert.ToInt32(tempData, 10);
            m_EvtDataOffset += 8;

            tempData = FormatData(EvtLogData.InnerText.Substring(m_EvtDataOffset, 8), 2, "Word", "Decimal");
            Length = Convert.ToInt32(tempData, 10);
            m_EvtDataOffset += 16;
        }

        /// <summary>
        /// Finds the definition whose Id and Source attributes match. The path matches any element
        /// below the root, and only a single match is accepted, so duplicates count as not found.
        /// </summary>
        private XmlNode GetDsmEventById(int EventId, string EventSrc)
        {
            DebugPrint
            (
                "GetDsmEventById(" + m_Index + "): " +
                EventId + ";" + EventSrc
            );

            string pathString =
            String.Format("//*/*[@Id='{0}' and @Source='{1}']", EventId, EventSrc);

            XmlNodeList dsmEventNodeList = m_EventComponentsXmlFile.SelectNodes(pathString);
            if (dsmEventNodeList.Count == 1)
            {
                DebugPrint("GetDsmEventById(" + m_Index + "): EventFound");

                return dsmEventNodeList[0];
            }

            DebugPrint("GetDsmEventById(" + m_Index + "): NoneFound");
            return null;
        }

        /// <summary>
        /// Applies the same rule to base components keyed by Id and Version: exactly one match is
        /// returned, otherwise null.
        /// </summary>
        private XmlNode GetDsmComponentByName(string ComponentName, int Version)
        {
            DebugPrint
            (
                "GetDsmComponentByName(" + m_Index + "): " + 
                ComponentName + ";" + Version
            );

            string pathString =
            String.Format("//*/*[@Id='{0}' and @Version='{1}']", ComponentName, Version);

            XmlNodeList dsmComponentNodeList = m_BaseComponentsXmlFile.SelectNodes(pathString);
            if (dsmComponentNodeList.Count == 1)
            {
                DebugPrint("GetDsmComponentByName(" + m_Index + "): ComponentFound");

                return dsmComponentNodeList[0];
            }

            DebugPrint("GetDsmComponentByName(" + m_Index + "): NoneFound");
            return null;
        }

        /// <summary>
        /// Turns hex text into a display string in two steps: the DataType step reorders bytes or
        /// decodes characters, then the DisplayType step picks hex, decimal or text. "Bytes"
        /// returns the input unchanged and ignores DisplayType. An unknown type in either step
        /// gives "Unknown".
        /// </summary>
        private string FormatData(string FieldData, int DataLength, string DataType, string DisplayType)
        {
            string result = "";      // New formatted/swapped field data.
            string tempData;         // Temp data field.

            int index = 0;

            switch (DataType)
            {
                case "Bytes":
                    {
                        return FieldData;   //No Change
                    }
                case "Word":
                    {
                        // Each word is 4 hex characters with its two bytes swapped, so "3412"
                        // becomes "1234". Bytes beyond a whole number of words are ignored, and
                        // the same holds for DWord and QWord.
                        for (int i = 1; i <= (DataLength / 2); ++i)
                        {
                            tempData = FieldData.Substring(index, 4);             // Get Word

                            for (int j = 2; j >= 0; j -= 2) result += tempData.Substring(j, 2);  // Swap Bytes

                            index = index + 4;
                        }
                        break;
                    }
                case "DWord":
                    {
                        // The byte order is fully reversed, so "78563412" becomes "12345678".
                        for (int i = 1; i <= (DataLength / 4); ++i)
                        {
                            tempData = FieldData.Substring(index, 8);             // Get DWord

                            for (int j = 6; j >= 0; j -= 2) result += tempData.Substring(j, 2);  // Swap Bytes

                            index = index + 8;
                        }
                        break;
                    }
                case "QWord":
                    {
                        for (int i = 1; i <= (DataLength / 8); ++i)
                        {
                            tempData = FieldData.Substring(index, 16);            // Get QWord

                            for (int j = 14; j >= 0; j -= 2) result += tempData.Substring(j, 2); // Swap Bytes

                            index = index + 16;
                        }
                        break;
                    }
                case "Char":
                    {
                        // Each byte pair becomes one 8-bit character, so "41" becomes "A".
                        string sChar = FieldData.Substring(0, DataLength * 2);

                        for (int index_loop = 0; index_loop < sChar.Length; index_loop = index_loop + 2)
                            result = result + (char)Int16.Parse(sChar.Substring(index_loop, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

                        break;
                    }
                case "WString":
                    {
                        string wsChar = FieldData.Substring(0, DataLength * 2);

                        // Each little-endian code unit is byte-swapped: "5600" becomes "V".
                        for (int index_loop = 0; index_loop < wsChar.Length; index_loop = index_loop + 4)
                            result = result + (char)Int16.Parse(wsChar.Substring(index_loop + 2, 2) + wsChar.Substring(index_loop, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

                        break;
                    }
                default:

                    return "Unknown";
            }


            switch (DisplayType)
            {
                case "Hex":
                    {
                        return result;
                    }
                // Parses the hex result as a 32-bit value. Eight digits above 7FFFFFFF come out
                // negative, with "FFFFFFFF" giving -1, and larger values throw.
                case "Decimal":
                    {
                        return Convert.ToInt32(result, 16).ToString();
                    }
                case "String":
                    {
                        return result;
                    }
                case "None":
                    {
                        return "";
                    }
                default:

                    return "Unknown";
            }

        }

        /// <summary>
        /// Writes straight to the console when tracing is on, independent of the Trace listener set
        /// up in ProcessRecord.
        /// </summary>
        private void DebugPrint(string Message)
        {
            if (m_EnableTracing) Console.WriteLine(Message);
        }
    }
}
