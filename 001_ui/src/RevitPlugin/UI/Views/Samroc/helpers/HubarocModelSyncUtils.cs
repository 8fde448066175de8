/*
 * Turns the element uids tracked as added, modified or deleted into a model update and sends it
 * over a WebSocket. BuildUpdatePayload takes GlobalData.Gate and then HubarocUpdationDto.Gate.
 * Under those locks it rebuilds the GlobalData caches for each tracked element from the active
 * Revit document, copies the cached values into a ProjectDataDTO, and clears the tracked sets.
 * SendUpdatePayloadAsync then takes sessionManager.WsSendLock and writes a "dataUpdation" marker
 * followed by the payload. Because the tracked sets are cleared during the build, a send that
 * fails afterwards does not put those changes back for a later attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Run;
using RevitPlugin.UI.Views.Samroc.components;
using RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning;

namespace RevitPlugin.UI.Views.Samroc.helpers
{
    /// <summary>
    /// Tells the build whether the change being synchronized came from an undo or a redo; either
    /// flag set triggers the CYMEVIO refresh before any lock is taken.
    /// </summary>
    public struct ChangeMetaData
    {
        public bool IsUndo { get; set; }
        public bool IsRedo { get; set; }
    }
    public static class HubarocModelSyncUtils
    {
        /// <summary>
        /// Returns null in these cases: the token was canceled, nothing is tracked, there is no
        /// active document, the socket is closed, or an exception occurs. Otherwise it returns uid
        /// copies plus a DTO that holds cached data only for the added and modified elements that
        /// still resolve.
        /// </summary>
        public static HubarocToSendForUpdationDto BuildUpdatePayload(
            UIApplication uiApp,
            HubarocSessionManager sessionManager,
            ChangeMetaData changeMetaData,
            CancellationToken cancellationToken)
        {
            if (uiApp == null) throw new ArgumentNullException(nameof(uiApp));
            if (sessionManager == null) throw new ArgumentNullException(nameof(sessionManager));

            // The token is checked only here; once this check passes, a later cancellation does
            // not stop the build.
            if (cancellationToken.IsCancellationRequested)
            {
                InputOutput.Log("SynchronizeModel skipped because the debounce token was canceled before execution.");
                return null;
            }

            try
            {
                InputOutput.Log(
                    $"SynchronizeModel start. isUndo={changeMetaData.IsUndo}, isRedo={changeMetaData.IsRedo}, tokenCanceled={cancellationToken.IsCancellationRequested}");

                // The refresh runs before the locks below are taken; an exception from it goes to
                // the catch at the end and skips the whole build.
                if (changeMetaData.IsUndo || changeMetaData.IsRedo)
                {
                    RefreshCymevioForUndoRedo(uiApp, sessionManager);
                }

                HubarocToSendForUpdationDto projectDataDto = null;

                // The two gates are always nested in this order here; code elsewhere that takes
                // both in the reverse order could deadlock against this method.
                lock (GlobalData.Gate)
                {
                    lock (HubarocUpdationDto.Gate)
                    {
                        InputOutput.Log(
                            $"SynchronizeModel tracked uid snapshot. added={HubarocUpdationDto.AddedUids.Count}, modified={HubarocUpdationDto.ModifiedUids.Count}, deleted={HubarocUpdationDto.DeletedUids.Count}");

                        // A logical-pinning change alone counts as work, so a pin-only change
                        // still produces a payload, with empty uid sets and the current pinned
                        // ids.
                        if (HubarocUpdationDto.AddedUids.Count <= 0 && HubarocUpdationDto.ModifiedUids.Count <= 0 &&
                            HubarocUpdationDto.DeletedUids.Count <= 0 && !LoggicalPinningUI.IsLoggicallyPinnedElementIdsChanged)
                        {
                            InputOutput.Log("SynchronizeModel exiting early: no tracked uid changes to process.");
                            ClearTrackedUpdateState();
                            return null;
                        }

                        // Throwing here lands in the catch below, which returns null without
                        // clearing the tracked sets, so the changes stay queued.
                        var doc = uiApp.ActiveUIDocument?.Document
                                  ?? throw new Exception("Document is null");

                        // Tracked uids are merged into one set, so a uid listed as both added and
                        // modified is refreshed once.
                        var trackedUids = new HashSet<string>();
                        trackedUids.UnionWith(HubarocUpdationDto.AddedUids);
                        trackedUids.UnionWith(HubarocUpdationDto.ModifiedUids);

                        // A uid that is both added and deleted is dropped from the refresh.
                        // Example: added {a, b} and deleted {b} refreshes only a, and b is also
                        // removed from GlobalData.
                        foreach (var deletedUid in HubarocUpdationDto.DeletedUids)
                        {
                            trackedUids.Remove(deletedUid);
                            GlobalData.RemoveElement(deletedUid);
                        }

                        foreach (var uid in trackedUids)
                        {
                            Element el = doc.GetElement(uid);
                            // An insulation element is replaced by its host, so the caches below
                            // are keyed by the host's UniqueId, which can differ from the tracked
                            // uid.
                            el = Command.ResolveInsulationToHostElement(el);
                            if (el == null || el.Category == null)
                            {
                                InputOutput.Log("Skipping update for missing element: " + uid);
                                continue;
                            }
                            GlobalData.BaseModelElements.Add(el.UniqueId);
                            GlobalData.BaseFileDeConversion[el.Id.GetIdValue()] = el.UniqueId;
                            GlobalData.IsPinned[el.UniqueId] = el.Pinned == true ? 1 : 0;

                            // The six values are min X, Y, Z, then max X, Y, Z. They are stored as
                            // Coordinates and passed again to the OBB builder below. Here
                            // RotateTransform is passed as is, even when null.
                            double[] coord = Command.GetBoundingBox2(el, GlobalData.RotateTransform);
                            GlobalData.InsulationThickness[el.UniqueId] = Command.GetInsulationThickness(el);
                            GlobalData.Coordinates[el.UniqueId] = new Dictionary<string, double>
                            {
                                { "MinX", coord[0] },
                                { "MinY", coord[1] },
                                { "MinZ", coord[2] },
                                { "MaxX", coord[3] },
                                { "MaxY", coord[4] },
                                { "MaxZ", coord[5] }
                            };
                            GlobalData.ConnectedElements[el.UniqueId] = Command.GetConnectedElements(doc, el);
                            var elemConnectors = Command.GetConnectorDtos(el);
                            // An element without connectors gets an empty list rather than no
                            // entry, so the direct lookup when the DTO is built finds a key.
                            GlobalData.ElementConnectors[el.UniqueId] = elemConnectors.Count > 0
                                ? elemConnectors
                                : new List<ConnectorDto>();

                            GlobalData.Categories[el.UniqueId] = el.Category.Name;
                            // Unlike the bounding box call, these calls fall back to the identity
                            // transform when no rotation is set.
                            GlobalData.Orientation[el.UniqueId] = Command.GetOrientation(el, GlobalData.RotateTransform ?? Transform.Identity);

                            GlobalData.Documents[el.UniqueId] = doc;

                            GlobalData.Conversion[el.UniqueId] = el.Id.GetIdValue();

                            GlobalData.XYSlopes[el.UniqueId] = Command.CalculateSlopes(el, GlobalData.RotateTransform ?? Transform.Identity);

                            GlobalData.ElementSlope[el.UniqueId] = Command.Elevation(el, GlobalData.RotateTransform ?? Transform.Identity);

                            // Update OBB coordinates
                            Transform instanceTransform = GlobalData.Instances.ContainsKey(el.Document) ? GlobalData.Instances[el.Document] : Transform.Identity;
                            // The rotation is applied on top of the transform registered for the
                            // element's document; a document with no registered transform uses the
                            // identity.
                            Transform combinedTransform = (GlobalData.RotateTransform ?? Transform.Identity).Multiply(instanceTransform);

                            OBBSerializable obb = Command.CreateOBBFromElement(el, doc.ActiveView, combinedTransform, coord);

                            // When no OBB can be built, any OBB already cached for this uid is
                            // kept, and the DTO includes it.
                            if (obb != null)
                            {
                                GlobalData.ElementOBBs[el.UniqueId] = obb;
                            }


                        }

                        // The method returns here before the tracked sets are cleared, so the
                        // changes are kept for the next call even though the GlobalData caches
                        // were already refreshed.
                        if (sessionManager.Ws == null || sessionManager.Ws.State != WebSocketState.Open)
                        {
                            InputOutput.Log("WebSocket is not open (skipping UpdateProjectData).");
                            return null;
                        }

                        bool trackedUidsAndCoordinatesMismatch = false;
                        InputOutput.Log("Model sync snapshot lock acquired");

                        var hubarocHelpers = new HubarocHelpers();
                        hubarocHelpers.CleanUpInfinity();


                        if (HubarocUpdationDto.AddedUids.Count > 0 || HubarocUpdationDto.ModifiedUids.Count > 0 || HubarocUpdationDto.DeletedUids.Count > 0 || LoggicalPinningUI.IsLoggicallyPinnedElementIdsChanged)
                        {
                            InputOutput.Log("There are some changes to update");
                            var hubarocUids = new HashSet<string>(HubarocUpdationDto.AddedUids);
                            hubarocUids.UnionWith(HubarocUpdationDto.ModifiedUids);
                            // The uids are resolved again through the document and the host
                            // lookup. Only those with cached coordinates are kept, so unresolved
                            // elements are left out of the DTO. The other dictionaries are read by
                            // direct index in the loop, so a key missing from any of them throws,
                            // and the catch returns null.
                            hubarocUids = new HashSet<string>(
                                hubarocUids
                                    .Select(uid => doc.GetElement(uid))
                                    .Select(el => Command.ResolveInsulationToHostElement(el))
                                    .Select(el => el?.UniqueId!)
                                    .Where(uid => !string.IsNullOrWhiteSpace(uid) && GlobalData.Coordinates.ContainsKey(uid)));
                            InputOutput.Log("Added and modified uids: " + hubarocUids.Count);

                            // Floor and ceiling ids are collected into sets for membership tests;
                            // only tracked uids that are also listed floors or ceilings are sent
                            // in Floors1 and Ceilings1.
                            var filteredFloorUids = new HashSet<string>();
                            var filteredCeilingUids = new HashSet<string>();
                            foreach (var floor in GlobalData.floors1)
                            {
                                filteredFloorUids.Add(floor.id);
                            }
                            foreach (var ceiling in GlobalData.ceilings1)
                            {
                                filteredCeilingUids.Add(ceiling.id);
                            }

                            var dto = new ProjectDataDTO
                            {
                                LogicallyPinnedElementIds = LoggicalPinningUI.GetCurrentLogicallyPinnedElementIds()
                            };
                            foreach (var uid in hubarocUids)
                            {
                                var coordinates = GlobalData.Coordinates[uid];
                                // Dictionary.Add would throw on a duplicate key, but hubarocUids
                                // is a set, so each uid is added once.
                                dto.Coordinates.Add(uid, GlobalData.Coordinates[uid]);
                                dto.Conversion.Add(uid, GlobalData.Conversion[uid]);
                                dto.InsulationThickness.Add(uid, GlobalData.InsulationThickness[uid]);
                                dto.Categories.Add(uid, GlobalData.Categories[uid]);
                                InputOutput.Log("Categories added");
                                if (GlobalData.slopedPipes.Contains(uid))
                                {
                                    dto.SlopePipes.Add(uid);
                                }
                                dto.ConnectedElements.Add(uid, GlobalData.ConnectedElements[uid]);
                                dto.ElementSlopes.Add(uid, GlobalData.ElementSlope[uid]);
                                if (GlobalData.ExternalWalls.ContainsKey(uid))
                                {
                                    dto.externalWalls.Add(uid, GlobalData.ExternalWalls[uid]);
                                }
                                dto.orientation.Add(uid, GlobalData.Orientation[uid]);
                                dto.IsPinned.Add(uid,GlobalData.IsPinned[uid]);
                                if (GlobalData.ImmovablePipes.Contains(uid))
                                {
                                    dto.ImmovablePipes.Add(uid);
                                }
                                dto.XYSlopes.Add(uid, GlobalData.XYSlopes[uid]);
                                if (GlobalData.ElementOBBs.ContainsKey(uid))
                                {
                                    dto.ElementOBBs.Add(uid, GlobalData.ElementOBBs[uid]);
                                }
                                dto.ElementConnectors.Add(uid, GlobalData.ElementConnectors[uid]);

                                // Floor and ceiling entries reuse the same cached bounds as
                                // Coordinates instead of recomputing them.
                                if (filteredFloorUids.Contains(uid))
                                    dto.Floors1.Add(new Run.Floor(
                                        uid,
                                        coordinates["MinX"], coordinates["MinY"], coordinates["MinZ"],
                                        coordinates["MaxX"], coordinates["MaxY"], coordinates["MaxZ"]
                                    ));

                                if (filteredCeilingUids.Contains(uid))
                                    dto.Ceilings1.Add(new Run.Ceiling(
                                        uid,
                                        coordinates["MinX"], coordinates["MinY"], coordinates["MinZ"],
                                        coordinates["MaxX"], coordinates["MaxY"], coordinates["MaxZ"]
                                    ));

                            }

                            if (dto.Floors1 != null)
                            {
                                // Floors are ordered by ascending top elevation. For example,
                                // floors with MaxZ 3.0 and 0.0 end up as 0.0 then 3.0. Ceilings
                                // get the same ordering below.
                                dto.Floors1.Sort((f1, f2) => f1.MaxZ.CompareTo(f2.MaxZ));
                            }

                            if (dto.Ceilings1 != null)
                            {
                                dto.Ceilings1.Sort((c1, c2) => c1.MaxZ.CompareTo(c2.MaxZ));
                            }

                            // These project-wide settings are copied from GlobalData on every
                            // update, whichever elements changed.
                            dto.branching = GlobalData.branching;
                            dto.Title = GlobalData.Title;
                            dto.MaintenanceGaps = GlobalData.MaintenanceGaps;
                            dto.MaintenanceGap = GlobalData.MaintenanceGap;
                            dto.FalseCeilingHeight = GlobalData.FalseCeilingHeight;
                            dto.GroupedElementGroups = GlobalData.GroupedElementGroups;
                            dto.BendAngleMaximums = GlobalData.BendAngleMaximums;
                            dto.MaxMovementAllowed = GlobalData.MaxMovementAllowed;
                            dto.MoveAirTerminalsWithDucts = GlobalData.MoveAirTerminalsWithDucts;
                            dto.LftBound = GlobalData.lft_bound;
                            dto.RgtBound = GlobalData.rgt_bound;

                            // The uid sets are copied into new HashSets because
                            // ClearTrackedUpdateState empties the shared sets before this payload
                            // is returned.
                            projectDataDto = new HubarocToSendForUpdationDto
                            {
                                DeletedUids = new HashSet<string>(HubarocUpdationDto.DeletedUids),
                                ModifiedUids = new HashSet<string>(HubarocUpdationDto.ModifiedUids),
                                AddedUids = new HashSet<string>(HubarocUpdationDto.AddedUids),
                                UpdatedProjectData = dto
                            };
                        }
                        else
                        {
                            trackedUidsAndCoordinatesMismatch = true;
                        }

                        // Both branches clear the tracked state; only the return value differs.
                        if (trackedUidsAndCoordinatesMismatch || projectDataDto == null)
                        {
                            ClearTrackedUpdateState();
                            return null;
                        }
                        else 
                        {
                            ClearTrackedUpdateState();
                        }
                    }
                }

                // The payload is returned after both locks are released, so sending it does not
                // hold the model gates.
                return projectDataDto;
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into null. If it happened before a clear, the
                // tracked sets are left as they were.
                InputOutput.Log("Error in SynchronizeModel: " + ex.Message);
                InputOutput.Log("Error in SynchronizeModel: " + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Sends nothing when the payload or its DTO is null. Exceptions, including cancellation
        /// while waiting for the lock, are logged rather than rethrown.
        /// </summary>
        public static async Task SendUpdatePayloadAsync(
            HubarocSessionManager sessionManager,
            HubarocToSendForUpdationDto data,
            CancellationToken cancellationToken)
        {
            if (sessionManager == null) throw new ArgumentNullException(nameof(sessionManager));

            if (data?.UpdatedProjectData == null)
            {
                InputOutput.Log("Data or UpdatedProjectData is null, skipping send");
                return;
            }

            bool lockAcquired = false;
            try
            {
                // Waits at most 10 seconds for the send lock; if the caller's token is canceled
                // during the wait, an exception goes to the catch with lockAcquired still false.
                lockAcquired = await sessionManager.WsSendLock.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
                if (!lockAcquired)
                {
                    InputOutput.Log("WebSocket send lock not acquired (skipping UpdateProjectData).");
                    return;
                }

                // The socket state is checked again under the lock because it can change between
                // the build and the send.
                if (sessionManager.Ws == null || sessionManager.Ws.State != WebSocketState.Open)
                {
                    InputOutput.Log("WebSocket is not open when sending update payload.");
                    return;
                }

                if (sessionManager.WsCts == null)
                {
                    InputOutput.Log("WebSocket cancellation token source is null when sending update payload.");
                    return;
                }

                // The marker and the payload go out under one hold of the lock, so no other sender
                // that also uses WsSendLock can write between them. Both writes use WsCts.Token,
                // not the caller's token.
                await HubarocWebSocketManager.SendJsonAsync("dataUpdation", sessionManager.Ws, sessionManager.WsCts.Token);
                InputOutput.Log("dataUpdation message sent");

                await HubarocWebSocketManager.SendJsonAsync(data, sessionManager.Ws, sessionManager.WsCts.Token);
                InputOutput.Log("ProjectDataDTO sent successfully");
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error during WebSocket send: " + ex.Message);
                InputOutput.Log("Stack trace: " + ex.StackTrace);
            }
            finally
            {
                // The lock is released only when the wait succeeded; releasing a SemaphoreSlim
                // that was not acquired would raise its count.
                if (lockAcquired)
                {
                    sessionManager.WsSendLock.Release();
                }
            }
        }
        /// <summary>
        /// Throws when there is no active document; BuildUpdatePayload's catch then returns null.
        /// The CYMEVIO start event is raised only when HubarocTree is set.
        /// </summary>
        private static void RefreshCymevioForUndoRedo(UIApplication uiApp, HubarocSessionManager sessionManager)
        {
            InputOutput.Log("SynchronizeModel detected undo/redo. Executing safe CYMEVIO refresh in Revit context.");

            var doc = uiApp.ActiveUIDocument?.Document
                      ?? throw new Exception("Document is null");

            if (sessionManager.HubarocTree == null)
            {
                InputOutput.Log("SynchronizeTable: HubarocTree is null, skipping query and Cymevio raise.");
                return;
            }

            InputOutput.Log("SynchronizeTable: calling CymevioMonitor.RaiseCymevioStart");
            RevitPlugin.commands.CymevioMonitor.RaiseCymevioStart();
            InputOutput.Log("SynchronizeTable: CymevioMonitor.RaiseCymevioStart call returned");
        }
        /// <summary>
        /// Empties the shared tracked sets and the pinning flag. In this file it is called only
        /// while both gates in BuildUpdatePayload are held.
        /// </summary>
        private static void ClearTrackedUpdateState()
        {
            HubarocUpdationDto.DeletedUids.Clear();
            HubarocUpdationDto.ModifiedUids.Clear();
            HubarocUpdationDto.AddedUids.Clear();
            LoggicalPinningUI.IsLoggicallyPinnedElementIdsChanged = false;
        }
    }
}
