// Stands in for the SDM SDK (SDM.Webots.Protocol), which cannot be had here.
// Protocol with the Webots bridge: one JSON request a line, {"command": ..., "robot": ..., arguments},
// answered by one JSON line {"success", "message", "errorCode", "payload": the robot's status}.
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SDM.Webots.Protocol;

public sealed class WebotsResponse
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string? ErrorCode { get; init; }
    public JsonElement? Payload { get; init; }

    public T? GetPayload<T>() =>
        Payload is { ValueKind: not JsonValueKind.Null } payload ? payload.Deserialize<T>(JsonSerializerOptions.Web) : default;
}

public sealed class WebotsRobotStatusPayload
{
    public bool IsConnected { get; init; }
    public bool IsBusy { get; init; }
    public bool HasAlarm { get; init; }
    public string? AlarmMessage { get; init; }
    public bool IsEmergencyStopped { get; init; }
    public bool GripperClosed { get; init; }
    public string? CurrentPoint { get; init; }
    public double[]? JointsDeg { get; init; }
}

/// <summary>A TCP connection to the Webots bridge; one request at a time.</summary>
public sealed class WebotsRobotClient : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private WebotsRobotClient(TcpClient tcp)
    {
        _tcp = tcp;
        var stream = tcp.GetStream();
        _reader = new StreamReader(stream, Encoding.UTF8);
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    }

    public static async Task<WebotsRobotClient> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct = default)
    {
        var tcp = new TcpClient();
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            await tcp.ConnectAsync(host, port, timeoutCts.Token).ConfigureAwait(false);
            return new WebotsRobotClient(tcp);
        }
        catch (Exception ex)
        {
            tcp.Dispose();
            if (ex is OperationCanceledException && !ct.IsCancellationRequested)
                throw new TimeoutException($"Webots bridge {host}:{port} did not answer within {timeout.TotalSeconds:F0}s");
            throw;
        }
    }

    public static void EnsureSuccess(WebotsResponse response)
    {
        if (!response.Success)
            throw new InvalidOperationException(response.Message ?? $"Webots bridge error: {response.ErrorCode}");
    }

    public Task<WebotsResponse> HelloAsync(CancellationToken ct = default) =>
        SendAsync(new { command = "hello" }, ct);

    public Task<WebotsResponse> MovePointAsync(string robot, string point, string motionType, int speedPercent, CancellationToken ct = default) =>
        SendAsync(new { command = "move_point", robot, point, motionType, speedPercent }, ct);

    public Task<WebotsResponse> SetGripperAsync(string robot, bool closed, CancellationToken ct = default) =>
        SendAsync(new { command = "set_gripper", robot, closed }, ct);

    public Task<WebotsResponse> TeachPointAsync(string robot, string point, IReadOnlyList<double> jointsDeg, CancellationToken ct = default) =>
        SendAsync(new { command = "teach_point", robot, point, jointsDeg }, ct);

    public Task<WebotsResponse> GoHomeAsync(string robot, int speedPercent, CancellationToken ct = default) =>
        SendAsync(new { command = "go_home", robot, speedPercent }, ct);

    public async Task<WebotsRobotStatusPayload?> GetStatusAsync(string robot, CancellationToken ct = default)
    {
        var response = await SendAsync(new { command = "get_status", robot }, ct).ConfigureAwait(false);
        return response.Success ? response.GetPayload<WebotsRobotStatusPayload>() : null;
    }

    private async Task<WebotsResponse> SendAsync(object request, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), ct).ConfigureAwait(false);
            var line = await _reader.ReadLineAsync(ct).ConfigureAwait(false)
                ?? throw new IOException("Webots bridge closed the connection");
            return JsonSerializer.Deserialize<WebotsResponse>(line, JsonSerializerOptions.Web)!;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _tcp.Dispose();
        _gate.Dispose();
    }
}
