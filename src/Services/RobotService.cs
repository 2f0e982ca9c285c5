/*
 * Drives named robots either as in-process simulations that only track a connected flag, or
 * through a Webots TCP bridge client kept per robot name. Each public operation checks
 * cancellation, robot commands also check the emergency-stop latch, and then the code branches on
 * the execution mode. Webots commands all pass through SendWebotsMotionAsync. It looks up the
 * client registered by ConnectAsync and, for moves, polls status until the robot is idle, alarmed
 * or out of time. Simulation commands require an earlier ConnectAsync in Simulation mode, and they
 * only log and echo the command. The optional point catalog validates point names and joint
 * counts, is pushed to the bridge after connecting, and stores taught points.
 */
using SDM.Plugin.SDK.Registration;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Robot;
using SDM.Safety.Abstractions;
using SDM.Webots.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.FlowNodes.Robot.Services;

/// <summary>
/// 机器人服务。
/// 提供两种执行模式：
/// 1. Simulation：纯进程内仿真，仅维护机器人连接状态；
/// 2. Webots：通过 Webots TCP bridge 驱动外部 Webots 控制器。
///
/// 若既不是 Simulation 也不是 Webots，则直接返回失败结果。
/// </summary>
[Singleton<IRobotService>]
public sealed class RobotService : IRobotService
{
    /// <summary>
    /// Upper bound for opening the TCP connection to the bridge in ConnectWebotsAsync.
    /// </summary>
    private static readonly TimeSpan WebotsConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Longest time WaitUntilIdleAsync keeps polling after a motion command; with the 100 ms
    /// interval below this allows at most about 1200 status reads before the move is reported as
    /// timed out.
    /// </summary>
    private static readonly TimeSpan WebotsMotionTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan WebotsPollInterval = TimeSpan.FromMilliseconds(100);
    private readonly ILogService _logger;
    private readonly IRobotPointCatalog? _pointCatalog;
    private readonly IEmergencyStopLatch? _emergencyStopLatch;
    /// <summary>
    /// Simulated state per robot name; the comparer ignores case, so "Arm1" and "arm1" share one
    /// entry. Entries are never removed here, and disconnecting only clears the flag.
    /// </summary>
    private readonly ConcurrentDictionary<string, SimulatedRobotState> _simulatedRobots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One bridge client per robot name with the same case-insensitive keys; ConnectWebotsAsync
    /// replaces entries and DisconnectAsync removes and disposes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, WebotsRobotClient> _webotsClients = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every dependency is optional. Without a logger nothing is logged, and without a catalog
    /// points are neither checked, synced nor saved. Without a latch the emergency check never
    /// blocks.
    /// </summary>
    public RobotService(ILogService? logger = null, IRobotPointCatalog? pointCatalog = null, IEmergencyStopLatch? emergencyStopLatch = null)
    {
        _logger = logger;
        _pointCatalog = pointCatalog;
        _emergencyStopLatch = emergencyStopLatch;
    }

    /// <summary>
    /// Connect has no emergency-stop check. In Simulation mode repeated calls reuse one state
    /// object and only overwrite the endpoint and set the flag, so connecting twice is harmless.
    /// </summary>
    public async Task<RobotOperationResult> ConnectAsync(RobotEndpoint endpoint, RobotExecutionMode mode, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var validation = ValidateRobotName(endpoint.RobotName);
        if (validation != null)
        {
            return validation;
        }

        if (mode == RobotExecutionMode.Webots)
        {
            return await ConnectWebotsAsync(endpoint, ct).ConfigureAwait(false);
        }

        if (mode != RobotExecutionMode.Simulation)
        {
            return RealDriverUnavailable();
        }

        var state = _simulatedRobots.GetOrAdd(endpoint.RobotName, _ => new SimulatedRobotState());
        // Endpoint and flag are written under the same lock that readers of IsConnected in this
        // class take.
        lock (state.Sync)
        {
            state.Endpoint = endpoint;
            state.IsConnected = true;
        }

        _logger?.Info($"机器人仿真已连接: {endpoint.RobotName} @ {endpoint.IpAddress}:{endpoint.Port}");
        return RobotOperationResult.Ok(new { endpoint.RobotName, endpoint.IpAddress, endpoint.Port, Mode = mode.ToString() });
    }

