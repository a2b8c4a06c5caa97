using System;
using System.IO;
using System.Linq;
using System.Threading;
using Pelrivia.AnalysisPlatform.StandIn;
using Pelrivia.Platform.NetworkRemoteControl.Analyzer;
using Pelrivia.Platform.NetworkRemoteControl.Plugins;
using Xunit;

// Every test serves the plug-in on the one endpoint of the setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelrivia.Platform.NetworkRemoteControl.Tests
{
    /// <summary>
    /// Each test loads the plug-in with the stand-in analyzer as the host does, and calls it as a
    /// remote client over loopback.
    /// </summary>
    public class RemoteControlTests : IDisposable
    {
        static readonly string[] None = { };
        readonly StandInAnalyzer m_analyzer = new StandInAnalyzer();
        readonly AnalyzerNetworkRemoteController m_plugin = new AnalyzerNetworkRemoteController();
        readonly Ice.Communicator m_client = Ice.Util.initialize();
        readonly AnalyzerRemoteControlPrx m_remote;
        /// <summary>
        /// Each test instance gets its own temporary folder, deleted recursively in Dispose, so
        /// saved traces and exports never meet across tests.
        /// </summary>
        readonly string m_folder = Directory.CreateTempSubdirectory().FullName;

        public RemoteControlTests()
        {
            // The proxy string joins the identity Pelrivia.AnalyzerRemoteControl with the
            // plug-in's endpoints; checkedCast contacts the server before any test uses the proxy.
            m_plugin.InitializeController(m_analyzer);
            m_remote = AnalyzerRemoteControlPrxHelper.checkedCast(m_client.stringToProxy("Pelrivia.AnalyzerRemoteControl:" + m_plugin.Endpoints));
        }

        public void Dispose()
        {
            // Client side goes first, then the plug-in, then the folder with whatever the test
            // wrote.
            m_client.destroy();
            m_plugin.Dispose();
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// Only the start of Reason is compared, so a message may carry more text after it;
        /// Assert.Throws needs the exact type T, not a derived one.
        /// </summary>
        static void Fails<T>(string reason, Action call) where T : RemoteControlError
        {
            Assert.StartsWith(reason, Assert.Throws<T>(call).Reason);
        }

        string Record(params string[] messages)
        {
            m_remote.SelectDataSource("Simulator A");
            m_remote.StartRecording();
            foreach (var message in messages)
            {
                m_remote.InsertMessage(MessageSeverity.Info, message);
            }
            var path = Path.Combine(m_folder, "trace.json");
            m_remote.StopRecordingAndSaveTraceFile(path, true);
            return path;
        }

        string[] RootDescriptions()
        {
            // Counts the root's children, fetches that many handles from index 0 and describes
            // them in one call; the list follows the selected overview and the current query.
            return m_remote.GetOverviewItemsDescription(m_remote.GetOverviewItemChildren(0, 0, m_remote.GetOverviewItemChildCount(0)));
        }

        [Fact]
        public void ServesTheAnalyzerUnderItsIdentity()
        {
            Assert.NotNull(m_remote);
            // A different identity on the same endpoints is expected to answer
            // ObjectNotExistException, so only the analyzer's identity is served.
            Assert.Throws<Ice.ObjectNotExistException>(() => m_client.stringToProxy("Other:" + m_plugin.Endpoints).ice_ping());
        }

        [Fact]
        public void AppInfo()
        {
            var info = m_remote.GetAppInfo();
            Assert.Equal(("StandInAnalyzer", ".trace", false), (info.Id, info.FileExt, info.Interactive));
        }

        [Fact]
        public void ExitApp()
        {
            m_remote.ExitApp();
            Assert.True(m_analyzer.ExitRequested.IsSet);
        }

        [Fact]
        public void DataSources()
        {
            Assert.Contains("Simulator B", m_remote.GetAvailableDataSources());
            m_remote.SelectDataSource("Simulator B");
            Assert.Equal("Simulator B", m_remote.GetSelectedDataSource());
            Fails<OperationFailed>("The specified data source doesn't exist", () => m_remote.SelectDataSource("Nope"));
        }

        [Fact]
        public void Recording()
        {
            Fails<OperationFailed>("Failed to start recording", () => m_remote.StartRecording());
            m_remote.SelectDataSource("Simulator A");
            m_remote.StartRecording();
            Fails<IncorrectState>("Analyzer is already recording", () => m_remote.StartRecording());
            m_remote.InsertMessage(MessageSeverity.Warning, "abc");
            var status = m_remote.GetRecordingStatus();
            // FileSize is the UTF-8 byte count of all item values; the only item holds "abc",
            // which gives 3.
            Assert.Equal(("Simulator A", 3L, true), (status.DataSource, status.FileSize, status.DurationSeconds > 0));
            Assert.Throws<FileSystemError>(() => m_remote.StopRecordingAndSaveTraceFile("/nonexistent/trace.json", true));
            var path = Path.Combine(m_folder, "saved.json");
            // saved.json does not exist yet, so overwrite false raises no question.
            m_remote.StopRecordingAndSaveTraceFile(path, false);
            Assert.True(File.Exists(path) && !m_remote.IsRecording());
            Fails<IncorrectState>("Analyzer is already stopped", () => m_remote.AbortRecordingAndDiscardTraceFile());
            // The data source stays selected, so recording can start again at once.
            m_remote.StartRecording();
            m_remote.AbortRecordingAndDiscardTraceFile();
            Assert.False(m_remote.IsRecording());
        }

        [Fact]
        public void RecordingOptions()
        {
            m_remote.ConfigureRecordingOptions("Speed=High");
            // relevantOnly keeps only options that differ from their defaults, so only Speed
            // shows.
            Assert.Equal("Speed=High", m_remote.GetRecordingOptions(true));
            Assert.Contains("Trigger=None", m_remote.GetRecordingOptions(false));
            // One unknown key rejects the whole input, so Speed=Low is not applied either, as the
            // next assertion checks.
            Fails<OperationFailed>("The provided input cannot be successfully parsed", () => m_remote.ConfigureRecordingOptions("Speed=Low\nColour=Red"));
            Assert.Equal("Speed=High", m_remote.GetRecordingOptions(true));
        }

        [Fact]
        public void InsertMessage()
        {
            Fails<OperationFailed>("Must be recording", () => m_remote.InsertMessage(MessageSeverity.Error, "lost"));
            Record("one", "two");
            // Each description is built as "{severity}: {message}".
            Assert.Equal(new[] { "Info: one", "Info: two" }, RootDescriptions());
        }

        [Fact]
        public void LoadTraceFile()
        {
            Assert.Throws<FileSystemError>(() => m_remote.StartLoading(Path.Combine(m_folder, "missing.json")));
            var path = Record("one", "two");
            m_remote.CloseTraceFile();
            m_remote.StartLoading(path);
            // Loading takes ten 40 ms steps of 10% each, about 400 ms, and only opens the trace at
            // the end, so IsLoading is still true here.
            Assert.True(m_remote.IsLoading());
            while (m_remote.IsLoading())
            {
                Thread.Sleep(20);
            }
            Assert.Equal(new[] { "Info: one", "Info: two" }, RootDescriptions());
        }

        [Fact]
        public void TraceFileInfoAndClose()
        {
            Assert.Equal("", m_remote.GetTraceFileInfo().Path);
            var path = Record();
            var info = m_remote.GetTraceFileInfo();
            // SoftwareVersion comes from AppInfo.Version and FileSize from the saved file on disk.
            Assert.Equal((path, new FileInfo(path).Length, "1.0.0", "Simulator A"), (info.Path, info.FileSize, info.SoftwareVersion, info.DataSource));
            // Record never configures options, so the defaults are stored with the trace.
            Assert.Contains("Speed=Auto", info.RecordingOptions);
            // Milliseconds since 2000-01-01 UTC.
            Assert.InRange(info.StartTime - (long)(DateTime.UtcNow - new DateTime(2000, 1, 1)).TotalMilliseconds, -60000, 0);
            m_remote.CloseTraceFile();
            // Once closed, the trace has no path, so a second close is IncorrectState.
            Fails<IncorrectState>("Unexpected state", () => m_remote.CloseTraceFile());
        }

        [Fact]
        public void Changes()
        {
            // No trace is open yet, so there is nothing to save.
            Fails<IncorrectState>("Unexpected state", () => m_remote.SaveChanges());
            var path = Record();
            // Opening the recording reset IsModified, and saving it leaves it unset.
            Assert.False(m_remote.IsModified());
            m_remote.InsertComment("remember", "Comments");
            Assert.True(m_remote.IsModified());
            m_remote.SaveChanges();
            Assert.False(m_remote.IsModified());
            // SaveChanges rewrites the whole trace as JSON to its saved path, so the comment text
            // lands in the file.
            Assert.Contains("remember", File.ReadAllText(path));
        }

        [Fact]
        public void Markers()
        {
            Record("one", "two");
            // Opening a trace clears the selection, so there is no item to mark.
            Fails<OperationFailed>("Failed", () => m_remote.AddMarkerOnSelectedOverviewItem(new AddMarker("none", "Red")));
            m_remote.AddMarkerAtTime(5, new AddMarker("five", "Red"));
            var second = m_remote.GetOverviewItemChild(0, 1);
            m_remote.SelectOverviewItem(second);
            m_remote.AddMarkerOnSelectedOverviewItem(new AddMarker("second", "Blue"));
            // Markers come back in insertion order; the second one takes the selected item's time.
            Assert.Equal(new[] { (5L, "five", "Red"), (m_remote.GetOverviewItemTimeInPicoseconds(second), "second", "Blue") }, m_remote.GetMarkers().Select(marker => (marker.Time, marker.Text, marker.Color)));
        }

        [Fact]
        public void Export()
        {
            Record("one", "two");
            var file = Path.Combine(m_folder, "export.csv");
            // The Csv format writes time, separator and description, such as "123;Info: one", so
            // index 1 after splitting on ";" is the description.
            m_remote.Export(file, "Csv", new[] { new ExportOption("Separator", ";") });
            Assert.Equal(new[] { "Info: one", "Info: two" }, File.ReadAllLines(file).Select(line => line.Split(';')[1]));
            Assert.Throws<OperationFailed>(() => m_remote.Export(file, "Pdf", new ExportOption[] { }));
            // Separator is the only option name accepted.
            Assert.Throws<OperationFailed>(() => m_remote.Export(file, "Text", new[] { new ExportOption("Colour", "Red") }));
            // Two options of one name cannot be handed on.
            Assert.Throws<OperationFailed>(() => m_remote.Export(file, "Csv", new[] { new ExportOption("Separator", ";"), new ExportOption("Separator", ",") }));
        }

        [Fact]
        public void Overviews()
        {
            Record("one");
            // The comment goes to the Comments overview while Messages is still selected.
            m_remote.InsertComment("note", "Comments");
            Assert.Equal(new[] { "Messages", "Comments" }, m_remote.GetAvailableOverviews());
            m_remote.SelectOverview("Comments");
            Assert.Equal("Comments", m_remote.GetSelectedOverview());
            Assert.Equal(new[] { "Comment: note" }, RootDescriptions());
            Fails<OperationFailed>("Overview not found", () => m_remote.SelectOverview("Nope"));
        }

        [Fact]
        public void ProtocolLayers()
        {
            Assert.Contains("Link", m_remote.GetAvailableProtocolLayers());
            m_remote.SelectProtocolLayer("Link");
            Assert.Equal("Link", m_remote.GetSelectedProtocolLayer());
            Fails<OperationFailed>("Protocol layer not found", () => m_remote.SelectProtocolLayer("Nope"));
        }

        [Fact]
        public void OverviewQuery()
        {
            Record("alpha", "beta", "alpine");
            // The query is a regular expression matched against each root description: alpha and
            // alpine match, beta does not.
            m_remote.SetOverviewQuery("^Info: al");
            Assert.Equal("^Info: al", m_remote.GetOverviewQuery());
            Assert.Equal(new[] { "Info: alpha", "Info: alpine" }, RootDescriptions());
            Fails<OperationFailed>("Invalid query", () => m_remote.SetOverviewQuery("("));
        }

        [Fact]
        public void BrowseItems()
        {
            Record("one", "two");
            var items = m_remote.GetOverviewItemChildren(0, 0, 2);
            var times = m_remote.GetOverviewItemsTimeInPicoseconds(items);
            // Times are picoseconds elapsed since the recording started; the second insert is
            // expected to come strictly later than the first.
            Assert.True(times[0] > 0 && times[1] > times[0]);
            // The item data is the UTF-8 bytes of the message text.
            Assert.Equal("two", System.Text.Encoding.UTF8.GetString(m_remote.GetOverviewItemsData(items)[1]));
            // An item's children are its fields, described as Name=Value in creation order.
            Assert.Equal(new[] { "Severity=Info", "Text=two" }, m_remote.GetOverviewItemsDescription(m_remote.GetOverviewItemChildren(items[1], 0, m_remote.GetOverviewItemChildCount(items[1]))));
            Assert.Contains("value=\"Info\"", m_remote.GetOverviewItemXmlReport(items[0]));
            // The filtered report keeps only fields whose name is listed.
            var filtered = m_remote.GetOverviewItemsXmlReportFiltered(items, new[] { "Text" })[0];
            Assert.Contains("value=\"one\"", filtered);
            Assert.DoesNotContain("Severity", filtered);
        }

        [Fact]
        public void SearchItems()
        {
            Record("alpha", "beta", "gamma");
            // Depth 1 searches only the three messages; only "Info: beta" contains "b".
            Assert.Equal(new[] { "Info: beta" }, m_remote.GetOverviewItemsDescription(m_remote.SearchOverviewItems(0, 0, 3, 1, new[] { "b" }, None, None)));
            // Starting at index 1 with a count of 2 covers beta and gamma, and only gamma has a
            // Text field whose value contains "mm".
            Assert.Equal(new[] { "Info: gamma" }, m_remote.GetOverviewItemsDescription(m_remote.SearchOverviewItems(0, 1, 2, 1, None, new[] { "Text" }, new[] { "mm" })));
            // Depth 2 also visits each message's fields, each one right after its message. Only
            // the Text fields contain "Text=", and index 1 onward skips alpha.
            Assert.Equal(new[] { "Text=beta", "Text=gamma" }, m_remote.GetOverviewItemsDescription(m_remote.SearchOverviewItems(0, 1, 2, 2, new[] { "Text=" }, None, None)));
        }

        [Fact]
        public void SelectedItem()
        {
            Record("one", "two");
            // With nothing selected the expected handle is 0.
            Assert.Equal(0, m_remote.GetSelectedOverviewItem());
            var second = m_remote.GetOverviewItemChild(0, 1);
            m_remote.SelectOverviewItem(second);
            Assert.Equal(second, m_remote.GetSelectedOverviewItem());
        }

        [Fact]
        public void LogicSignals()
        {
            Record("one", "two");
            // The state is the time in microseconds cut to 16 bits: 5,000,000 ps is 5 µs, which
            // gives 5.
            m_remote.GetLogicSignalsState(5000000, out var state);
            Assert.Equal(5, state);
            // A negative time fails its range check.
            Fails<OperationFailed>("No transition found", () => m_remote.GetLogicSignalsState(-1, out state));
            // Mask 0x4 is bit 2, and the state counts up once per microsecond. Bit 2 rises going
            // from 3 to 4 and first falls going from 7 (0111) to 8 (1000), which gives state 8 at
            // 8,000,000 ps.
            m_remote.FindLogicSignalsTransition(0, 10000000, 0x4, LogicSignalTransitionType.Falling, out state, out var time);
            Assert.Equal((8, 8000000L), (state, time));
            // The state runs from 0 to 3 and bit 2 never changes, so there is no transition.
            Assert.Throws<OperationFailed>(() => m_remote.FindLogicSignalsTransition(0, 3000000, 0x4, LogicSignalTransitionType.Any, out state, out time));
            // The end lies beyond the trace length, so the search fails before its loop.
            Assert.Throws<OperationFailed>(() => m_remote.FindLogicSignalsTransition(0, long.MaxValue, 0x4, LogicSignalTransitionType.Any, out state, out time));
        }

        [Fact]
        public void RunningTasks()
        {
            var path = Record();
            m_remote.StartRecording();
            // Starting a recording over the open trace lists only the Recording task.
            Assert.Equal(new[] { "Recording" }, m_remote.GetRunningTasks().Select(task => task.Name));
            m_remote.AbortRunningTask("Recording");
            Assert.False(m_remote.IsRecording());
            m_remote.StartLoading(path);
            var loading = m_remote.GetRunningTasks().Single();
            Assert.Equal(("Loading", true), (loading.Name, loading.ProgressApplicable));
            m_remote.AbortRunningTask("Loading");
            Assert.False(m_remote.IsLoading());
            // Nothing is loading any more, so the abort fails.
            Assert.Throws<OperationFailed>(() => m_remote.AbortRunningTask("Loading"));
        }

        [Fact]
        public void Settings()
        {
            m_remote.ConfigureSettings(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, m_remote.GetSettings());
        }

        [Fact]
        public void UserInteraction()
        {
            var path = Record();
            m_remote.StartRecording();
            Fails<UserInteractionPending>("Operation paused, user interaction requested", () => m_remote.StopRecordingAndSaveTraceFile(path, false));
            Assert.True(m_remote.IsRecording());
            Fails<UserInteractionPending>("User Interaction", () => m_remote.StopRecordingAndSaveTraceFile(path, false));
            m_remote.CancelUserInteraction();
            // The first cancel closed the question, so a second one is IncorrectState.
            Fails<IncorrectState>("Unexpected state", () => m_remote.CancelUserInteraction());
        }

        [Fact]
        public void Comments()
        {
            // No trace is open, so there is nowhere to insert.
            Fails<IncorrectState>("Unexpected state", () => m_remote.InsertComment("early", "Messages"));
            Record("one");
            m_remote.InsertComment("note", "Messages");
            Assert.Equal(new[] { "Info: one", "Comment: note" }, RootDescriptions());
            // An overview name the trace lacks gives Failed.
            Assert.Throws<OperationFailed>(() => m_remote.InsertComment("note", "Nope"));
        }

        [Fact]
        public void RootIsAnsweredWithoutTheAnalyzer()
        {
            Assert.Equal(0, m_remote.OverviewRootItem());
            Assert.Equal(("Root", 0L, 0, ""), (m_remote.GetOverviewItemDescription(0), m_remote.GetOverviewItemTimeInPicoseconds(0), m_remote.GetOverviewItemData(0).Length, m_remote.GetOverviewItemXmlReportFiltered(0, None)));
            Assert.Equal(new[] { "Root" }, m_remote.GetOverviewItemsDescription(new[] { 0 }));
        }

        [Fact]
        public void HandlesAreNumberedInOrderAndReleased()
        {
            var path = Record("one", "two");
            // Handles are numbered from 1 in the order they are handed out, across calls.
            Assert.Equal(new[] { 1, 2 }, m_remote.GetOverviewItemChildren(0, 0, 2));
            Assert.Equal(new[] { 3 }, m_remote.SearchOverviewItems(0, 0, 2, 1, new[] { "two" }, None, None));
            // Handing out an item again gives it a new handle: the first message was 1 and is now
            // 4.
            Assert.Equal(4, m_remote.GetOverviewItemChild(0, 0));
            // Every one of these calls is expected to release all handles, even selecting the
            // overview that is already selected.
            Action[] releases = { () => m_remote.ReleaseAllOverviewItemHandles(), () => m_remote.SelectOverview("Messages"), () => m_remote.CloseTraceFile(), () => m_remote.StartLoading(path), () => m_remote.StartRecording() };
            foreach (var release in releases)
            {
                // Waits for the previous pass's load to finish before recording again.
                while (m_remote.IsLoading())
                {
                    Thread.Sleep(20);
                }
                Record("one");
                // Hands out a handle so that one exists before the release; the failure below then
                // comes from the release itself.
                m_remote.GetOverviewItemChild(0, 0);
                release();
                Fails<OperationFailed>("Invalid item handle", () => m_remote.GetOverviewItemDescription(1));
            }
        }

        [Fact]
        public void InvalidHandlesAndCountsFail()
        {
            Record("one");
            // Negative handles are rejected.
            Fails<OperationFailed>("Invalid item handle", () => m_remote.GetOverviewItemChildCount(-1));
            // In the batch call an unknown handle yields an empty description instead of a
            // failure.
            Assert.Equal(new[] { "Root", "" }, m_remote.GetOverviewItemsDescription(new[] { 0, 7 }));
            // Only one message was recorded, so asking for two children fails.
            Fails<OperationFailed>("Invalid child count", () => m_remote.GetOverviewItemChildren(0, 0, 2));
        }
    }
}
