// Stand-in for the host platform's remote-control API, which the platform hands to its plug-ins:
// declarations only, with just the members that the plug-in calls.
using System;
using System.Collections.Generic;
using Pelrivia.Platform.NetworkRemoteControl.Analyzer;

namespace Pelrivia.AnalysisPlatform.Api.RemoteControl
{
    public enum AnalyzerCommandResult
    {
        Success,
        Failed,
        IncorrectState,
        Timeout,
        UserInputRequestPending
    }

    public class AppInfo
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string FileExt { get; set; }
        public bool Interactive { get; set; }
    }

    public class RecordingStatus
    {
        public string DataSource { get; set; }
        public double DurationSeconds { get; set; }
        public long FileSize { get; set; }
    }

    public class TraceFileInfo
    {
        public string Path { get; set; }
        public long FileSize { get; set; }
        public DateTime StartDateTimeUtc { get; set; }
        public Version SoftwareVersion { get; set; }
        public string DataSource { get; set; }
        public string UniqueId { get; set; }
        public string RecordingOptions { get; set; }
    }

    public class AddMarker
    {
        public string Text { get; set; }
        public string Color { get; set; }
    }

    public class GetMarker
    {
        public string Color { get; set; }
        public string Text { get; set; }
        public long Time { get; set; }
    }

    public class RunningTask
    {
        public string Name { get; set; }
        public int ProgressPercent { get; set; }
        public bool ProgressApplicable { get; set; }
    }

    /// <summary>
    /// The analyzer's commands. Overview items are the analyzer's own objects; Root is
    /// OverviewRootItem.
    /// </summary>
    public interface IAnalyzerCommands
    {
        AppInfo AppInfo { get; }
        AnalyzerCommandResult ExitApp();

        string[] AvailableDataSources { get; }
        AnalyzerCommandResult SelectDataSource(string dataSourceUniqueId);
        string SelectedDataSource { get; }

        bool IsRecording { get; }
        RecordingStatus RecordingStatus { get; }
        AnalyzerCommandResult StartRecording();
        AnalyzerCommandResult AbortRecordingAndDiscardTraceFile();
        AnalyzerCommandResult StopRecordingAndSaveTraceFile(string filename, bool overwrite);
        string GetRecordingOptions(bool relevantOnly);
        AnalyzerCommandResult ConfigureRecordingOptions(string options);
        AnalyzerCommandResult InsertMessage(MessageSeverity severity, string message);

        bool IsLoading { get; }
        AnalyzerCommandResult StartLoading(string filename);
        TraceFileInfo TraceFileInfo { get; }
        AnalyzerCommandResult CloseTraceFile();
        bool IsModified { get; }
        AnalyzerCommandResult SaveChanges();

        AnalyzerCommandResult AddMarkerOnSelectedOverviewItem(AddMarker marker);
        AnalyzerCommandResult AddMarkerAtTime(long timeInPicoseconds, AddMarker marker);
        IEnumerable<GetMarker> GetMarkers();
        AnalyzerCommandResult Export(string outputFilename, string exportName, Dictionary<string, string> exportOptions);

        string[] AvailableOverviews { get; }
        string SelectedOverview { get; }
        AnalyzerCommandResult SelectOverview(string overviewName);
        string[] AvailableProtocolLayers { get; }
        string SelectedProtocolLayer { get; }
        AnalyzerCommandResult SelectProtocolLayer(string protocolLayerName);
        string CurrentOverviewQuery { get; }
        AnalyzerCommandResult SetOverviewQuery(string query);

        object OverviewRootItem { get; }
        string GetOverviewItemDescription(object item);
        long GetOverviewItemTimeInPicoseconds(object item);
        byte[] GetOverviewItemData(object item);
        string GetOverviewItemXmlReport(object item, string[] fieldNameFilters = null);
        int GetOverviewItemChildCount(object item);
        object GetOverviewItemChild(object item, int childIndex);
        object[] SearchOverviewItems(object item, int childIndex, int childCount, int maxDepth, string[] descriptionFilters, string[] fieldNameFilters, string[] fieldValueFilters);
        AnalyzerCommandResult SelectOverviewItem(object item);
        object SelectedOverviewItem { get; }

        AnalyzerCommandResult GetLogicSignalsState(long timeInPicoseconds, out ushort logicSignalsState);
        AnalyzerCommandResult FindLogicSignalsTransition(long fromTimeInPicoseconds, long toTimeInPicoseconds, ushort signalsMask, LogicSignalTransitionType transitionType, out ushort foundLogicSignalsState, out long foundTimeInPicoseconds);

        IEnumerable<RunningTask> RunningTasks { get; }
        AnalyzerCommandResult AbortRunningTask(string name);
        byte[] GetSettings();
        AnalyzerCommandResult ConfigureSettings(byte[] settings);
        AnalyzerCommandResult CancelUserInteraction();
        AnalyzerCommandResult InsertComment(string comment, string overviewName);
    }
}

namespace Pelrivia.Platform.RemoteControl
{
    /// <summary>
    /// What the platform calls on a remote-control plug-in once it has loaded it.
    /// </summary>
    public interface IAnalyzerController<TCommands>
    {
        void InitializeController(TCommands commands);
    }
}
