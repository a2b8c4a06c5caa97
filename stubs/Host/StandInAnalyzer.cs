// Stand-in for the analyzer that the host platform hands to the plug-in: simulated data sources,
// a recording that holds only the messages and comments inserted into it, trace files written
// and read as JSON, and 16 logic lines whose state is the trace time in microseconds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Pelrivia.AnalysisPlatform.Api.RemoteControl;
using static Pelrivia.AnalysisPlatform.Api.RemoteControl.AnalyzerCommandResult;
using LogicSignalTransitionType = Pelrivia.Platform.NetworkRemoteControl.Analyzer.LogicSignalTransitionType;
using MessageSeverity = Pelrivia.Platform.NetworkRemoteControl.Analyzer.MessageSeverity;

namespace Pelrivia.AnalysisPlatform.StandIn
{
    /// <summary>
    /// An overview item; its children are its fields, which are items with a name and a value.
    /// </summary>
    public class Item
    {
        public string Description { get; set; }
        public long Time { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public List<Item> Fields { get; set; } = new List<Item>();

        public static Item Create(long time, string description, string value, params (string Name, string Value)[] fields)
        {
            return new Item { Time = time, Description = description, Value = value, Fields = fields.Select(field => new Item { Time = time, Description = field.Name + "=" + field.Value, Name = field.Name, Value = field.Value }).ToList() };
        }
    }

    /// <summary>
    /// A recording or an open trace file, as it is saved.
    /// </summary>
    public class Trace
    {
        public string Path { get; set; }
        public DateTime Start { get; set; }
        public long LengthInPicoseconds { get; set; }
        public string SoftwareVersion { get; set; }
        public string DataSource { get; set; }
        public string UniqueId { get; set; }
        public string RecordingOptions { get; set; }
        public Dictionary<string, List<Item>> Overviews { get; set; }
        public List<GetMarker> Markers { get; set; } = new List<GetMarker>();
    }

    public class StandInAnalyzer : IAnalyzerCommands
    {
        const long PicosecondsPerMicrosecond = 1000000;
        static readonly Dictionary<string, string> DefaultRecordingOptions = new Dictionary<string, string> { ["Speed"] = "Auto", ["BufferMegabytes"] = "64", ["Trigger"] = "None" };
        static readonly Dictionary<string, string> ExportFormats = new Dictionary<string, string> { ["Text"] = "{1}", ["Csv"] = "{0}{2}{1}" };
        readonly object m_root = new object();
        readonly Dictionary<string, string> m_recordingOptions = new Dictionary<string, string>(DefaultRecordingOptions);
        Trace m_trace;
        bool m_recording;
        bool m_userQuestionOpen;
        Task m_loading = Task.CompletedTask;
        CancellationTokenSource m_loadingCancel;
        int m_loadingPercent;
        Regex m_query;
        byte[] m_settings = new byte[0];

        public ManualResetEventSlim ExitRequested { get; } = new ManualResetEventSlim();
        public AppInfo AppInfo { get; } = new AppInfo { Id = "StandInAnalyzer", Description = "Stand-in protocol analyzer", Version = "1.0.0", FileExt = ".trace", Interactive = false };
        public string[] AvailableDataSources { get; } = { "Simulator A", "Simulator B", "Simulator C" };
        public string SelectedDataSource { get; private set; }
        public bool IsRecording => m_recording;
        public bool IsLoading => !m_loading.IsCompleted;
        public bool IsModified { get; private set; }
        public string[] AvailableOverviews { get; } = { "Messages", "Comments" };
        public string SelectedOverview { get; private set; } = "Messages";
        public string[] AvailableProtocolLayers { get; } = { "Physical", "Link", "Transaction" };
        public string SelectedProtocolLayer { get; private set; } = "Physical";
        public string CurrentOverviewQuery => m_query?.ToString() ?? "";
        public object OverviewRootItem => m_root;
        public object SelectedOverviewItem { get; private set; }

        long ElapsedPicoseconds => (DateTime.UtcNow - m_trace.Start).Ticks * 100000;

        List<Item> RootItems => m_trace == null ? new List<Item>() : m_trace.Overviews[SelectedOverview].Where(item => m_query == null || m_query.IsMatch(item.Description)).ToList();

