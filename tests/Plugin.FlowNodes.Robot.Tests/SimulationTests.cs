/*
 * Checks the robot plug-in's nodes, RobotService and options providers in Simulation mode, each
 * test on a fresh rig. Most tests connect R1 first, run one node or service call, and check the
 * result's Success, Output or error text. The later cases check refusals: an active emergency
 * stop, Real mode, a blank robot name, motion before connect, and nodes built without a robot
 * service.
 */
using System.Text.Json;
using Plugin.FlowNodes.Robot.Nodes;
using Plugin.FlowNodes.Robot.Providers;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Shared;
using SDM.Plugin.SDK.Robot;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Robot.Tests;

public sealed class SimulationTests : IDisposable
{
    private const RobotExecutionMode Mode = RobotExecutionMode.Simulation;
    /// <summary>
    /// xUnit creates the class anew for each test, so each test gets its own temp catalog file and
    /// an inactive latch, and Dispose deletes that file.
    /// </summary>
    private readonly RobotRig _rig = new();

    public void Dispose() => _rig.Dispose();

    [Fact]
    public async Task Connect_then_disconnect_changes_the_status()
    {
        Assert.True((await _rig.Connect(Mode)).Success);
        Assert.True((await _rig.Service.GetStatusAsync("R1", Mode)).IsConnected);

        Assert.True((await _rig.Connect(Mode, action: "Disconnect")).Success);
        Assert.Equal(RobotStatusSnapshot.Disconnected, await _rig.Service.GetStatusAsync("R1", Mode));
    }

    [Fact]
    public async Task Move_node_moves_to_the_named_point()
    {
        await _rig.Connect(Mode);
        var node = new RobotMoveToNode(_rig.Log, _rig.Service) { PointName = "Pick", MotionType = "MoveJ", SpeedPercent = 30, ToolNumber = 2, ExecutionMode = Mode };

        var result = await node.ExecuteAsync(new FlowContext());

        Assert.True(result.Success, result.ErrorMessage);
        // The node sets neither a robot name nor a workpiece number, so this expects them to come
        // out as R1 and 0 in the echoed command.
        Assert.Equal(new RobotMoveCommand("R1", "Pick", 2, 0, 30, "MoveJ"), result.Output);
    }

    [Fact]
    public async Task Gripper_node_closes_the_gripper()
    {
        await _rig.Connect(Mode);

        var result = await new RobotGripperNode(_rig.Log, _rig.Service) { Action = "Close", ExecutionMode = Mode }.ExecuteAsync(new FlowContext());

        Assert.True(result.Success, result.ErrorMessage);
        // Checks the serialized output rather than its type, so any output object whose
        // GripperClosed property serializes as true passes.
        Assert.Contains("\"GripperClosed\":true", JsonSerializer.Serialize(result.Output));
    }

    [Fact]
    public async Task Send_point_node_reads_x_y_and_angle_from_flow_variables()
    {
        await _rig.Connect(Mode);
        // The three variables hold a double, a string and an int. The node must turn each kind
        // into a double, so "-3" is expected as -3 and 90 as 90.0.
        var context = new FlowContext(new Dictionary<string, object?> { ["x"] = 12.5, ["y"] = "-3", ["a"] = 90 });
        var node = new RobotSendPointNode(_rig.Log, _rig.Service)
        {
            PointIndex = 4, XVariable = new ResourceValue("x"), YVariable = new ResourceValue("y"), AngleVariable = new ResourceValue("a"), ExecutionMode = Mode
        };

        var result = await node.ExecuteAsync(context);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(new RobotPointCommand("R1", 4, 12.5, -3, 90), result.Output);
    }

