/*
 * Exposes an analyzer commands object to remote clients by overriding each remote operation and
 * converting arguments and results between the remote types and the command interface types. Most
 * calls pass through HandleReturn or HandleResult, which turn exceptions and AnalyzerCommandResult
 * codes into the remote error types. Overview items are never sent to the client. They are kept in
 * m_itemHandles, and the client gets the list index as an integer handle, with 0 reserved for the
 * root item. Operations that replace the data or the overview clear this table, so clients must
 * fetch handles again afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelrivia.AnalysisPlatform.Api.RemoteControl;

namespace Pelrivia.Platform.NetworkRemoteControl.Analyzer
{
    public class AnalyzerRemoteControlServant : AnalyzerRemoteControlDisp_
    {
        /// <summary>
        /// Handle 0 always means the root item. It is resolved through m_commands rather than the
        /// table, and slot 0 of m_itemHandles holds a null placeholder so that real items start at
        /// 1.
        /// </summary>
        const int Root = 0;
        readonly IAnalyzerCommands m_commands;
        /// <summary>
        /// Maps integer handles to item objects by list index. Entries are only appended, never
        /// removed one by one, so a handle resolves until ReleaseAllOverviewItemHandles clears the
        /// list. Every access locks this list because the Parallel.For batches below read it from
        /// several threads at once.
        /// </summary>
        readonly List<object> m_itemHandles = new List<object>(10240) { null };

        public AnalyzerRemoteControlServant(IAnalyzerCommands commands)
        {
            m_commands = commands;
        }

        public override AppInfo GetAppInfo(Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                var appInfo = m_commands.AppInfo;
                return new AppInfo(appInfo.Id, appInfo.Description, appInfo.Version, appInfo.FileExt, appInfo.Interactive);
            });
        }

        public override void ExitApp(Ice.Current current = null)
        {
            HandleResult(() => m_commands.ExitApp());
        }

        public override string[] GetAvailableDataSources(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.AvailableDataSources);
        }

        public override void SelectDataSource(string dataSourceUniqueId, Ice.Current current = null)
        {
            // A Failed result reaches the client as OperationFailed with this text instead of the
            // generic "Failed".
            HandleResult(() => m_commands.SelectDataSource(dataSourceUniqueId), failedDescription: "The specified data source doesn't exist");
        }

        public override string GetSelectedDataSource(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.SelectedDataSource);
        }

        public override bool IsRecording(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.IsRecording);
        }

        public override RecordingStatus GetRecordingStatus(Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                var status = m_commands.RecordingStatus;
                return new RecordingStatus(status.DataSource, status.DurationSeconds, status.FileSize);
            });
        }

        public override void StartRecording(Ice.Current current = null)
        {
            // The table is cleared before the command runs, whatever its outcome, so handles to
            // items of the previous data stop resolving and the next handle issued is 1.
            ReleaseAllOverviewItemHandles();
            // Starting while already recording arrives as IncorrectState, so clients can tell it
            // apart from a start failure.
            HandleResult(() => m_commands.StartRecording(), incorrectStateDescription: "Analyzer is already recording", failedDescription: "Failed to start recording");
        }

        public override void AbortRecordingAndDiscardTraceFile(Ice.Current current = null)
        {
            HandleResult(() => m_commands.AbortRecordingAndDiscardTraceFile(), incorrectStateDescription: "Analyzer is already stopped", failedDescription: "Failed to abort recording");
            // This runs only if HandleResult returned normally, so a failed or wrong-state abort
            // leaves the handle table intact.
            ReleaseAllOverviewItemHandles();
        }

        public override void StopRecordingAndSaveTraceFile(string filename, bool overwrite, Ice.Current current = null)
        {
            // The filename is placed in the failure text so the client sees which path could not
            // be saved.
            HandleResult(() => m_commands.StopRecordingAndSaveTraceFile(filename, overwrite), incorrectStateDescription: "Analyzer is already stopped", failedDescription: $"Failed to save file '{filename}'");
        }

        public override string GetRecordingOptions(bool relevantOnly, Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.GetRecordingOptions(relevantOnly));
        }

        public override void ConfigureRecordingOptions(string options, Ice.Current current = null)
        {
            HandleResult(() => m_commands.ConfigureRecordingOptions(options), failedDescription: "The provided input cannot be successfully parsed");
        }

        public override void InsertMessage(MessageSeverity severity, string message, Ice.Current current = null)
        {
            HandleResult(() => m_commands.InsertMessage(severity, message), failedDescription: "Must be recording");
        }

        public override bool IsLoading(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.IsLoading);
        }

        public override void StartLoading(string filename, Ice.Current current = null)
        {
            // Handles are released before loading starts, even if the load then fails.
            ReleaseAllOverviewItemHandles();
            HandleResult(() => m_commands.StartLoading(filename));
        }

        /// <summary>
        /// Reference instant for the millisecond start times sent to clients in TraceFileInfo.
        /// </summary>
        static readonly DateTime EpochUtc = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public override TraceFileInfo GetTraceFileInfo(Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                AnalysisPlatform.Api.RemoteControl.TraceFileInfo tfi = m_commands.TraceFileInfo;
                // No open trace file reaches the client as null rather than as an error.
                if (tfi == null)
                {
                    return null;
                }

                // The start time becomes whole milliseconds since EpochUtc, and the cast drops any
                // fraction, so a start 1.5005 seconds after EpochUtc is sent as 1500. A null
                // SoftwareVersion becomes a null string.
                return new TraceFileInfo(tfi.Path, tfi.FileSize, (long)(tfi.StartDateTimeUtc - EpochUtc).TotalMilliseconds, tfi.SoftwareVersion?.ToString(), tfi.DataSource, tfi.UniqueId, tfi.RecordingOptions);
            });
        }

        public override void CloseTraceFile(Ice.Current current = null)
        {
            ReleaseAllOverviewItemHandles();
            HandleResult(() => m_commands.CloseTraceFile());
        }

        public override bool IsModified(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.IsModified);
        }

        public override void SaveChanges(Ice.Current current = null)
        {
            HandleResult(() => m_commands.SaveChanges());
        }

        /// <summary>
        /// Copies a remote marker into the command interface's marker type, carrying only Text and
        /// Color.
        /// </summary>
        static AnalysisPlatform.Api.RemoteControl.AddMarker ConvertAddMarker(Analyzer.AddMarker marker)
        {
            return new AnalysisPlatform.Api.RemoteControl.AddMarker { Text = marker.Text, Color = marker.Color };
        }

        /// <summary>
        /// Converts markers read back from the commands into the remote type, keeping Color, Text
        /// and Time.
        /// </summary>
        static Analyzer.GetMarker ConvertGetMarker(AnalysisPlatform.Api.RemoteControl.GetMarker marker)
        {
            return new Analyzer.GetMarker(marker.Color, marker.Text, marker.Time);
        }

        public override void AddMarkerOnSelectedOverviewItem(Analyzer.AddMarker marker, Ice.Current current = null)
        {
            HandleResult(() => m_commands.AddMarkerOnSelectedOverviewItem(ConvertAddMarker(marker)));
        }

        public override void AddMarkerAtTime(long timeInPicoseconds, Analyzer.AddMarker marker, Ice.Current current = null)
        {
            HandleResult(() => m_commands.AddMarkerAtTime(timeInPicoseconds, ConvertAddMarker(marker)));
        }

        public override GetMarker[] GetMarkers(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.GetMarkers().Select(ConvertGetMarker).ToArray());
        }

        public override void Export(string outputFilename, string exportName, ExportOption[] exportOptions, Ice.Current current = null)
        {
            // The options array becomes a name-to-value dictionary. Two options with the same
            // OptionName make ToDictionary throw before the export runs, and HandleResult reports
            // that as OperationFailed.
            HandleResult(() => m_commands.Export(outputFilename, exportName, exportOptions.ToDictionary(option => option.OptionName, option => option.OptionValue)));
        }

        public override string[] GetAvailableOverviews(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.AvailableOverviews);
        }

        public override string GetSelectedOverview(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.SelectedOverview);
        }

        public override void SelectOverview(string overviewName, Ice.Current current = null)
        {
            // Items of the previous overview lose their handles before the switch is attempted.
            ReleaseAllOverviewItemHandles();
            HandleResult(() => m_commands.SelectOverview(overviewName), failedDescription: "Overview not found");
        }

        public override string[] GetAvailableProtocolLayers(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.AvailableProtocolLayers);
        }

        public override string GetSelectedProtocolLayer(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.SelectedProtocolLayer);
        }

        public override void SelectProtocolLayer(string protocolLayerName, Ice.Current current = null)
        {
            HandleResult(() => m_commands.SelectProtocolLayer(protocolLayerName), failedDescription: "Protocol layer not found");
        }

        public override string GetOverviewQuery(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.CurrentOverviewQuery);
        }

        public override void SetOverviewQuery(string query, Ice.Current current = null)
        {
            HandleResult(() => m_commands.SetOverviewQuery(query), failedDescription: "Invalid query");
        }

        // Overview item handle management

        object TranslateItemHandle(int handle)
        {
            // Resolves a client handle to its item. Root is looked up through m_commands each
            // time, so it never goes stale after a release. With entries for handles 0 to 4,
            // handle 5 or -1 throws ArgumentOutOfRangeException, which the wrappers report as
            // OperationFailed. A handle issued before a release that now lies past Count is
            // rejected the same way.
            if (handle == Root)
            {
                return m_commands.OverviewRootItem;
            }

            lock (m_itemHandles)
            {
                if (handle < 0 || handle >= m_itemHandles.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(handle), "Invalid item handle");
                }

                return m_itemHandles[handle];
            }
        }

        int FindItemHandle(object item)
        {
            lock (m_itemHandles)
            {
                // This is a linear search by equality, so an item that already has a handle reuses
                // it. Otherwise the item is appended and gets the next index.
                var handle = m_itemHandles.IndexOf(item);
                if (handle >= 0)
                {
                    return handle;
                }

                m_itemHandles.Add(item);
                return m_itemHandles.Count - 1;
            }
        }

        int AddItemHandle(object item)
        {
            lock (m_itemHandles)
            {
                // Appends without searching, so fetching the same item twice yields two different
                // handles for it.
                m_itemHandles.Add(item);
                return m_itemHandles.Count - 1;
            }
        }

        public override int OverviewRootItem(Ice.Current current = null)
        {
            // Returns handle 0 without touching the table or m_commands.
            return Root;
        }

        public override string GetOverviewItemDescription(int itemHandle, Ice.Current current = null)
        {
            // The root is answered locally with fixed text. Other handles go through
            // TranslateItemHandle inside HandleReturn.
            if (itemHandle == Root)
            {
                return "Root";
            }
            else
            {
                return HandleReturn(() => m_commands.GetOverviewItemDescription(TranslateItemHandle(itemHandle)));
            }
        }

        public override string[] GetOverviewItemsDescription(int[] itemHandles, Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                var descriptions = new string[itemHandles.Length];
                // Each iteration writes only its own slot of descriptions, so the array needs no
                // lock, and TranslateItemHandle takes the table lock itself.
                Parallel.For(0, itemHandles.Length, i =>
                {
                    var itemHandle = itemHandles[i];

                    if (itemHandle == Root)
                    {
                        descriptions[i] = "Root";
                    }
                    else
                    {
                        try
                        {
                            // A bad handle or a failed lookup is swallowed and leaves null in that
                            // slot, so one entry cannot fail the batch. Handles {0, 3, 999}, with
                            // 999 unknown, give {"Root", the description of 3, null}.
                            descriptions[i] = m_commands.GetOverviewItemDescription(TranslateItemHandle(itemHandle));
                        }
                        catch { }
                    }
                });
                return descriptions;
            });
        }

        public override long GetOverviewItemTimeInPicoseconds(int itemHandle, Ice.Current current = null)
        {
            if (itemHandle == Root)
            {
                return 0;
            }
            else
            {
                return HandleReturn(() => m_commands.GetOverviewItemTimeInPicoseconds(TranslateItemHandle(itemHandle)));
            }
        }

        public override long[] GetOverviewItemsTimeInPicoseconds(int[] itemHandles, Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                var times = new long[itemHandles.Length];
                // This uses the same per-slot pattern as the description batch. Failed slots stay
                // 0, which is also the root's time, so this array alone cannot tell them apart.
                Parallel.For(0, itemHandles.Length, i =>
                {
                    var itemHandle = itemHandles[i];

                    if (itemHandle == Root)
                    {
                        times[i] = 0;
                    }
                    else
                    {
                        try
                        {
                            times[i] = m_commands.GetOverviewItemTimeInPicoseconds(TranslateItemHandle(itemHandle));
                        }
                        catch { } // Keeps default value in case of exception
                    }
                });
                return times;
            });
        }

        public override byte[] GetOverviewItemData(int itemHandle, Ice.Current current = null)
        {
            if (itemHandle == Root)
            {
                return null;
            }
            else
            {
                return HandleReturn(() => m_commands.GetOverviewItemData(TranslateItemHandle(itemHandle)));
            }
        }

        public override byte[][] GetOverviewItemsData(int[] itemHandles, Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                var data = new byte[itemHandles.Length][];
                // Root slots and failed slots both end up null.
                Parallel.For(0, itemHandles.Length, i =>
                {
                    var itemHandle = itemHandles[i];

                    if (itemHandle == Root)
                    {
                        data[i] = null;
                    }
                    else
                    {
                        try
                        {
                            data[i] = m_commands.GetOverviewItemData(TranslateItemHandle(itemHandle));
                        }
                        catch { }
                    }
                });
                return data;
            });
        }

        public override string GetOverviewItemXmlReport(int itemHandle, Ice.Current current = null)
        {
            if (itemHandle == Root)
            {
                return null;
            }
            else
            {
                return HandleReturn(() => m_commands.GetOverviewItemXmlReport(TranslateItemHandle(itemHandle)));
            }
        }

        public override string[] GetOverviewItemsXmlReport(int[] itemHandles, Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                var xmlReports = new string[itemHandles.Length];
                Parallel.For(0, itemHandles.Length, i =>
                {
                    var itemHandle = itemHandles[i];

                    if (itemHandle == Root)
                    {
                        xmlReports[i] = null;
                    }
                    else
                    {
                        try
                        {
                            xmlReports[i] = m_commands.GetOverviewItemXmlReport(TranslateItemHandle(itemHandle));
                        }
                        catch { }
                    }
                });
                return xmlReports;
            });
        }

        public override string GetOverviewItemXmlReportFiltered(int itemHandle, string[] fieldNameFilters, Ice.Current current = null)
        {
            if (itemHandle == Root)
            {
                return null;
            }
            else
            {
                return HandleReturn(() => m_commands.GetOverviewItemXmlReport(TranslateItemHandle(itemHandle), fieldNameFilters));
            }
        }

        public override string[] GetOverviewItemsXmlReportFiltered(int[] itemHandles, string[] fieldNameFilters, Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                var xmlReports = new string[itemHandles.Length];
                Parallel.For(0, itemHandles.Length, i =>
                {
                    var itemHandle = itemHandles[i];

                    if (itemHandle == Root)
                    {
                        xmlReports[i] = null;
                    }
                    else
                    {
                        try
                        {
                            xmlReports[i] = m_commands.GetOverviewItemXmlReport(TranslateItemHandle(itemHandle), fieldNameFilters);
                        }
                        catch { } // Keeps default value in case of exception
                    }
                });
                return xmlReports;
            });
        }

        public override int GetOverviewItemChildCount(int itemHandle, Ice.Current current = null)
        {
            // There is no root shortcut here. Handle 0 is translated to
            // m_commands.OverviewRootItem, and its real child count is returned.
            return HandleReturn(() => m_commands.GetOverviewItemChildCount(TranslateItemHandle(itemHandle)));
        }

        public override int GetOverviewItemChild(int itemHandle, int childIndex, Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                var child = m_commands.GetOverviewItemChild(TranslateItemHandle(itemHandle), childIndex);
                // Every call appends a new handle, even for a child fetched earlier.
                return AddItemHandle(child);
            });
        }

        public override int[] GetOverviewItemChildren(int itemHandle, int childIndex, int childCount, Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                var parent = TranslateItemHandle(itemHandle);
                // Only childCount is checked against the parent's total. childIndex is passed on
                // without a check of its own.
                if (childCount < 0 || childCount > m_commands.GetOverviewItemChildCount(parent))
                {
                    throw new ArgumentOutOfRangeException(nameof(childCount), "Invalid child count");
                }

                var children = new List<object>(childCount);
                // Children are fetched outside the lock. If any fetch throws, the call fails
                // before any handle is assigned.
                for (int i = 0; i < childCount; ++i)
                {
                    children.Add(m_commands.GetOverviewItemChild(parent, childIndex + i));
                }

                lock (m_itemHandles)
                {
                    // Handles are assigned in one locked step, so they are consecutive. With Count
                    // at 7 and three children, the client gets 7, 8 and 9 in child order.
                    var itemHandles = Enumerable.Range(m_itemHandles.Count, children.Count).ToArray();
                    m_itemHandles.AddRange(children);
                    return itemHandles;
                }
            });
        }

        public override int[] SearchOverviewItems(int itemHandle, int childIndex, int childCount, int maxDepth, string[] descriptionFilters, string[] fieldNameFilters, string[] fieldValueFilters, Ice.Current current = null)
        {
            return HandleReturn(() =>
            {
                // The search runs outside the lock. Its results then get consecutive new handles
                // in the same way as GetOverviewItemChildren.
                var foundItems = m_commands.SearchOverviewItems(TranslateItemHandle(itemHandle), childIndex, childCount, maxDepth, descriptionFilters, fieldNameFilters, fieldValueFilters);
                lock (m_itemHandles)
                {
                    var itemHandles = Enumerable.Range(m_itemHandles.Count, foundItems.Length).ToArray();
                    foreach (var found in foundItems)
                    {
                        m_itemHandles.Add(found);
                    }
                    return itemHandles;
                }
            });
        }

        public override void ReleaseAllOverviewItemHandles(Ice.Current current = null)
        {
            lock (m_itemHandles)
            {
                // Re-adding the null placeholder keeps index 0 reserved for the root, so the next
                // issued handle is 1.
                m_itemHandles.Clear();
                m_itemHandles.Add(null);
            }
        }

        public override void SelectOverviewItem(int itemHandle, Ice.Current current = null)
        {
            HandleResult(() => m_commands.SelectOverviewItem(TranslateItemHandle(itemHandle)));
        }

        public override int GetSelectedOverviewItem(Ice.Current current = null)
        {
            // This is not wrapped in HandleReturn, so an exception here leaves the method
            // unconverted.
            var selectedRecord = m_commands.SelectedOverviewItem;
            if (selectedRecord == null)
            {
                // No selection is reported as the root handle.
                return Root;
            }
            
            // Reuses the item's existing handle if it is already in the table. Otherwise a new
            // handle is appended.
            return FindItemHandle(selectedRecord);
        }

        public override void GetLogicSignalsState(long timeInPicoseconds, out int logicSignalsState, Ice.Current current = null)
        {
            // A lambda cannot capture an out parameter, so the value goes through a local and is
            // widened from ushort to int afterward.
            ushort rawLogicSignalsState = 0;
            HandleResult(() => m_commands.GetLogicSignalsState(timeInPicoseconds, out rawLogicSignalsState), failedDescription: "No transition found");
            logicSignalsState = rawLogicSignalsState;
        }

        public override void FindLogicSignalsTransition(long fromTimeInPicoseconds, long toTimeInPicoseconds, int signalsMask, LogicSignalTransitionType transitionType, out int foundLogicSignalsState, out long foundTimeInPicoseconds, Ice.Current current = null)
        {
            ushort localFoundLogicSignalsState = 0;
            long localFoundTimeInPicoseconds = 0;
            // The cast keeps only the low 16 bits of the mask. 0x1FFFF becomes 0xFFFF, and -1 also
            // becomes 0xFFFF.
            HandleResult(() => m_commands.FindLogicSignalsTransition(fromTimeInPicoseconds, toTimeInPicoseconds, (ushort)signalsMask, transitionType, out localFoundLogicSignalsState, out localFoundTimeInPicoseconds));
            foundLogicSignalsState = localFoundLogicSignalsState;
            foundTimeInPicoseconds = localFoundTimeInPicoseconds;
        }

        public override RunningTask[] GetRunningTasks(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.RunningTasks.Select(t => new RunningTask(t.Name, t.ProgressPercent, t.ProgressApplicable)).ToArray());
        }

        public override void AbortRunningTask(string name, Ice.Current current = null)
        {
            HandleResult(() => m_commands.AbortRunningTask(name));
        }

        public override byte[] GetSettings(Ice.Current current = null)
        {
            return HandleReturn(() => m_commands.GetSettings());
        }

        public override void ConfigureSettings(byte[] settings, Ice.Current current = null)
        {
            HandleResult(() => m_commands.ConfigureSettings(settings));
        }

        public override void CancelUserInteraction(Ice.Current current = null)
        {
            HandleResult(() => m_commands.CancelUserInteraction());
        }

        public override void InsertComment(string comment, string overviewName, Ice.Current current = null)
        {
            HandleResult(() => m_commands.InsertComment(comment, overviewName));
        }

        // Handle Return Values

        static T HandleReturn<T>(Func<T> func)
        {
            // IOException becomes FileSystemError and every other exception becomes
            // OperationFailed, each keeping the original message. The IOException clause has to
            // come before the general one.
            try
            {
                return func();
            }
            catch (System.IO.IOException e)
            {
                throw new FileSystemError(e.Message);
            }
            catch (Exception ex)
            {
                throw new OperationFailed(ex.Message);
            }
        }

        protected static void HandleResult(Func<AnalyzerCommandResult> func, string timeoutDescription = "Timeout occurred", string incorrectStateDescription = "Unexpected state", string failedDescription = "Failed")
        {
            // If func throws, every catch rethrows, so the switch only ever sees a value that func
            // actually returned.
            var result = AnalyzerCommandResult.Success;
            try
            {
                result = func();
            }
            catch (System.IO.IOException e)
            {
                throw new FileSystemError(e.Message);
            }
            catch (Exception ex)
            {
                // A message beginning with "User Interaction" is reported as a pending prompt
                // rather than a failure. A null message skips the check and becomes
                // OperationFailed.
                if ((ex.Message != null) && (ex.Message.StartsWith("User Interaction")))
                {
                    throw new UserInteractionPending(ex.Message);
                }
                else
                {
                    throw new OperationFailed(ex.Message);
                }
            }

            // Uses the caller's descriptions for Timeout, Failed and IncorrectState. A code not
            // listed here falls out of the switch, and the call returns as if it had succeeded.
            switch (result)
            {
                case AnalyzerCommandResult.Success: return;
                case AnalyzerCommandResult.UserInputRequestPending: throw new UserInteractionPending("Operation paused, user interaction requested");
                case AnalyzerCommandResult.Timeout: throw new OperationFailed(timeoutDescription);
                case AnalyzerCommandResult.Failed: throw new OperationFailed(failedDescription);
                case AnalyzerCommandResult.IncorrectState: throw new IncorrectState(incorrectStateDescription);
            }
        }
    }
}