    /// <summary>
    /// Reports success even when nothing was connected under that name, in either mode, so it can
    /// be called repeatedly.
    /// </summary>
    public Task<RobotOperationResult> DisconnectAsync(string robotName, RobotExecutionMode mode, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var validation = ValidateRobotName(robotName);
        if (validation != null)
        {
            return Task.FromResult(validation);
        }

        if (mode == RobotExecutionMode.Webots)
        {
            // Removing before disposing means later commands for this name fail as not connected
            // instead of reaching a disposed client.
            if (_webotsClients.TryRemove(robotName, out var client))
            {
                client.Dispose();
            }

            _logger?.Info($"Webots 机器人已断开: {robotName}");
            return Task.FromResult(RobotOperationResult.Ok(new { RobotName = robotName, Mode = mode.ToString() }));
        }

        if (mode != RobotExecutionMode.Simulation)
        {
            return Task.FromResult(RealDriverUnavailable());
        }

        // The state entry is kept so a later ConnectAsync in Simulation mode reuses it.
        if (_simulatedRobots.TryGetValue(robotName, out var state))
        {
            lock (state.Sync)
            {
                state.IsConnected = false;
            }
        }

        _logger?.Info($"机器人仿真已断开: {robotName}");
        return Task.FromResult(RobotOperationResult.Ok(new { RobotName = robotName, Mode = mode.ToString() }));
    }

    /// <summary>
    /// Webots moves check the point name and catalog, send the move and then block until the robot
    /// reports idle. Simulated moves only need a connected simulated robot and are logged and
    /// echoed.
    /// </summary>
    public async Task<RobotOperationResult> MoveToAsync(RobotMoveCommand command, RobotExecutionMode mode, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var blocked = TryBlockDueToEmergency();
        if (blocked != null)
        {
            return blocked;
        }

        if (mode == RobotExecutionMode.Webots)
        {
            if (string.IsNullOrWhiteSpace(command.PointName))
            {
                return RobotOperationResult.Fail("目标点名称不能为空");
            }

            var pointValidation = ValidateCatalogPoint(command.RobotName, command.PointName);
            if (pointValidation != null)
            {
                return pointValidation;
            }

            // Whether the robot is connected is checked inside SendWebotsMotionAsync, not by
            // EnsureReady.
            return await SendWebotsMotionAsync(command.RobotName,
                client => client.MovePointAsync(command.RobotName, command.PointName, command.MotionType, command.SpeedPercent, ct), ct).ConfigureAwait(false);
        }

        // For any mode other than Webots, EnsureReady validates the name and returns the
        // driver-unavailable failure unless the mode is Simulation.
        var ready = EnsureReady(command.RobotName, mode);
        if (ready != null)
        {
            return ready;
        }

        if (string.IsNullOrWhiteSpace(command.PointName))
        {
            return RobotOperationResult.Fail("目标点名称不能为空");
        }

        _logger?.Info($"机器人仿真移动: {command.RobotName} -> {command.PointName}, {command.MotionType}, {command.SpeedPercent}%");
        return RobotOperationResult.Ok(command);
    }

