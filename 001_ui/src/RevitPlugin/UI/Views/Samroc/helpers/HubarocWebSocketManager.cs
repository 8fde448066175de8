/*
 * Opens and drives the plugin's WebSocket link to the local Hubaroc backend, using the state held
 * in a HubarocSessionManager. EstablishConnection is the entry point: under WsSendLock it reuses
 * an open socket or opens a new one through ConnectWebSocket, which attaches the license session
 * header. SendProjectDataDto then pushes a "ProjData" tag followed by the project payload, and
 * EstablishConnection waits up to 30 seconds for a reply containing "completed".
 * SendLogicalPinningEventAsync takes the same lock so its tag and payload go out back to back. The
 * address comes from BaseUrl, which TrySetSessionBaseUrl must set before BuildWsUri can succeed.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitPlugin.commands;
using MessageBox = System.Windows.Forms.MessageBox;
using static Run.GlobalData;
using RevitPlugin.UI.Views.Samroc.components.secondaryFeatures.LogicalPinning;
using System.Windows.Forms;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Run;
using Run.Services;
using Run.Services.LicensingServer;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RevitPlugin.UI.Views.Samroc.helpers;

/// <summary>
/// Instances hold no fields, so any instance can be passed to EstablishConnection for its receive
/// helpers; connecting and sending are static.
/// </summary>
public class HubarocWebSocketManager
{

    /// <summary>
    /// Holds only the scheme, host and port of the backend, or null. TrySetSessionBaseUrl sets it
    /// and clears it on bad input, ClearSessionBaseUrl clears it, and BuildWsUri reads it.
    /// </summary>
    public static string BaseUrl { get; private set; }
    // Method to wait for a complete response
    public async Task ReceiveProcessCompleteSignal(ClientWebSocket ws, CancellationToken ct, TaskCompletionSource<bool> signal, string message)
    {
        // Reads exactly one complete message and then returns; the while body always ends in
        // return, so it only acts as a guard that skips reading when the token is already
        // cancelled or the socket is not open. The signal is completed only if that message
        // contains the given text. A different message, a Close frame or an exit by the guard
        // leaves the signal pending, so WaitForSignal runs to its timeout.
        try
        {
            // One 64 KB buffer is reused for every fragment; each part is decoded into the
            // StringBuilder before the next ReceiveAsync overwrites it.
            const int bufferSize = 64 * 1024; // 64KB buffer
            byte[] buffer = new byte[bufferSize];

            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var sb = new StringBuilder();
                WebSocketReceiveResult result;
                // A message larger than the buffer arrives over several receives that are appended
                // until EndOfMessage, so a 150 KB reply needs at least three reads (64, 64 and 22
                // KB).
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    // A Close frame ends the wait without touching the signal.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);

                var response = sb.ToString();
                InputOutput.Log("SessionId: " + response, "HuabrocUtils.cs");
                // This is a substring match, so with "completed" any reply containing that word
                // anywhere sets the signal; TrySetResult does nothing if the signal is already
                // set.
                if (response.Contains(message))
                    signal.TrySetResult(true);

                return;
            }
        }
        catch (Exception e)
        {
            InputOutput.Log(e.ToString(), "HuabrocUtils.cs");
            // A cancelled token makes ReceiveAsync throw, so cancellation also lands here and is
            // rethrown as a plain Exception carrying only the original message.
            throw new Exception($"Error in ReceiveLoopAsync: {e.Message}");
        }
    }

    // Wait for the completion signal or timeout
    public async Task<bool> WaitForSignal(TaskCompletionSource<bool> signal, TimeSpan timeout)
    {
        try
        {
            // Races the signal against a delay: with a 30 second timeout it returns true if the
            // signal completes within 30 seconds and false otherwise. Nothing is cancelled when
            // the delay wins, so the signal may still complete later.
            var completed = await Task.WhenAny(signal.Task, Task.Delay(timeout));
            return completed == signal.Task;
        }
        catch (Exception e)
        {
            InputOutput.Log(e.ToString(), "HuabrocUtils.cs");
            throw new Exception($"Error in WaitForSignal: {e.Message}");
        }
    }

    // Method to retrieve a single response as a string
    public async Task<string?> GetResponse(ClientWebSocket ws, CancellationToken ct)
    {
        // Returns the text of the next complete message, or null in four cases: a Close frame, a
        // cancelled token, a socket that is not open on entry, or any exception. Unlike
        // ReceiveProcessCompleteSignal it never throws, so null stands for every kind of failure.
        try
        {
            const int bufferSize = 64 * 1024; // 64KB buffer
            byte[] buffer = new byte[bufferSize];

            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var sb = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);

                var response = sb.ToString();
                return response;
            }

            InputOutput.Log("Receiving Null response", "HuabrocUtils.cs");
            return null;
        }
        catch(Exception e)
        {
            InputOutput.Log("Error in GetResponse: " + e.Message, "HuabrocUtils.cs");
            return null;
        }
    }

    // Method to send JSON data over WebSocket
    public static async Task SendJsonAsync<T>(T data, ClientWebSocket ws, CancellationToken ct)
    {
        // Serializes any value with Newtonsoft.Json and sends it as one complete text message. A
        // plain string such as "ProjData" therefore goes out as a quoted JSON string, which is how
        // the tag messages in this class are sent.
        try
        {
            // Configure JSON serialization settings
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                FloatFormatHandling = FloatFormatHandling.DefaultValue,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore  // Ignore null values to reduce payload size
            };

            // Serialize the data to JSON
            InputOutput.Log("Starting JSON serialization", "HuabrocUtils.cs");
            // Null members are left out and reference loops are skipped instead of throwing, so
            // the payload carries no keys for null values.
            var json = JsonConvert.SerializeObject(data, settings);
            InputOutput.Log($"JSON serialization complete. Size: {json.Length} characters", "HuabrocUtils.cs");

            var bytes = Encoding.UTF8.GetBytes(json);
            InputOutput.Log($"Sending {bytes.Length} bytes over WebSocket", "HuabrocUtils.cs");

            // Send the JSON data as a text message
            InputOutput.Log($"Sending JSON: #############\n{json}\n##############\n", "HuabrocUtils.cs");
            // No lock is taken here; EstablishConnection and SendLogicalPinningEventAsync hold
            // WsSendLock around their tag-and-payload pairs because ClientWebSocket allows only
            // one send at a time.
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
            InputOutput.Log("JSON sent successfully", "HuabrocUtils.cs");
        }
        catch (Exception e)
        {
            InputOutput.Log($"Error in SendJsonAsync: {e.Message}", "HuabrocUtils.cs");
            InputOutput.Log($"Stack trace: {e.StackTrace}", "HuabrocUtils.cs");
            InputOutput.Error("Sending Json failed with error: " + e.ToString(), "HuabrocUtils.cs");
            // Wrap and rethrow the exception with a descriptive message
            throw new Exception($"Error in SendJsonAsync: {e.Message}");
        }
    }

    /// <summary>
    /// Renders a dictionary for logs as key=value pairs joined by a comma and space, so {a:1.5,
    /// b:2} gives "a=1.5, b=2"; null and empty both give "&lt;empty&gt;".
    /// </summary>
    private static string FormatDictionary(Dictionary<string, double> values)
    {
        if (values == null || values.Count == 0)
        {
            return "<empty>";
        }

        return string.Join(", ", values.Select(kvp => $"{kvp.Key}={kvp.Value}"));
    }

    // Establish a connection and send data
    public static async Task<bool> EstablishConnection(HubarocSessionManager sessionManager, HubarocWebSocketManager hubarocWebSocketManager)
    {
        // A fresh acknowledgement source is installed before the lock is taken, so each call waits
        // on its own signal. RunContinuationsAsynchronously keeps code awaiting the signal from
        // running inline inside the receive loop's TrySetResult.
        sessionManager.ProjDataAckTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The lock is held across connect, send and the up-to-30-second wait, so other senders
        // queue behind it; SendLogicalPinningEventAsync gives up after 10 seconds.
        await sessionManager.WsSendLock.WaitAsync();
        try
        {
            // An already open socket returns true at once, without resending project data or
            // waiting for an acknowledgement.
            if (sessionManager.Ws?.State == WebSocketState.Open)
            {
                InputOutput.Log("WebSocket is already open", "HuabrocUtils.cs");
                return true;
            }

            // BuildWsUri is evaluated for this log line, so an unset or rejected BaseUrl throws
            // here, and the method returns false before any socket is created.
            InputOutput.Log($"WebSocket is not open : {sessionManager.Ws?.State.ToString() ?? "null"}, attempting to connect to {BuildWsUri()}", "HuabrocUtils.cs");
            // Both calls throw on failure, which falls to the catch below and turns into a false
            // result.
            await ConnectWebSocket(sessionManager);
            await SendProjectDataDto(sessionManager);

            // The receive task is started but not awaited; it runs alongside WaitForSignal and
            // completes ProjDataAckTcs if the next message contains "completed".
            var receiveTask = hubarocWebSocketManager.ReceiveProcessCompleteSignal(sessionManager.Ws, sessionManager.WsCts.Token, sessionManager.ProjDataAckTcs, "completed");

            var timeout = TimeSpan.FromSeconds(30);

            // When the acknowledgement wins the race, the sync flag is cleared and the connection
            // counts as established.
            if (await hubarocWebSocketManager.WaitForSignal(sessionManager.ProjDataAckTcs, timeout))
            {
                InputOutput.Log("Process complete signal received", "HuabrocUtils.cs");
                Run.GlobalData.SyncingWithBackendFlag = false;
                return true;
            }

            // On timeout the cancellation source is cancelled, which stops the pending receive;
            // any later use of WsCts.Token fails until ConnectWebSocket installs a new source.
            sessionManager.WsCts.Cancel();
            return false;
        }
        catch (Exception e)
        {
            InputOutput.Log($"Error in EstablishConnection: {e.Message}", "HuabrocUtils.cs");
            return false;
        }
        finally
        {
            // Released in finally, so every path frees the lock, including the early return for an
            // open socket and the exception path.
            sessionManager.WsSendLock.Release();
        }
        
    }

    /// <summary>
    /// Modal warning that blocks until dismissed; ConnectWebSocket shows it before throwing when no
    /// license session token exists.
    /// </summary>
    private static void ShowLicenseSessionRequiredMessage()
    {
        MessageBox.Show(
            "A license session is required before the clash connection can open.",
            "License Required",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Shown when the server refuses the handshake in a way IsWebSocketAuthFailure recognises.
    /// </summary>
    private static void ShowLicenseSessionRejectedMessage()
    {
        MessageBox.Show(
            "The license session was rejected.",
            "License Session Rejected",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Walks the exception and each InnerException in turn. It reports an auth failure if any
    /// message contains 401, 403, Unauthorized or Forbidden, ignoring case, so an outer exception
    /// whose inner message mentions 403 also matches.
    /// </summary>
    private static bool IsWebSocketAuthFailure(Exception ex)
    {
        for (var current = ex; current != null; current = current.InnerException)
        {
            // A null message is treated as empty and never matches.
            var message = current.Message ?? string.Empty;
            if (message.IndexOf("401", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("403", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Forbidden", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    // Start and manage WebSocket connection
    public static async Task ConnectWebSocket(HubarocSessionManager sessionManager)
    {
        // Each call stores a new cancellation source and a new ClientWebSocket in the session,
        // replacing whatever was there; EstablishConnection calls it only when the current socket
        // is not open.
        try
        {
            var licenseSessionToken = Run.Services.LicensingServer.LicenseManager.Instance.SessionToken;
            // Without a token the user is warned first. The InvalidOperationException then falls
            // into the general catch below and reaches the caller wrapped as a plain Exception.
            if (string.IsNullOrEmpty(licenseSessionToken))
            {
                ShowLicenseSessionRequiredMessage();
                throw new InvalidOperationException("License session is missing.");
            }
            // The counter restarts at 0 for every new connection.
            sessionManager.BendingActionNos = 0;
            // Create a new cancellation source
            sessionManager.WsCts = new CancellationTokenSource();
            // Create new WebSocket instance
            sessionManager.Ws = new ClientWebSocket();
            // The token travels as a header on the opening handshake; ClientWebSocket options must
            // be set before ConnectAsync.
            sessionManager.Ws.Options.SetRequestHeader("X-License-Session", licenseSessionToken);
            InputOutput.Log("License session attached to WebSocket request.", "HuabrocUtils.cs");
            // Connect to the WebSocket server
            await sessionManager.Ws.ConnectAsync(BuildWsUri(), sessionManager.WsCts.Token);
            InputOutput.Log("WebSocket connected", "HuabrocUtils.cs");
        }
        catch (WebSocketException ex) when (IsWebSocketAuthFailure(ex))
        {
            ShowLicenseSessionRejectedMessage();
            InputOutput.Log($"WebSocket license session was rejected: {ex.Message}", "HuabrocUtils.cs");
            throw;
        }
        catch (Exception e)
        {
            InputOutput.Log($"Error in ConnectWebSocket: {e.Message}", "HuabrocUtils.cs");
            throw new Exception($"Error in ConnectWebSocket: {e.Message}", e);
        }
    }

    // Simple send method for connection
    public static async Task SendProjectDataDto(HubarocSessionManager sessionManager)
    {
        // Builds the project payload from GlobalData and, if the socket is open, sends it as two
        // messages: the "ProjData" tag, then the payload; a socket that is not open is only
        // logged. IsPinned alone is copied into a new dictionary, a snapshot of its entries; every
        // other member refers to the GlobalData value itself.
        try
        {
            // give IsPinned dictionary from pinningFeatures
            var IsPinned = new Dictionary<string, int>(GlobalData.IsPinned);

            // Create object to send to the server
            var projectDataDTO = new ProjectDataDTO
            {
                Coordinates = GlobalData.Coordinates,
                Conversion = GlobalData.Conversion,
                Categories = GlobalData.Categories,
                SlopePipes = GlobalData.slopedPipes,
                ConnectedElements = GlobalData.ConnectedElements,
                ElementSlopes = GlobalData.ElementSlope,
                externalWalls = GlobalData.ExternalWalls,
                orientation = GlobalData.Orientation,
                Floors1 = GlobalData.floors1,
                Floors2 = GlobalData.floors2,
                Ceilings1 = GlobalData.ceilings1,
                Ceilings2 = GlobalData.ceilings2,
                IsPinned = IsPinned, // Use the copied dictionary here
                ImmovablePipes = GlobalData.ImmovablePipes,
                branching = GlobalData.branching,
                MaxClashes = GlobalData.MaxClashes,
                MaintenanceGap = GlobalData.MaintenanceGap,
                Title = GlobalData.Title,
                MaintenanceGaps = GlobalData.MaintenanceGaps,
                GroupedElementGroups = GlobalData.GroupedElementGroups,
                FalseCeilingHeight = GlobalData.FalseCeilingHeight,
                XYSlopes = GlobalData.XYSlopes,
                BendAngleMaximums = GlobalData.BendAngleMaximums,
                ElementOBBs = GlobalData.ElementOBBs,
                MaxMovementAllowed = GlobalData.MaxMovementAllowed,
                ElementConnectors = GlobalData.ElementConnectors,
                MoveAirTerminalsWithDucts = GlobalData.MoveAirTerminalsWithDucts,
                LftBound = GlobalData.lft_bound,
                RgtBound = GlobalData.rgt_bound,
                LogicallyPinnedElementIds = LoggicalPinningUI.GetCurrentLogicallyPinnedElementIds(),
                InsulationThickness = GlobalData.InsulationThickness,
                StructuralFramingsDtos = GlobalData.StructuralFramingsDto,
            };

            // Grouping is logged group by group; a null list or a null group counts as empty, so a
            // payload without groups logs a count of 0.
            var groupedElementGroups = projectDataDTO.GroupedElementGroups ?? new List<List<string>>();
            InputOutput.Log($"[Hubaroc] Sending ProjectDataDTO with {groupedElementGroups.Count} grouped element group(s).", "HuabrocUtils.cs");
            for (var groupIndex = 0; groupIndex < groupedElementGroups.Count; groupIndex++)
            {
                var group = groupedElementGroups[groupIndex] ?? new List<string>();
                InputOutput.Log($"[Hubaroc] Group {groupIndex + 1}: {group.Count} element(s)", "HuabrocUtils.cs");
                InputOutput.Log($"[Hubaroc] Group {groupIndex + 1} members: {string.Join(", ", group)}", "HuabrocUtils.cs");
            }

            // Use the shared WebSocket instance from sessionmanager
            if (sessionManager.Ws.State == WebSocketState.Open)
            {
                // The tag is its own message and the data is the next one, so no other sender may
                // write between these two sends.
                await SendJsonAsync("ProjData", sessionManager.Ws, sessionManager.WsCts.Token);
                await SendJsonAsync(projectDataDTO, sessionManager.Ws, sessionManager.WsCts.Token);
                InputOutput.Log("[Hubaroc] ProjectDataDTO and grouping data sent to server.", "HuabrocUtils.cs");
            }
            else
            {
                InputOutput.Log("WebSocket is not open", "HuabrocUtils.cs");
            }
        }
        catch (Exception e)
        {
            InputOutput.Log($"Error in SendProjectDataDto: {e.Message}", "HuabrocUtils.cs");
            throw new Exception($"Error in SendProjectDataDto: {e.Message}");
        }
        finally
        {
            // The sync flag is cleared on every exit, whether the send succeeded or failed.
            if (GlobalData.SyncingWithBackendFlag)
            {
                GlobalData.SyncingWithBackendFlag = false;
            }
        }
    }

    /// <summary>
    /// Sends the current logical pinning IDs as a tag message followed by the ID collection. Unlike
    /// EstablishConnection it reports every problem as false instead of throwing: a missing or
    /// non-open socket, a missing cancellation source, a lock not obtained within 10 seconds, or a
    /// send error.
    /// </summary>
    public static async Task<bool> SendLogicalPinningEventAsync(HubarocSessionManager sessionManager)
    {
        if (sessionManager?.Ws == null || sessionManager.Ws.State != WebSocketState.Open)
        {
            InputOutput.Log("Logical pinning event skipped: WebSocket is not open.", "HuabrocUtils.cs");
            return false;
        }

        if (sessionManager.WsCts == null)
        {
            InputOutput.Log("Logical pinning event skipped: WebSocket cancellation token is missing.", "HuabrocUtils.cs");
            return false;
        }

        bool lockAcquired = false;
        try
        {
            // The 10 second bound limits how long this waits behind EstablishConnection, which may
            // hold the lock through its 30 second acknowledgement wait.
            lockAcquired = await sessionManager.WsSendLock.WaitAsync(TimeSpan.FromSeconds(10));
            if (!lockAcquired)
            {
                InputOutput.Log("Logical pinning event skipped: WebSocket send lock not acquired.", "HuabrocUtils.cs");
                return false;
            }

            var logicallyPinnedElementIds = LoggicalPinningUI.GetCurrentLogicallyPinnedElementIds();
            await SendJsonAsync("logicalPinnigEvent", sessionManager.Ws, sessionManager.WsCts.Token);
            await SendJsonAsync(logicallyPinnedElementIds, sessionManager.Ws, sessionManager.WsCts.Token);
            InputOutput.Log($"Logical pinning event sent with {logicallyPinnedElementIds.Count} pinned element(s).", "HuabrocUtils.cs");
            return true;
        }
        catch (Exception ex)
        {
            InputOutput.Log($"Error sending logical pinning event: {ex.Message}", "HuabrocUtils.cs");
            InputOutput.Log($"Stack trace: {ex.StackTrace}", "HuabrocUtils.cs");
            return false;
        }
        finally
        {
            // Releases only when WaitAsync returned true; releasing without holding the lock would
            // free the slot of another sender still mid-send.
            if (lockAcquired)
            {
                sessionManager.WsSendLock.Release();
            }
        }
    }

    public static bool TrySetSessionBaseUrl(string httpUrl)
    {
        if (!BackendManager.IsLoopbackHttpUrl(httpUrl, out var parsedBaseUri))
        {
            BaseUrl = null;
            return false;
        }

        BaseUrl = parsedBaseUri.GetLeftPart(UriPartial.Authority);
        return true;
    }

    /// <summary>
    /// After this, BuildWsUri throws until TrySetSessionBaseUrl succeeds again.
    /// </summary>
    public static void ClearSessionBaseUrl()
    {
        BaseUrl = null;
    }

    public static Uri BuildWsUri()
    {
        if (!BackendManager.IsLoopbackHttpUrl(BaseUrl, out var parsedBaseUri))
        {
            throw new InvalidOperationException("Hubaroc session address must be an http or https URL on 127.0.0.1.");
        }

        var baseUrl = parsedBaseUri.GetLeftPart(UriPartial.Authority);
        var scheme = baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" : "ws://";
        var host = baseUrl;
        if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            host = host.Substring("http://".Length);
        }
        else if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            host = host.Substring("https://".Length);
        }

        return new Uri($"{scheme}{host}/api/hubaroc/wsHubaroc");
    }
}