        List<Item> Children(object item) => item == m_root ? RootItems : ((Item)item).Fields;

        static AnalyzerCommandResult Select(string[] available, string name, Action select)
        {
            if (!available.Contains(name))
            {
                return Failed;
            }
            select();
            return Success;
        }

        public AnalyzerCommandResult ExitApp()
        {
            ExitRequested.Set();
            return Success;
        }

        public AnalyzerCommandResult SelectDataSource(string dataSourceUniqueId)
        {
            return Select(AvailableDataSources, dataSourceUniqueId, () => SelectedDataSource = dataSourceUniqueId);
        }

        public RecordingStatus RecordingStatus => new RecordingStatus
        {
            DataSource = SelectedDataSource,
            DurationSeconds = m_recording ? (DateTime.UtcNow - m_trace.Start).TotalSeconds : 0,
            FileSize = m_recording ? m_trace.Overviews.Values.Sum(items => items.Sum(item => Encoding.UTF8.GetByteCount(item.Value))) : 0
        };

        public AnalyzerCommandResult StartRecording()
        {
            if (m_recording)
            {
                return IncorrectState;
            }
            if (SelectedDataSource == null)
            {
                return Failed;
            }
            Open(new Trace { Start = DateTime.UtcNow, SoftwareVersion = AppInfo.Version, DataSource = SelectedDataSource, UniqueId = Guid.NewGuid().ToString(), RecordingOptions = GetRecordingOptions(false), Overviews = AvailableOverviews.ToDictionary(name => name, name => new List<Item>()) });
            m_recording = true;
            return Success;
        }

        public AnalyzerCommandResult AbortRecordingAndDiscardTraceFile()
        {
            if (!m_recording)
            {
                return IncorrectState;
            }
            m_recording = false;
            m_trace = null;
            return Success;
        }

        public AnalyzerCommandResult StopRecordingAndSaveTraceFile(string filename, bool overwrite)
        {
            if (!m_recording)
            {
                return IncorrectState;
            }
            if (File.Exists(filename) && !overwrite)
            {
                // The user would be asked whether to overwrite; recording goes on meanwhile.
                if (m_userQuestionOpen)
                {
                    throw new InvalidOperationException("User Interaction: the question about overwriting a file is still open");
                }
                m_userQuestionOpen = true;
                return UserInputRequestPending;
            }
            m_trace.LengthInPicoseconds = ElapsedPicoseconds;
            File.WriteAllText(filename, JsonSerializer.Serialize(m_trace));
            m_trace.Path = filename;
            m_recording = false;
            return Success;
        }

        public string GetRecordingOptions(bool relevantOnly)
        {
            return string.Join("\n", m_recordingOptions.Where(option => !relevantOnly || option.Value != DefaultRecordingOptions[option.Key]).Select(option => option.Key + "=" + option.Value));
        }

        public AnalyzerCommandResult ConfigureRecordingOptions(string options)
        {
            var pairs = options.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => line.Split('=', 2)).ToList();
            if (pairs.Any(pair => pair.Length != 2 || !DefaultRecordingOptions.ContainsKey(pair[0])))
            {
                return Failed;
            }
            pairs.ForEach(pair => m_recordingOptions[pair[0]] = pair[1]);
            return Success;
        }

        public AnalyzerCommandResult InsertMessage(MessageSeverity severity, string message)
        {
            if (!m_recording)
            {
                return Failed;
            }
            m_trace.Overviews["Messages"].Add(Item.Create(ElapsedPicoseconds, $"{severity}: {message}", message, ("Severity", severity.ToString()), ("Text", message)));
            return Success;
        }

        public AnalyzerCommandResult StartLoading(string filename)
        {
            var trace = JsonSerializer.Deserialize<Trace>(File.ReadAllText(filename));
            trace.Path = filename;
            var cancel = m_loadingCancel = new CancellationTokenSource();
            m_loadingPercent = 0;
            m_loading = Task.Run(async () =>
            {
                for (; m_loadingPercent < 100; m_loadingPercent += 10)
                {
                    await Task.Delay(40);
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }
                }
                Open(trace);
            });
            return Success;
        }

