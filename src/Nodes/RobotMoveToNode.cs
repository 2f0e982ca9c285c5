/*
 * Flow node that moves a named robot to a point from its point table. It packs the tool,
 * workpiece, speed and motion type into a RobotMoveCommand and sends it through the injected robot
 * service in the chosen execution mode. Choices for the target point come from the RobotPoint
 * options provider, which lists the points of the robot named on this node. If no service is
 * present the node fails without sending; otherwise the service result maps to success or failure.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Flow.Shared;
using SDM.Plugin.SDK.Robot;
using Plugin.FlowNodes.Robot.Providers;

namespace Plugin.FlowNodes.Robot.Nodes;

[FlowNode("RobotMoveTo", FlowNodeGroup.Io, "机器人移动", Icon = "Robot", IconAsset = "NodeAction.png", SafetyPolicy = FlowNodeSafetyPolicy.RequireSafetyContract)]
public class RobotMoveToNode : FlowNodeBase
{
    private readonly IRobotService? _robotService;

    [Param(Label = "机器人名称", Kind = ParamKind.Select, OptionsProvider = RobotNodeParams.RobotName, Group = "连接", Order = 0, Required = true)]
    public string RobotName { get; set; } = "R1";
    /// <summary>
    /// RobotPointOptionsProvider reads RobotName from this node's public property, so changing
    /// RobotName changes which point names are offered here.
    /// </summary>
    [Param(Label = "目标点位", Kind = ParamKind.Select, OptionsProvider = "RobotPoint", Group = "目标", Order = 1, Required = true, Description = "从机器人点位表选择；与示教轴点不同")]
    public string PointName { get; set; } = "Home";
    [Param(Label = "工具号", Group = "目标", Order = 2), ParamRange(0, 99, Step = 1)]
    public int ToolNumber { get; set; } = 0;
    [Param(Label = "工件号", Group = "目标", Order = 3), ParamRange(0, 99, Step = 1)]
    public int WorkpieceNumber { get; set; } = 0;
    /// <summary>
    /// ExecuteAsync neither checks nor clamps the ParamRange bounds on these numbers; the values
    /// are passed into the command exactly as set.
    /// </summary>
    [Param(Label = "速度百分比", Group = "参数", Order = 4), ParamRange(1, 100, Step = 1, Unit = "%")]
    public int SpeedPercent { get; set; } = 50;
    /// <summary>
    /// MotionType is passed on as text; the node does not check it against the three listed
    /// options.
    /// </summary>
    [Param(Label = "运动类型", Kind = ParamKind.Select, Group = "模式", Order = 5),
     ParamOption("MoveJ", "关节运动(MoveJ)"), ParamOption("MoveL", "直线运动(MoveL)"), ParamOption("MoveC", "圆弧运动(MoveC)")]
    public string MotionType { get; set; } = "MoveL";
    [Param(Label = "执行模式", Kind = ParamKind.Select, Group = "模式", Order = 6),
     ParamOption("Real", "真实驱动"), ParamOption("Simulation", "软件联调"), ParamOption("Webots", "Webots")]
    public RobotExecutionMode ExecutionMode { get; set; } = RobotExecutionMode.Webots;

    public RobotMoveToNode(ILogService? logger = null, IRobotService? robotService = null) : base(logger)
    {
        Name = "机器人移动";
        _robotService = robotService;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        if (_robotService == null)
            return Failure("机器人未动作：机器人控制未就绪，命令未下发。");

        Logger?.Debug($"机器人移动: {RobotName} -> {PointName} ({MotionType}, {SpeedPercent}%, Tool={ToolNumber}, WP={WorkpieceNumber}, Mode={ExecutionMode})");
        var result = await _robotService.MoveToAsync(
            new RobotMoveCommand(RobotName, PointName, ToolNumber, WorkpieceNumber, SpeedPercent, MotionType),
            ExecutionMode, ct).ConfigureAwait(false);
        return result.Success ? Success(result.Output) : Failure(result.ErrorMessage ?? "机器人移动失败");
    }
}
