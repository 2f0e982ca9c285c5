// Stands in for Webots and its robot bridge controller, which cannot be had here.
// Speaks SDM.Webots.Protocol: one JSON request a line, one JSON answer a line, the robot's status as payload.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SDM.Webots.Protocol;

namespace WebotsBridge;

/// <summary>Keeps per robot name its taught points, joints, current point, gripper and running motion.</summary>
public sealed class WebotsBridgeServer(int port = 0) : IDisposable
{
    private static readonly TimeSpan FullSpeedMotionTime = TimeSpan.FromMilliseconds(50);
    private readonly TcpListener _listener = new(IPAddress.Loopback, port);
    private readonly ConcurrentDictionary<string, RobotState> _robots = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _stop = new();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(_stop.Token));
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
            }
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        using var _ = tcp;
        using var reader = new StreamReader(tcp.GetStream());
        using var writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var helloSaid = false;
        try
        {
            while (await reader.ReadLineAsync(_stop.Token) is { } line)
            {
                BridgeResponse response;
                try
                {
                    var request = JsonSerializer.Deserialize<BridgeRequest>(line, JsonSerializerOptions.Web)!;
                    helloSaid |= request.Command == "hello";
                    response = Handle(request, helloSaid);
                }
                catch (Exception ex) when (ex is JsonException or ArgumentException or KeyNotFoundException)
                {
                    response = new BridgeResponse(false, ex.Message, "BAD_REQUEST", null);
                }

                await writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonSerializerOptions.Web));
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
        }
    }

    private BridgeResponse Handle(BridgeRequest request, bool connected)
    {
        if (request.Command == "hello")
            return new BridgeResponse(true, "Webots bridge ready", null, null);

        ArgumentException.ThrowIfNullOrWhiteSpace(request.Robot, "robot");
        var robot = _robots.GetOrAdd(request.Robot, _ => new RobotState());
        lock (robot)
        {
            robot.Settle();
            string? error = null;
            switch (request.Command)
            {
                case "teach_point":
                    ArgumentException.ThrowIfNullOrWhiteSpace(request.Point, "point");
                    robot.Points[request.Point] = request.JointsDeg ?? throw new ArgumentException("jointsDeg missing");
                    break;
                case "move_point":
                    ArgumentException.ThrowIfNullOrWhiteSpace(request.Point, "point");
                    if (robot.Points.TryGetValue(request.Point, out var joints))
                        robot.StartMotion(request.Point, joints, MotionTime(request.SpeedPercent));
                    else
                        error = $"point {request.Point} is not taught to {request.Robot}";
                    break;
                case "go_home":
                    robot.StartMotion("Home", new double[robot.Joints.Length], MotionTime(request.SpeedPercent));
                    break;
                case "set_gripper":
                    robot.GripperClosed = request.Closed;
                    break;
                case "get_status":
                    break;
                default:
                    return new BridgeResponse(false, $"unknown command {request.Command}", "UNKNOWN_COMMAND", robot.Status(connected));
            }

            return error == null
                ? new BridgeResponse(true, $"{request.Command} done", null, robot.Status(connected))
                : new BridgeResponse(false, error, "POINT_NOT_TAUGHT", robot.Status(connected));
        }
    }

    private static TimeSpan MotionTime(int speedPercent) => FullSpeedMotionTime * 100 / Math.Clamp(speedPercent, 1, 100);

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private sealed record BridgeRequest(string Command, string? Robot, string? Point, int SpeedPercent, bool Closed, double[]? JointsDeg);

    private sealed record BridgeResponse(bool Success, string? Message, string? ErrorCode, WebotsRobotStatusPayload? Payload);

    private sealed class RobotState
    {
        private (string Point, double[] Joints, DateTime End)? _motion;

        public Dictionary<string, double[]> Points { get; } = new();
        public double[] Joints { get; private set; } = new double[6];
        public string? CurrentPoint { get; private set; }
        public bool GripperClosed { get; set; }

        public void StartMotion(string point, double[] joints, TimeSpan duration) =>
            _motion = (point, joints, DateTime.UtcNow + duration);

        /// <summary>Ends the running motion once its time is up: the robot is then at its target.</summary>
        public void Settle()
        {
            if (_motion is { } motion && DateTime.UtcNow >= motion.End)
            {
                (CurrentPoint, Joints, _motion) = (motion.Point, motion.Joints, null);
            }
        }

        public WebotsRobotStatusPayload Status(bool connected) => new()
        {
            IsConnected = connected,
            IsBusy = _motion != null,
            GripperClosed = GripperClosed,
            CurrentPoint = CurrentPoint,
            JointsDeg = Joints
        };
    }
}