    /// <summary>
    /// In Webots mode a pick takes two bridge calls. First a MoveJ at 50 % speed to the pick point,
    /// waited on until idle, then closing the gripper without waiting. If the move fails the
    /// gripper is not touched.
    /// </summary>
    public async Task<RobotOperationResult> PickAsync(RobotPickCommand command, RobotExecutionMode mode, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var blocked = TryBlockDueToEmergency();
        if (blocked != null)
        {
            return blocked;
        }

        if (mode == RobotExecutionMode.Webots)
        {
            if (string.IsNullOrWhiteSpace(command.PickPoint))
            {
                return RobotOperationResult.Fail("取料点名称不能为空");
            }

            var pointValidation = ValidateCatalogPoint(command.RobotName, command.PickPoint);
            if (pointValidation != null)
            {
                return pointValidation;
            }

            var move = await SendWebotsMotionAsync(command.RobotName,
                client => client.MovePointAsync(command.RobotName, command.PickPoint, "MoveJ", 50, ct), ct).ConfigureAwait(false);
            if (!move.Success)
            {
                return move;
            }

            // 到位后闭合夹爪完成取料
            return await SendWebotsMotionAsync(command.RobotName,
                client => client.SetGripperAsync(command.RobotName, true, ct), ct, waitForMotion: false).ConfigureAwait(false);
        }

        // Readiness is checked before the point name, so an unconnected robot reports "not
        // connected" even when the point name is also empty.
        var ready = EnsureReady(command.RobotName, mode);
        if (ready != null)
        {
            return ready;
        }

        if (string.IsNullOrWhiteSpace(command.PickPoint))
        {
            return RobotOperationResult.Fail("取料点名称不能为空");
        }

        _logger?.Info($"机器人仿真取料: {command.RobotName} @ {command.PickPoint}, Lift={command.LiftHeight}mm");
        return RobotOperationResult.Ok(command);
    }

    /// <summary>
    /// Mirrors PickAsync: a MoveJ at 50 % to the place point, waited on until idle, then the
    /// gripper is opened without waiting.
    /// </summary>
    public async Task<RobotOperationResult> PlaceAsync(RobotPlaceCommand command, RobotExecutionMode mode, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var blocked = TryBlockDueToEmergency();
        if (blocked != null)
        {
            return blocked;
        }

        if (mode == RobotExecutionMode.Webots)
        {
            if (string.IsNullOrWhiteSpace(command.PlacePoint))
            {
                return RobotOperationResult.Fail("放料点名称不能为空");
            }

            var pointValidation = ValidateCatalogPoint(command.RobotName, command.PlacePoint);
            if (pointValidation != null)
            {
                return pointValidation;
            }

            var move = await SendWebotsMotionAsync(command.RobotName,
                client => client.MovePointAsync(command.RobotName, command.PlacePoint, "MoveJ", 50, ct), ct).ConfigureAwait(false);
            if (!move.Success)
            {
                return move;
            }

            return await SendWebotsMotionAsync(command.RobotName,
                client => client.SetGripperAsync(command.RobotName, false, ct), ct, waitForMotion: false).ConfigureAwait(false);
        }

        var ready = EnsureReady(command.RobotName, mode);
        if (ready != null)
        {
            return ready;
        }

        if (string.IsNullOrWhiteSpace(command.PlacePoint))
        {
            return RobotOperationResult.Fail("放料点名称不能为空");
        }

        _logger?.Info($"机器人仿真放料: {command.RobotName} @ {command.PlacePoint}, Drop={command.DropHeight}mm");
        return RobotOperationResult.Ok(command);
    }

    /// <summary>
    /// The Webots branch checks no point name, catalog or joint count, and it does not wait for
    /// motion, because teaching only stores a point.
    /// </summary>
    public async Task<RobotOperationResult> SendPointAsync(RobotPointCommand command, RobotExecutionMode mode, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var blocked = TryBlockDueToEmergency();
        if (blocked != null)
        {
            return blocked;
        }

        if (mode == RobotExecutionMode.Webots)
        {
            // X/Y 写入 joint1/joint2，Angle 写入 joint6
            var jointsDeg = new[] { command.X, command.Y, 0d, 0d, 0d, command.Angle };
            // Example: PointIndex 3, X 10, Y 20 and Angle 90 teach point "P3" with joints {10, 20,
            // 0, 0, 0, 90}.
            return await SendWebotsMotionAsync(command.RobotName,
                client => client.TeachPointAsync(command.RobotName, $"P{command.PointIndex}", jointsDeg, ct), ct, waitForMotion: false).ConfigureAwait(false);
        }

        var ready = EnsureReady(command.RobotName, mode);
        if (ready != null)
        {
            return ready;
        }

        _logger?.Info($"机器人仿真发送点位: {command.RobotName} P{command.PointIndex}=({command.X}, {command.Y}, {command.Angle})");
        return RobotOperationResult.Ok(command);
    }