        void Open(Trace trace)
        {
            m_trace = trace;
            IsModified = false;
            SelectedOverviewItem = null;
        }

        public TraceFileInfo TraceFileInfo => m_trace?.Path == null ? null : new TraceFileInfo
        {
            Path = m_trace.Path,
            FileSize = new FileInfo(m_trace.Path).Length,
            StartDateTimeUtc = m_trace.Start,
            SoftwareVersion = new Version(m_trace.SoftwareVersion),
            DataSource = m_trace.DataSource,
            UniqueId = m_trace.UniqueId,
            RecordingOptions = m_trace.RecordingOptions
        };

        public AnalyzerCommandResult CloseTraceFile()
        {
            if (m_trace?.Path == null)
            {
                return IncorrectState;
            }
            Open(null);
            return Success;
        }

        public AnalyzerCommandResult SaveChanges()
        {
            if (m_trace?.Path == null)
            {
                return IncorrectState;
            }
            File.WriteAllText(m_trace.Path, JsonSerializer.Serialize(m_trace));
            IsModified = false;
            return Success;
        }

        public AnalyzerCommandResult AddMarkerOnSelectedOverviewItem(AddMarker marker)
        {
            return SelectedOverviewItem is Item selected ? AddMarkerAtTime(selected.Time, marker) : Failed;
        }

        public AnalyzerCommandResult AddMarkerAtTime(long timeInPicoseconds, AddMarker marker)
        {
            if (m_trace == null)
            {
                return IncorrectState;
            }
            m_trace.Markers.Add(new GetMarker { Color = marker.Color, Text = marker.Text, Time = timeInPicoseconds });
            IsModified = true;
            return Success;
        }

        public IEnumerable<GetMarker> GetMarkers()
        {
            return m_trace?.Markers ?? new List<GetMarker>();
        }

        public AnalyzerCommandResult Export(string outputFilename, string exportName, Dictionary<string, string> exportOptions)
        {
            if (!ExportFormats.TryGetValue(exportName, out var format) || exportOptions.Keys.Any(name => name != "Separator"))
            {
                return Failed;
            }
            var separator = exportOptions.GetValueOrDefault("Separator", ",");
            File.WriteAllLines(outputFilename, RootItems.Select(item => string.Format(format, item.Time, item.Description, separator)));
            return Success;
        }

        public AnalyzerCommandResult SelectOverview(string overviewName)
        {
            return Select(AvailableOverviews, overviewName, () => SelectedOverview = overviewName);
        }

        public AnalyzerCommandResult SelectProtocolLayer(string protocolLayerName)
        {
            return Select(AvailableProtocolLayers, protocolLayerName, () => SelectedProtocolLayer = protocolLayerName);
        }

        public AnalyzerCommandResult SetOverviewQuery(string query)
        {
            try
            {
                m_query = string.IsNullOrEmpty(query) ? null : new Regex(query);
                return Success;
            }
            catch (ArgumentException)
            {
                return Failed;
            }
        }

        public string GetOverviewItemDescription(object item) => ((Item)item).Description;

        public long GetOverviewItemTimeInPicoseconds(object item) => ((Item)item).Time;

        public byte[] GetOverviewItemData(object item) => Encoding.UTF8.GetBytes(((Item)item).Value);

        public string GetOverviewItemXmlReport(object item, string[] fieldNameFilters = null)
        {
            var overviewItem = (Item)item;
            var fields = overviewItem.Fields.Where(field => fieldNameFilters == null || fieldNameFilters.Contains(field.Name));
            return new XElement("item", new XAttribute("description", overviewItem.Description), fields.Select(field => new XElement("field", new XAttribute("name", field.Name), new XAttribute("value", field.Value)))).ToString();
        }

        public int GetOverviewItemChildCount(object item) => Children(item).Count;

        public object GetOverviewItemChild(object item, int childIndex) => Children(item)[childIndex];

