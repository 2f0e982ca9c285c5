/*
 * Tests that the robot flow nodes and the robot service, in Webots mode, drive an in-process
 * bridge server over TCP on a local port. xUnit builds a new instance for each test, so each test
 * gets its own started bridge and its own rig holding the log, service and point catalog. Most
 * tests connect first, then issue move, gripper, teach or home commands and check the status the
 * bridge reports. The last two tests use a bare listener instead of the bridge, either closed or
 * scripted, to check the connection failure messages.
 */
using System.Net;
using System.Net.Sockets;
using Plugin.FlowNodes.Robot.Nodes;
using SDM.Flow.Abstractions.Values;
using SDM.Plugin.SDK.Robot;
using SDM.Variable.Models;
using SDM.Webots.Protocol;
using WebotsBridge;

namespace Plugin.FlowNodes.Robot.Tests;

public sealed class WebotsTests : IDisposable
{
    private const RobotExecutionMode Mode = RobotExecutionMode.Webots;
    private readonly RobotRig _rig = new();
    private readonly WebotsBridgeServer _bridge = new();

    public WebotsTests() => _bridge.Start();

    public void Dispose()
    {
        _bridge.Dispose();
        _rig.Dispose();
    }

    /// <summary>
    /// Fails the test at once if connecting to the bridge's port does not succeed, since every
    /// later command needs a connected robot.
    /// </summary>
    private async Task ConnectAsync() => Assert.True((await _rig.Connect(Mode, _bridge.Port)).Success);

    /// <summary>
    /// Sends a MoveJ command for R1 at speed 100 to a named point and casts the result's output to
    /// the bridge status payload, which the tests then inspect.
    /// </summary>
    private async Task<WebotsRobotStatusPayload> MoveAsync(string point)
    {
        var result = await _rig.Service.MoveToAsync(new RobotMoveCommand("R1", point, 0, 0, 100, "MoveJ"), Mode);
        Assert.True(result.Success, result.ErrorMessage);
        return (WebotsRobotStatusPayload)result.Output!;
    }

    [Fact]
    public async Task Connect_pushes_the_catalog_points_so_the_move_node_arrives_at_one()
    {
        await ConnectAsync();
        var node = new RobotMoveToNode(_rig.Log, _rig.Service) { PointName = "Pick", SpeedPercent = 20 };

        var result = await node.ExecuteAsync(new FlowContext());

        Assert.True(result.Success, result.ErrorMessage);
        var status = (WebotsRobotStatusPayload)result.Output!;
        Assert.Equal(("Pick", false), (status.CurrentPoint, status.IsBusy));
        // These joint values are the ones stored for Pick in the catalog pushed on connect,
        // because the node itself only names the point.
        Assert.Equal([30, -20, 40, 0, 60, 90], status.JointsDeg!);
    }

    [Fact]
    public async Task Disconnect_leaves_the_robot_disconnected()
    {
        await ConnectAsync();

        // Disconnecting goes through the same connect call with a different action, and the status
        // must then equal the Disconnected snapshot exactly.
        Assert.True((await _rig.Connect(Mode, _bridge.Port, action: "Disconnect")).Success);
        Assert.Equal(RobotStatusSnapshot.Disconnected, await _rig.Service.GetStatusAsync("R1", Mode));
    }

    [Fact]
    public async Task Gripper_node_closes_the_gripper()
    {
        await ConnectAsync();

        Assert.True((await new RobotGripperNode(_rig.Log, _rig.Service) { Action = "Close" }.ExecuteAsync(new FlowContext())).Success);
        Assert.True((await _rig.Service.GetStatusAsync("R1", Mode)).GripperClosed);
    }

    [Fact]
    public async Task Send_point_teaches_P_index_with_x_y_as_joints_1_2_and_angle_as_joint_6()
    {
        await ConnectAsync();
        // The node reads its inputs from these flow variables by name through ResourceValue.
        var context = new FlowContext(new Dictionary<string, object?> { ["x"] = 15.0, ["y"] = -7.5, ["a"] = 45.0 });
        var node = new RobotSendPointNode(_rig.Log, _rig.Service)
        {
            PointIndex = 9, XVariable = new ResourceValue("x"), YVariable = new ResourceValue("y"), AngleVariable = new ResourceValue("a")
        };
        Assert.True((await node.ExecuteAsync(context)).Success);

        // The catalog must know P9 for a move to be sent; the bridge then moves to the joints it was sent.
        _rig.Catalog.SavePointJoints("R1", "P9", [0, 0, 0, 0, 0, 0]);
        var status = await MoveAsync("P9");
        // Traced: x 15 becomes joint 1, y -7.5 becomes joint 2 and angle 45 becomes joint 6, with
        // joints 3 to 5 at zero, so the all-zero catalog entry is not what the bridge moved to.
        Assert.Equal([15, -7.5, 0, 0, 0, 45], status.JointsDeg!);
    }