    public async Task<RobotOperationResult> GoHomeAsync(string robotName, int speedPercent, RobotExecutionMode mode, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var blocked = TryBlockDueToEmergency();
        if (blocked != null)
        {
            return blocked;
        }

        if (mode == RobotExecutionMode.Webots)
        {
            // Homing is a motion, so this call waits until the robot reports idle or the 120 s
            // limit passes.
            return await SendWebotsMotionAsync(robotName,
                client => client.GoHomeAsync(robotName, speedPercent, ct), ct).ConfigureAwait(false);
        }

        var ready = EnsureReady(robotName, mode);
        if (ready != null)
        {
            return ready;
        }

        _logger?.Info($"机器人仿真回原点: {robotName}, {speedPercent}%");
        return RobotOperationResult.Ok(new { RobotName = robotName, SpeedPercent = speedPercent });
    }

    public async Task<RobotOperationResult> SetGripperAsync(string robotName, bool closed, RobotExecutionMode mode, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var blocked = TryBlockDueToEmergency();
        if (blocked != null)
        {
            return blocked;
        }

        if (mode == RobotExecutionMode.Webots)
        {
            // Gripper changes return right after the bridge accepts them, with the response
            // payload as output.
            return await SendWebotsMotionAsync(robotName,
                client => client.SetGripperAsync(robotName, closed, ct), ct, waitForMotion: false).ConfigureAwait(false);
        }

        var ready = EnsureReady(robotName, mode);
        if (ready != null)
        {
            return ready;
        }

        _logger?.Info($"机器人仿真夹爪: {robotName} {(closed ? "闭合" : "打开")}");
        return RobotOperationResult.Ok(new { RobotName = robotName, GripperClosed = closed });
    }

    /// <summary>
    /// Never returns a failure result. A blank name, an unknown robot, a null payload, a bridge
    /// error or an unsupported mode all give the Disconnected snapshot. In the Webots path only an
    /// OperationCanceledException escapes.
    /// </summary>
    public async Task<RobotStatusSnapshot> GetStatusAsync(string robotName, RobotExecutionMode mode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(robotName))
        {
            return RobotStatusSnapshot.Disconnected;
        }

        if (mode == RobotExecutionMode.Webots)
        {
            if (!_webotsClients.TryGetValue(robotName, out var client))
            {
                return RobotStatusSnapshot.Disconnected;
            }

            try
            {
                var payload = await client.GetStatusAsync(robotName, ct).ConfigureAwait(false);
                return payload == null ? RobotStatusSnapshot.Disconnected : MapStatus(payload);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.Warn($"Webots 状态读取失败: {robotName}, {ex.Message}");
                return RobotStatusSnapshot.Disconnected;
            }
        }

        if (mode == RobotExecutionMode.Simulation && _simulatedRobots.TryGetValue(robotName, out var state))
        {
            bool connected;
            // Reads the flag under the same lock that ConnectAsync and DisconnectAsync use.
            lock (state.Sync)
            {
                connected = state.IsConnected;
            }

            // Arguments follow the order MapStatus uses: connected, not busy, no alarm, no alarm
            // message, not emergency-stopped, gripper open, no current point and no joint values.
            return connected
                ? new RobotStatusSnapshot(true, false, false, null, false, false, null, Array.Empty<double>())
                : RobotStatusSnapshot.Disconnected;
        }