        /// <summary>
        /// Searches the given children (depth 1) and their fields down to maxDepth; an empty filter
        /// passes every item.
        /// </summary>
        public object[] SearchOverviewItems(object item, int childIndex, int childCount, int maxDepth, string[] descriptionFilters, string[] fieldNameFilters, string[] fieldValueFilters)
        {
            bool Passes(string[] filters, Func<string, bool> passes) => filters.Length == 0 || filters.Any(passes);
            bool Found(Item candidate) => Passes(descriptionFilters, candidate.Description.Contains)
                && (fieldNameFilters.Length + fieldValueFilters.Length == 0 || candidate.Fields.Any(field => Passes(fieldNameFilters, field.Name.Equals) && Passes(fieldValueFilters, field.Value.Contains)));
            IEnumerable<Item> Below(Item candidate, int depth) => depth < maxDepth ? candidate.Fields.SelectMany(field => Below(field, depth + 1).Prepend(field)) : Enumerable.Empty<Item>();
            return Children(item).Skip(childIndex).Take(childCount).SelectMany(child => Below(child, 1).Prepend(child)).Where(Found).ToArray();
        }

        public AnalyzerCommandResult SelectOverviewItem(object item)
        {
            SelectedOverviewItem = item;
            return Success;
        }

        long TraceLengthInPicoseconds => m_trace == null ? -1 : m_recording ? ElapsedPicoseconds : m_trace.LengthInPicoseconds;

        public AnalyzerCommandResult GetLogicSignalsState(long timeInPicoseconds, out ushort logicSignalsState)
        {
            logicSignalsState = (ushort)(timeInPicoseconds / PicosecondsPerMicrosecond);
            return timeInPicoseconds >= 0 && timeInPicoseconds <= TraceLengthInPicoseconds ? Success : Failed;
        }

        public AnalyzerCommandResult FindLogicSignalsTransition(long fromTimeInPicoseconds, long toTimeInPicoseconds, ushort signalsMask, LogicSignalTransitionType transitionType, out ushort foundLogicSignalsState, out long foundTimeInPicoseconds)
        {
            foundLogicSignalsState = 0;
            foundTimeInPicoseconds = 0;
            if (fromTimeInPicoseconds < 0 || toTimeInPicoseconds > TraceLengthInPicoseconds)
            {
                return Failed;
            }
            // The lines change only on whole microseconds.
            for (long step = fromTimeInPicoseconds / PicosecondsPerMicrosecond + 1; step * PicosecondsPerMicrosecond <= toTimeInPicoseconds; ++step)
            {
                int before = (ushort)(step - 1), after = (ushort)step, changed = (before ^ after) & signalsMask;
                int wanted = transitionType == LogicSignalTransitionType.Rising ? changed & after : transitionType == LogicSignalTransitionType.Falling ? changed & before : changed;
                if (wanted != 0)
                {
                    foundLogicSignalsState = (ushort)after;
                    foundTimeInPicoseconds = step * PicosecondsPerMicrosecond;
                    return Success;
                }
            }
            return Failed;
        }

        public IEnumerable<RunningTask> RunningTasks => new[] { new RunningTask { Name = "Recording" }, new RunningTask { Name = "Loading", ProgressPercent = m_loadingPercent, ProgressApplicable = true } }.Where(task => task.Name == "Recording" ? m_recording : IsLoading).ToList();

        public AnalyzerCommandResult AbortRunningTask(string name)
        {
            if (name == "Recording" && m_recording)
            {
                return AbortRecordingAndDiscardTraceFile();
            }
            if (name == "Loading" && IsLoading)
            {
                m_loadingCancel.Cancel();
                m_loading.Wait();
                return Success;
            }
            return Failed;
        }

        public byte[] GetSettings() => m_settings;

        public AnalyzerCommandResult ConfigureSettings(byte[] settings)
        {
            m_settings = settings;
            return Success;
        }

        public AnalyzerCommandResult CancelUserInteraction()
        {
            if (!m_userQuestionOpen)
            {
                return IncorrectState;
            }
            m_userQuestionOpen = false;
            return Success;
        }

        public AnalyzerCommandResult InsertComment(string comment, string overviewName)
        {
            if (m_trace == null)
            {
                return IncorrectState;
            }
            if (!m_trace.Overviews.TryGetValue(overviewName, out var items))
            {
                return Failed;
            }
            items.Add(Item.Create(m_recording ? ElapsedPicoseconds : 0, "Comment: " + comment, comment, ("Text", comment)));
            IsModified = true;
            return Success;
        }
    }
}