    [Fact]
    public async Task Teach_saves_the_point_into_the_catalog_file_and_refuses_a_wrong_axis_count()
    {
        await _rig.Connect(Mode);

        // The point name is given with spaces around it and is looked up below as "Taught", so
        // teaching is expected to trim the name.
        Assert.True((await _rig.Service.TeachNamedPointAsync("R1", " Taught ", [1, 2, 3, 4, 5, 6], Mode)).Success);
        var wrong = await _rig.Service.TeachNamedPointAsync("R1", "Short", [1, 2, 3], Mode);

        // A new catalog reads the file itself, so the taught point must have been written to disk.
        var saved = new JsonRobotPointCatalog(_rig.CatalogPath).GetPoints("R1");
        Assert.Equal([1, 2, 3, 4, 5, 6], saved.Single(p => p.PointName == "Taught").JointsDeg);
        Assert.False(wrong.Success);
        // R1's jointCount in the rig's file is 6, so the three-axis refusal is expected to mention
        // that count.
        Assert.Contains("6", wrong.ErrorMessage);
        Assert.DoesNotContain(saved, p => p.PointName == "Short");
    }

    [Fact]
    public void Robot_name_options_come_from_the_catalog_else_R1()
    {
        var query = new ParamOptionsQuery { NodeInstance = new RobotMoveToNode() };

        // With the rig's catalog the options are its robot names in file order. A provider built
        // with no catalog falls back to R1 alone.
        Assert.Equal(["R1", "R2"], new RobotNameOptionsProvider(_rig.Catalog).Provide(query).Select(o => o.Value));
        Assert.Equal(["R1"], new RobotNameOptionsProvider().Provide(query).Select(o => o.Value));
    }

    [Fact]
    public void Point_options_are_those_of_the_nodes_chosen_robot()
    {
        var query = new ParamOptionsQuery { NodeInstance = new RobotMoveToNode { RobotName = "R2" } };

        // The node's RobotName R2 selects R2's points, so only Drop is offered, not R1's Home,
        // Pick and Place.
        Assert.Equal(["Drop"], new RobotPointOptionsProvider(_rig.Catalog).Provide(query).Select(o => o.Value));
    }

    [Fact]
    public async Task An_active_emergency_stop_refuses_motion()
    {
        await _rig.Connect(Mode);
        // The latch is set after a successful connect, so the refusal comes from the stop and not
        // from a missing connection.
        _rig.Latch.IsActive = true;

        var result = await _rig.Service.MoveToAsync(new RobotMoveCommand("R1", "Pick", 0, 0, 50, "MoveL"), Mode);

        Assert.False(result.Success);
        Assert.Contains("急停", result.ErrorMessage);
    }

    [Fact]
    public async Task Real_mode_answers_that_no_real_driver_is_connected()
    {
        // No bridge or robot is started in these tests, and Real mode is expected to fail with its
        // own message.
        var result = await _rig.Connect(RobotExecutionMode.Real);

        Assert.False(result.Success);
        Assert.Contains("真实机器人驱动尚未接入", result.ErrorMessage);
    }

    [Fact]
    public async Task An_empty_robot_name_is_refused()
    {
        // A name made only of a space counts as empty. The message is compared whole here, not
        // just searched for.
        var result = await _rig.Connect(Mode, robotName: " ");

        Assert.False(result.Success);
        Assert.Equal("机器人名称不能为空", result.ErrorMessage);
    }

    [Fact]
    public async Task Motion_before_connect_is_refused()
    {
        // Unlike the other motion tests, nothing connects first, so R1 is still unconnected in
        // this fresh rig.
        var result = await _rig.Service.SetGripperAsync("R1", true, Mode);

        Assert.False(result.Success);
        Assert.Contains("未连接", result.ErrorMessage);
    }

    [Theory]
    [InlineData(typeof(RobotConnectNode))]
    [InlineData(typeof(RobotMoveToNode))]
    [InlineData(typeof(RobotGripperNode))]
    [InlineData(typeof(RobotSendPointNode))]
    public async Task A_node_without_robot_service_fails_without_acting(Type nodeType)
    {
        // Activator picks the (log, robot service) constructor with a null service. Each listed
        // node type must then return a failed result with the not-ready text rather than throw.
        var node = (FlowNodeBase)Activator.CreateInstance(nodeType, _rig.Log, null)!;

        var result = await node.ExecuteAsync(new FlowContext());

        Assert.False(result.Success);
        Assert.Contains("未就绪", result.ErrorMessage);
    }
}