        return RobotStatusSnapshot.Disconnected;
    }

    /// <summary>
    /// Checks run in this order: latch, robot name, trimmed point name, non-empty axis list, then
    /// the exact joint count when a catalog exists. For example, a catalog expecting 6 joints
    /// rejects 7 values with a message naming 6. The point is saved to the catalog only after the
    /// bridge or the simulated readiness check accepts it.
    /// </summary>
    public async Task<RobotOperationResult> TeachNamedPointAsync(string robotName, string pointName, IReadOnlyList<double> axisValues, RobotExecutionMode mode, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var blocked = TryBlockDueToEmergency();
        if (blocked != null)
        {
            return blocked;
        }

        var nameValidation = ValidateRobotName(robotName);
        if (nameValidation != null)
        {
            return nameValidation;
        }

        // Surrounding whitespace is removed, so " P1 " is taught and saved as "P1"; a null or
        // blank name becomes empty and fails.
        var normalizedPoint = pointName?.Trim() ?? string.Empty;
        if (normalizedPoint.Length == 0)
        {
            return RobotOperationResult.Fail("点位名不能为空");
        }

        if (axisValues == null || axisValues.Count == 0)
        {
            return RobotOperationResult.Fail("轴值不能为空");
        }

        if (_pointCatalog != null)
        {
            var expected = _pointCatalog.GetExpectedJointCount(robotName);
            if (axisValues.Count != expected)
            {
                return RobotOperationResult.Fail($"轴值必须为 {expected} 轴");
            }
        }

        if (mode == RobotExecutionMode.Webots)
        {
            // No motion wait here: teaching stores a point rather than moving the robot.
            var teachResult = await SendWebotsMotionAsync(robotName,
                client => client.TeachPointAsync(robotName, normalizedPoint, axisValues, ct), ct, waitForMotion: false).ConfigureAwait(false);
            if (!teachResult.Success)
            {
                return teachResult;
            }

            // A failure while saving is only logged, and the result stays successful.
            TryPersistTaughtPoint(robotName, normalizedPoint, axisValues);
            return RobotOperationResult.Ok(new { RobotName = robotName, PointName = normalizedPoint });
        }

        if (mode != RobotExecutionMode.Simulation)
        {
            return RealDriverUnavailable();
        }

        var ready = EnsureReady(robotName, mode);
        if (ready != null)
        {
            return ready;
        }

        TryPersistTaughtPoint(robotName, normalizedPoint, axisValues);

        _logger?.Info($"机器人仿真示教点位: {robotName}/{normalizedPoint}");
        return RobotOperationResult.Ok(new { RobotName = robotName, PointName = normalizedPoint });
    }

    /// <summary>
    /// Best-effort save: with no catalog it does nothing, and any exception from the catalog
    /// becomes a warning rather than a failed teach.
    /// </summary>
    private void TryPersistTaughtPoint(string robotName, string pointName, IReadOnlyList<double> axisValues)
    {
        if (_pointCatalog == null)
        {
            return;
        }

        try
        {
            _pointCatalog.SavePointJoints(robotName, pointName, axisValues);
        }
        catch (Exception ex)
        {
            _logger?.Warn($"示教点位后落盘失败: {robotName}/{pointName}, {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the bridge payload field by field; a missing joint array becomes an empty one, so
    /// snapshots never hold null joints.
    /// </summary>
    private static RobotStatusSnapshot MapStatus(WebotsRobotStatusPayload payload)
    {
        return new RobotStatusSnapshot(
            payload.IsConnected,
            payload.IsBusy,
            payload.HasAlarm,
            payload.AlarmMessage,
            payload.IsEmergencyStopped,
            payload.GripperClosed,
            payload.CurrentPoint,
            payload.JointsDeg ?? Array.Empty<double>());
    }

    /// <summary>
    /// Any existing client for the name is removed and disposed first, so a reconnect that fails
    /// before registration leaves the robot with no client. The new connection must pass a hello
    /// handshake checked by EnsureSuccess before it is registered, and then the catalog points are
    /// pushed to the bridge. Errors other than cancellation become a failed result, while
    /// cancellation propagates.
    /// </summary>
    private async Task<RobotOperationResult> ConnectWebotsAsync(RobotEndpoint endpoint, CancellationToken ct)
    {
        try
        {
            if (_webotsClients.TryRemove(endpoint.RobotName, out var existing))
            {
                existing.Dispose();
            }

            var client = await WebotsRobotClient.ConnectAsync(endpoint.IpAddress, endpoint.Port, WebotsConnectTimeout, ct).ConfigureAwait(false);
            try
            {
                var hello = await client.HelloAsync(ct).ConfigureAwait(false);
                WebotsRobotClient.EnsureSuccess(hello);
            }
            catch
            {
                client.Dispose();
                throw;
            }

            // Registered only after a successful handshake; the indexer overwrites any entry
            // present at that moment.
            _webotsClients[endpoint.RobotName] = client;

            _logger?.Info($"Webots 机器人已连接: {endpoint.RobotName} @ {endpoint.IpAddress}:{endpoint.Port}");
            // Runs after registration, so if the sync throws, the client stays registered while
            // the outer catch returns a failure.
            await SyncCatalogPointsToBridgeAsync(client, endpoint.RobotName, ct).ConfigureAwait(false);
            return RobotOperationResult.Ok(new
            {
                RobotName = endpoint.RobotName,
                endpoint.IpAddress,
                endpoint.Port,
                Mode = RobotExecutionMode.Webots.ToString()
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.Error($"Webots 机器人连接失败: {endpoint.RobotName}, {ex.Message}");
            return RobotOperationResult.Fail($"Webots 机器人连接失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Pushes each catalog point for the robot to the bridge with TeachPointAsync, one request at a
    /// time. A point whose joint array length differs from the expected count is skipped with a
    /// warning and not counted. For example, with 6 expected, a 5-value point is skipped. Each
    /// response goes through EnsureSuccess, and any exception ends the loop, leaving later points
    /// unsent.
    /// </summary>
    private async Task SyncCatalogPointsToBridgeAsync(WebotsRobotClient client, string robotName, CancellationToken ct)
    {
        if (_pointCatalog == null)
        {
            return;
        }

        var points = _pointCatalog.GetPoints(robotName);
        var expected = _pointCatalog.GetExpectedJointCount(robotName);
        var synced = 0;
        foreach (var (pointName, jointsDeg) in points)
        {
            ct.ThrowIfCancellationRequested();
            if (jointsDeg.Length != expected)
            {
                _logger?.Warn($"跳过无效点位 {pointName}：轴数量必须为 {expected}");
                continue;
            }

            var response = await client.TeachPointAsync(robotName, pointName, jointsDeg, ct).ConfigureAwait(false);
            WebotsRobotClient.EnsureSuccess(response);
            synced++;
        }

        _logger?.Info($"Webots 点位同步完成: {robotName}, {synced} 个点");
    }

    /// <summary>
    /// Validates the name, looks up the client registered by ConnectWebotsAsync and sends through
    /// the given delegate. A rejected response becomes a failure carrying the bridge message, or
    /// its error code when the message is missing. With waitForMotion the output is the final idle
    /// status from WaitUntilIdleAsync; otherwise it is the response payload read as a status
    /// payload.
    /// </summary>
    private async Task<RobotOperationResult> SendWebotsMotionAsync(string robotName, Func<WebotsRobotClient, Task<WebotsResponse>> send, CancellationToken ct, bool waitForMotion = true)
    {
        ct.ThrowIfCancellationRequested();

        var validation = ValidateRobotName(robotName);
        if (validation != null)
        {
            return validation;
        }

        if (!_webotsClients.TryGetValue(robotName, out var client))
        {
            return RobotOperationResult.Fail($"Webots 机器人未连接: {robotName}");
        }

        try
        {
            var response = await send(client).ConfigureAwait(false);
            if (!response.Success)
            {
                return RobotOperationResult.Fail(response.Message ?? $"Webots bridge 错误: {response.ErrorCode}");
            }

            if (waitForMotion)
            {
                var waitResult = await WaitUntilIdleAsync(client, robotName, ct).ConfigureAwait(false);
                if (!waitResult.Success)
                {
                    return waitResult;
                }

                return RobotOperationResult.Ok(waitResult.Output);
            }

            return RobotOperationResult.Ok(response.GetPayload<WebotsRobotStatusPayload>());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.Error($"Webots 机器人命令失败: {robotName}, {ex.Message}");
            return RobotOperationResult.Fail($"Webots 机器人命令失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Polls status every 100 ms under a token linked to the caller's and cancelled after 120 s. It
    /// succeeds once the robot is not busy. It fails on a null status or an alarm, and it returns a
    /// timeout failure when only the internal deadline fired. It throws OperationCanceledException
    /// when the caller cancelled.
    /// </summary>
    private async Task<RobotOperationResult> WaitUntilIdleAsync(WebotsRobotClient client, string robotName, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(WebotsMotionTimeout);

        try
        {
            while (!timeoutCts.IsCancellationRequested)
            {
                var status = await client.GetStatusAsync(robotName, timeoutCts.Token).ConfigureAwait(false);
                if (status == null)
                {
                    return RobotOperationResult.Fail("Webots 状态读取失败");
                }

                if (status.HasAlarm)
                {
                    return RobotOperationResult.Fail(status.AlarmMessage ?? "机器人处于报警状态");
                }

                if (!status.IsBusy)
                {
                    return RobotOperationResult.Ok(status);
                }

                await Task.Delay(WebotsPollInterval, timeoutCts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }

        // Covers the loop ending through its condition after the caller cancelled with no
        // exception thrown, so caller cancellation is never reported as a timeout.
        if (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }

        // With the 120 s limit the message reads "(120s)"; the F0 format drops the fraction.
        return RobotOperationResult.Fail($"Webots 机器人运动超时 ({WebotsMotionTimeout.TotalSeconds:F0}s): {robotName}");
    }

    /// <summary>
    /// Null means the point is acceptable; without a catalog every name is accepted.
    /// </summary>
    private RobotOperationResult? ValidateCatalogPoint(string robotName, string pointName)
    {
        if (_pointCatalog == null)
        {
            return null;
        }

        return _pointCatalog.ContainsPoint(robotName, pointName)
            ? null
            : RobotOperationResult.Fail($"点位不存在: {pointName}");
    }

    /// <summary>
    /// Gate for simulated commands: null only for a non-blank name in Simulation mode whose
    /// simulated robot was connected and not disconnected since. Otherwise the first failing
    /// check's result is returned.
    /// </summary>
    private RobotOperationResult? EnsureReady(string robotName, RobotExecutionMode mode)
    {
        var validation = ValidateRobotName(robotName);
        if (validation != null)
        {
            return validation;
        }

        if (mode != RobotExecutionMode.Simulation)
        {
            return RealDriverUnavailable();
        }

        if (!_simulatedRobots.TryGetValue(robotName, out var state) || !state.IsConnected)
        {
            return RobotOperationResult.Fail($"机器人仿真未连接: {robotName}");
        }

        return null;
    }

    /// <summary>
    /// Callers follow the null-means-valid rule and return any non-null result at once.
    /// </summary>
    private static RobotOperationResult? ValidateRobotName(string robotName)
        => string.IsNullOrWhiteSpace(robotName) ? RobotOperationResult.Fail("机器人名称不能为空") : null;

    /// <summary>
    /// Used for modes other than Simulation and Webots wherever a result is returned;
    /// GetStatusAsync gives a disconnected snapshot instead.
    /// </summary>
    private static RobotOperationResult RealDriverUnavailable()
        => RobotOperationResult.Fail("真实机器人驱动尚未接入；请接入机器人驱动服务或显式选择 Simulation/Webots 模式");

    /// <summary>
    /// Checked before every command that moves, grips or teaches; Connect, Disconnect and GetStatus
    /// skip it. A missing latch counts as inactive.
    /// </summary>
    private RobotOperationResult? TryBlockDueToEmergency()
    {
        if (_emergencyStopLatch?.IsActive == true)
        {
            return RobotOperationResult.Fail("急停已锁存，禁止机器人运动直至整机复位");
        }

        return null;
    }

    /// <summary>
    /// Sync is the lock object guarding IsConnected and Endpoint for one simulated robot.
    /// </summary>
    private sealed class SimulatedRobotState
    {
        public bool IsConnected { get; set; }

        public RobotEndpoint? Endpoint { get; set; }

        public object Sync { get; } = new();
    }
}