    [Fact]
    public async Task Pick_closes_the_gripper_at_its_point_and_place_opens_it_at_its_point()
    {
        await ConnectAsync();

        var pick = await _rig.Service.PickAsync(new RobotPickCommand { RobotName = "R1", PickPoint = "Pick" }, Mode);
        var afterPick = (WebotsRobotStatusPayload)pick.Output!;
        var place = await _rig.Service.PlaceAsync(new RobotPlaceCommand { RobotName = "R1", PlacePoint = "Place" }, Mode);
        var afterPlace = (WebotsRobotStatusPayload)place.Output!;

        // Pick ends at its point with the gripper closed, and place ends at its own point with the
        // gripper open.
        Assert.Equal(("Pick", true), (afterPick.CurrentPoint, afterPick.GripperClosed));
        Assert.Equal(("Place", false), (afterPlace.CurrentPoint, afterPlace.GripperClosed));
    }

    [Fact]
    public async Task Go_home_brings_every_joint_to_zero_as_the_status_reads()
    {
        await ConnectAsync();
        await MoveAsync("Pick");

        Assert.True((await _rig.Service.GoHomeAsync("R1", 100, Mode)).Success);

        var status = await _rig.Service.GetStatusAsync("R1", Mode);
        Assert.Equal((true, "Home"), (status.IsConnected, status.CurrentPoint));
        Assert.Equal([0, 0, 0, 0, 0, 0], status.JointsDeg);
    }

    [Fact]
    public async Task Teach_sends_the_point_to_the_bridge_and_saves_it_into_the_catalog()
    {
        await ConnectAsync();

        Assert.True((await _rig.Service.TeachNamedPointAsync("R1", "Taught", [5, 6, 7, 8, 9, 10], Mode)).Success);

        // A fresh catalog built from the same path shows the point was written to the file, not
        // only held in the rig's catalog object.
        Assert.True(new JsonRobotPointCatalog(_rig.CatalogPath).ContainsPoint("R1", "Taught"));
        var status = await MoveAsync("Taught");
        Assert.Equal([5, 6, 7, 8, 9, 10], status.JointsDeg!);
    }

    [Fact]
    public async Task A_point_missing_from_the_catalog_is_refused()
    {
        await ConnectAsync();

        var result = await _rig.Service.MoveToAsync(new RobotMoveCommand("R1", "Nowhere", 0, 0, 100, "MoveJ"), Mode);

        Assert.False(result.Success);
        // The error text is compared exactly, including its wording in Chinese.
        Assert.Equal("点位不存在: Nowhere", result.ErrorMessage);
    }

    [Fact]
    public async Task A_command_before_connect_is_refused()
    {
        // No connect happens first, so the service must refuse the command.
        var result = await _rig.Service.SetGripperAsync("R1", true, Mode);

        Assert.False(result.Success);
        Assert.Equal("Webots 机器人未连接: R1", result.ErrorMessage);
    }

    [Fact]
    public async Task Connect_with_no_bridge_on_the_port_fails_with_the_connection_error()
    {
        // Port 0 makes the OS choose a free port; stopping the listener leaves nothing listening
        // there, so the connect attempt is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var result = await _rig.Connect(Mode, freePort);

        Assert.False(result.Success);
        Assert.Contains("Webots 机器人连接失败", result.ErrorMessage);
        // The socket error text is matched without regard to case.
        Assert.Contains("refused", result.ErrorMessage, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Connect_refused_by_the_bridge_closes_the_connection()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The scripted peer reads one request line, replies with a failure line, then waits up to
        // five seconds for one more byte. A read of 0 means the client closed the socket, and a
        // timeout fails the test.
        var bridge = Task.Run(async () =>
        {
            using var socket = await listener.AcceptTcpClientAsync();
            var stream = socket.GetStream();
            await new StreamReader(stream).ReadLineAsync();
            await stream.WriteAsync("{\"success\":false,\"message\":\"busy\"}\n"u8.ToArray());
            return await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        });

        var result = await _rig.Connect(Mode, ((IPEndPoint)listener.LocalEndpoint).Port);

        // The bridge's own message, busy, follows the fixed prefix.
        Assert.Equal("Webots 机器人连接失败: busy", result.ErrorMessage);
        Assert.Equal(0, await bridge);
    }
}
