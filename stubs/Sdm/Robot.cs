// Stands in for the SDM SDK (SDM.Plugin.SDK.Robot), which cannot be had here.
namespace SDM.Plugin.SDK.Robot;

public enum RobotExecutionMode { Real, Simulation, Webots }

public interface IRobotService
{
    Task<RobotOperationResult> ConnectAsync(RobotEndpoint endpoint, RobotExecutionMode mode, CancellationToken ct = default);
    Task<RobotOperationResult> DisconnectAsync(string robotName, RobotExecutionMode mode, CancellationToken ct = default);
    Task<RobotOperationResult> MoveToAsync(RobotMoveCommand command, RobotExecutionMode mode, CancellationToken ct = default);
    Task<RobotOperationResult> PickAsync(RobotPickCommand command, RobotExecutionMode mode, CancellationToken ct = default);
    Task<RobotOperationResult> PlaceAsync(RobotPlaceCommand command, RobotExecutionMode mode, CancellationToken ct = default);
    Task<RobotOperationResult> SendPointAsync(RobotPointCommand command, RobotExecutionMode mode, CancellationToken ct = default);
    Task<RobotOperationResult> GoHomeAsync(string robotName, int speedPercent, RobotExecutionMode mode, CancellationToken ct = default);
    Task<RobotOperationResult> SetGripperAsync(string robotName, bool closed, RobotExecutionMode mode, CancellationToken ct = default);
    Task<RobotStatusSnapshot> GetStatusAsync(string robotName, RobotExecutionMode mode, CancellationToken ct = default);
    Task<RobotOperationResult> TeachNamedPointAsync(string robotName, string pointName, IReadOnlyList<double> axisValues, RobotExecutionMode mode, CancellationToken ct = default);
}

public sealed record RobotOperationResult(bool Success, object? Output, string? ErrorMessage)
{
    public static RobotOperationResult Ok(object? output) => new(true, output, null);

    public static RobotOperationResult Fail(string errorMessage) => new(false, null, errorMessage);
}

public sealed record RobotEndpoint(string RobotName, string IpAddress, int Port);

public sealed record RobotMoveCommand(string RobotName, string PointName, int ToolNumber, int WorkpieceNumber, int SpeedPercent, string MotionType);

public sealed record RobotPointCommand(string RobotName, int PointIndex, double X, double Y, double Angle);

public sealed record RobotPickCommand
{
    public string RobotName { get; init; } = string.Empty;
    public string PickPoint { get; init; } = string.Empty;
    public double LiftHeight { get; init; }
}

public sealed record RobotPlaceCommand
{
    public string RobotName { get; init; } = string.Empty;
    public string PlacePoint { get; init; } = string.Empty;
    public double DropHeight { get; init; }
}

public sealed record RobotStatusSnapshot(
    bool IsConnected,
    bool IsBusy,
    bool HasAlarm,
    string? AlarmMessage,
    bool IsEmergencyStopped,
    bool GripperClosed,
    string? CurrentPoint,
    IReadOnlyList<double> JointsDeg)
{
    public static RobotStatusSnapshot Disconnected { get; } = new(false, false, false, null, false, false, null, []);
}

/// <summary>The robots' named points (joint angles in degrees), as the host configures them.</summary>
public interface IRobotPointCatalog
{
    IReadOnlyList<string> GetConfiguredRobotNames();
    IReadOnlyList<string> GetPointNames(string robotName);
    IReadOnlyList<(string PointName, double[] JointsDeg)> GetPoints(string robotName);
    int GetExpectedJointCount(string robotName);
    bool ContainsPoint(string robotName, string pointName);
    void SavePointJoints(string robotName, string pointName, IReadOnlyList<double> jointsDeg);
}
