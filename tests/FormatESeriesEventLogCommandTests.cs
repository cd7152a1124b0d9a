/*
 * Runs Format-ESeriesEventLog in an in-process PowerShell and checks the comma-separated line it
 * writes for sample event records. Each script is appended to a shared setup that imports the
 * module, loads the event and base component definitions into $ec and $bc, and defines Sample,
 * which reads a record's XML from the stubs folder, and Record, which wraps that XML in an
 * EventLogRecord. Header builds the expected leading fields, and Run collects both pipeline output
 * and console text. Several tests edit $ec, $bc or the sample XML inside the script to reach other
 * branches.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace GaldaLor.ESeries.PowerShell.Tests
{
    public class FormatESeriesEventLogCommandTests
    {
        /// <summary>
        /// Goes four folders up from the folder holding the test binaries; that folder must contain
        /// src and stubs, since the setup reads both.
        /// </summary>
        private static readonly string m_Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        /// <summary>
        /// Braces are doubled because the text passes through String.Format, with {0} the module's
        /// assembly path and {1} the root. Record names the type together with its assembly, so
        /// PowerShell resolves EventLogRecord in that assembly and passes the XML as the one
        /// constructor argument.
        /// </summary>
        private static readonly string m_Setup = String.Format
        (
            "Import-Module '{0}'; " +
            "$ec = [xml](Get-Content -Raw '{1}/src/EventComponents.xml'); " +
            "$bc = [xml](Get-Content -Raw '{1}/src/BaseComponents.xml'); " +
            "function Sample($name) {{ Get-Content -Raw \"{1}/stubs/$name.xml\" }}; " +
            "function Record($xml) {{ New-Object 'System.Diagnostics.Eventing.Reader.EventLogRecord, GaldaLor.ESeries.PowerShell' -ArgumentList $xml }}; ",
            typeof(Commands.FormatESeriesEventLogCommand).Assembly.Location,
            m_Root
        );

        /// <summary>
        /// Builds the expected header fields in the cmdlet's order, ending with a comma so the
        /// Message part follows directly. The time is a fixed UTC instant with the given minute and
        /// second, turned into local time to match the stub, which reads SystemTime in local mode;
        /// Header(200, 16, 5, 3, "Warning", 0, "Info", 77), for example, expects EventId 200, level
        /// 3 named Warning, opcode 0 named Info and EventRecordId 77.
        /// </summary>
        private static string Header(int id, int minute, int second, int level, string levelName, int opcode, string opcodeName, int recordId)
        {
            return String.Format
            (
                "ProviderName,ESeriesDsm,EventId,{0},TimeGenerated,{1},EventType,{2},EventTypeName,{3},OpCode,{4},OpCodeName,{5},Name,host01.example.com,EventRecordId,{6},",
                id,
                new DateTime(2026, 11, 2, 8, minute, second, DateTimeKind.Utc).ToLocalTime(),
                level,
                levelName,
                opcode,
                opcodeName,
                recordId
            );
        }

        // Runs the script in an in-process PowerShell after the setup above; returns the lines
        // written to the pipeline and, in console, the lines written to the console.
        private static string[] Run(string script, out string[] console)
        {
            // Console.SetOut is process-wide, so the cmdlet's console writes, such as trace lines,
            // land in captured.
            TextWriter consoleOut = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                using (System.Management.Automation.PowerShell shell = System.Management.Automation.PowerShell.Create())
                {
                    // A non-terminating error would only appear in Streams.Error, so the next line
                    // fails the test on any.
                    string[] lines = shell.AddScript(m_Setup + script).Invoke().Select(line => line.ToString()).ToArray();
                    Assert.Empty(shell.Streams.Error);
                    console = captured.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
                    return lines;
                }
            }
            finally
            {
                // Restoring in finally keeps later tests from writing into this buffer when an
                // assertion throws.
                Console.SetOut(consoleOut);
            }
        }

        private static string RunOne(string script)
        {
            string[] console;
            return Assert.Single(Run(script, out console));
        }

        [Fact]
        public void SystemRecordDecodesHeaderAndComponents()
        {
            // The System-channel sample maps level 2 to Error and opcode 1 to N/A, and its header
            // fields such as RetryCount 02 and FinalStatus C000009D come out as bare hex.
            Assert.Equal
            (
                Header(100, 15, 30, 2, "Error", 1, "N/A", 5120) +
                "Message,Controller A lost access to volume VOL1; status 0xC000009D.," +
                "EventData,0F02240003000000010004C0100000009D0000C02A00000001004354524C41303031D0C2B798A000042056004F004C003100070000000C0003000000," +
                "MajorFunctionCode,0F,RetryCount,02,TotalBaseComponentLength,36,NumberBaseComponents,3,ErrorCode,C0040001,UniqueErrorValue,00000010,FinalStatus,C000009D,SequenceNumber,42," +
                "ControllerId,1,Model,CTRLA001,WorldWideName,200400A098B7C2D0,VolumeLabel,VOL1,VolumeNumber,7,Slot,12,DriveStatus,00000003",
                RunOne("Format-ESeriesEventLog (Record (Sample SystemEvent)) $ec $bc")
            );
        }

        [Fact]
        public void SystemMessageFillsPercentTenWithTheTenthData()
        {
            // The single <Data>A</Data> is replaced with ten Data elements A to J, since [char](64
            // + n) gives A for 1 and J for 10, so %10 must take the tenth value J rather than read
            // as %1 followed by 0.
            Assert.Contains
            (
                ",Message,First A; tenth J.,EventData,",
                RunOne
                (
                    "$ec.Events.Event[0].LogMessageText = 'First %1, tenth %10.'; " +
                    "Format-ESeriesEventLog (Record ((Sample SystemEvent) -replace '<Data>A</Data>', ((1..10 | ForEach-Object { \"<Data>$([char](64 + $_))</Data>\" }) -join ''))) $ec $bc"
                )
            );
        }

        [Fact]
        public void OtherChannelRecordDecodesDriverFieldsAndComponents()
        {
            // The other channel shows the same kind of header fields differently from the System
            // test: RetryCount as 1, UniqueErrorValue and FinalStatus with a 0x prefix, and N/A
            // for MajorFunctionCode and ErrorCode.
            Assert.Equal
            (
                Header(200, 16, 5, 3, "Warning", 0, "Info", 77) +
                "Message,Path 2 to controller B failed over.," +
                "EventData,01000000120000000000000001004354524C41303031D0C2B798A0000420010000000600000000000000050011000000," +
                "MajorFunctionCode,N/A,RetryCount,1,TotalBaseComponentLength,48,NumberBaseComponents,2,ErrorCode,N/A,UniqueErrorValue,0x10,FinalStatus,0xC000009D,SequenceNumber,43," +
                "ControllerId,1,Model,CTRLA001,WorldWideName,200400A098B7C2D0,Slot,5,DriveStatus,00000011",
                RunOne("Format-ESeriesEventLog (Record (Sample OperationalEvent)) $ec $bc")
            );

            // A placeholder above the property count stays as it is.
            Assert.Contains
            (
                ",Message,Path 2 to controller B failed over %10 times.,",
                RunOne("$ec.Events.Event[1].LogMessageText = 'Path %8 to controller %9 failed over %10 times.'; Format-ESeriesEventLog (Record (Sample OperationalEvent)) $ec $bc")
            );

            // A record without an opcode takes the default opcode.
            Assert.StartsWith
            (
                Header(200, 16, 5, 3, "Warning", 1, "N/A", 77),
                RunOne("Format-ESeriesEventLog (Record ((Sample OperationalEvent) -replace '<Opcode>0</Opcode>', '')) $ec $bc")
            );

            // A second version of a component in the base file leaves the first one's fields alone.
            Assert.EndsWith
            (
                ",Slot,5,DriveStatus,00000011",
                RunOne("$d = $bc.SelectSingleNode(\"//*[@Id='DRIVE']\").Clone(); $d.Version = '2'; [void]$bc.DocumentElement.AppendChild($d); Format-ESeriesEventLog (Record (Sample OperationalEvent)) $ec $bc")
            );
        }

        [Fact]
        public void RecordWithoutDefinitionKeepsItsOwnMessageAndRawData()
        {
            // Event 300 has no definition in $ec, so the message is the one the record carries and
            // EventData is the raw Binary value with no decoded fields after it.
            Assert.Equal
            (
                Header(300, 20, 0, 4, "Information", 1, "N/A", 5121) + "Message,Volume VOL1 is online; no action needed.,EventData,0102",
                RunOne("Format-ESeriesEventLog (Record (Sample UndefinedEvent)) $ec $bc")
            );

            // A record without binary data has an empty EventData.
            Assert.EndsWith
            (
                ",Message,Volume VOL1 is online; no action needed.,EventData,",
                RunOne("Format-ESeriesEventLog (Record ((Sample UndefinedEvent) -replace '<Binary>0102</Binary>', '')) $ec $bc")
            );
        }

        [Fact]
        public void TracingPrintsEachStepWithTheIndex()
        {
            string[] console;
            // Only the console lines are checked; the Index value 7 appears in every trace line,
            // and the lookup line shows the event id and provider as 300;ESeriesDsm before
            // reporting NoneFound.
            Run("Format-ESeriesEventLog (Record (Sample UndefinedEvent)) $ec $bc -EnableTracing $true -Index 7", out console);
            Assert.Equal
            (
                new[]
                {
                    "FormatEventLogEntry(7): Enter",
                    "FormatEventLogEntry(7): GetElementsByTagName('Channel')",
                    "FormatEventLogEntry(7): GetElementsByTagName('Binary')",
                    "GetDsmEventById(7): 300;ESeriesDsm",
                    "GetDsmEventById(7): NoneFound",
                    "FormatEventLogEntry(7): Exit"
                },
                console
            );
        }

        [Fact]
        public void ErrorPathsLeaveOutWhatCannotBeRead()
        {
            // A component or sub-component missing from the base file is reported and the line
            // goes on, past the missing component's length where its header gives one.
            string[] console;
            // Both calls run in one script, so the DRIVE component removed from $bc stays removed
            // for the System record too, and two lines come back.
            string[] lines = Run("$d = $bc.SelectSingleNode(\"//*[@Id='DRIVE']\"); [void]$d.ParentNode.RemoveChild($d); Format-ESeriesEventLog (Record (Sample OperationalEvent)) $ec $bc; Format-ESeriesEventLog (Record (Sample SystemEvent)) $ec $bc", out console);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(",ControllerId,1,Model,CTRLA001,WorldWideName,200400A098B7C2D0,>>>ERROR: ComponentNotFound(1;6) <<<,", lines[0]);
            Assert.EndsWith(",VolumeLabel,VOL1,VolumeNumber,7,>>>ERROR: ComponentNotFound(1;0) <<<,", lines[1]);
            // With CONTROLLER removed, the error stands in its place, an empty field follows, and
            // the DRIVE fields after it are still decoded.
            Assert.EndsWith
            (
                ",SequenceNumber,43,>>>ERROR: ComponentNotFound(1;18) <<<,,Slot,5,DriveStatus,00000011",
                RunOne("$c = $bc.SelectSingleNode(\"//*[@Id='CONTROLLER']\"); [void]$c.ParentNode.RemoveChild($c); Format-ESeriesEventLog (Record (Sample OperationalEvent)) $ec $bc")
            );

            // A level outside 1..4 leaves the header fields out.
            Assert.StartsWith
            (
                "Message,Volume VOL1 is online; no action needed.,",
                RunOne("Format-ESeriesEventLog (Record ((Sample UndefinedEvent) -replace '<Level>4<', '<Level>5<')) $ec $bc")
            );

            // A record without exactly one Channel writes nothing.
            Assert.Empty(Run("Format-ESeriesEventLog (Record ((Sample SystemEvent) -replace '<Channel>System</Channel>', '')) $ec $bc", out console));
            // The mismatch is written to the console rather than as an error record, since Run's
            // check on Streams.Error still passes.
            Assert.Equal(new[] { "ERROR >>> item mismatch" }, console);
        }
    }
}
