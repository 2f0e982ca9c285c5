/*
 * Flow node that reads X, Y and angle from flow variables, builds a RobotPointCommand for a point
 * index of a named robot and sends it through the injected robot service. Each coordinate is 0
 * when its variable is not chosen or resolves to null. The result becomes node success or failure.
 * When the service is missing, the node fails before any variable is read or anything is sent.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Flow.Shared;
using SDM.Plugin.SDK.Robot;
using SDM.Variable.Models;
using Plugin.FlowNodes.Robot.Providers;

namespace Plugin.FlowNodes.Robot.Nodes;

[FlowNode("RobotSendPoint", FlowNodeGroup.Io, "发送点位", Icon = "Location", IconAsset = "NodeAction.png", SafetyPolicy = FlowNodeSafetyPolicy.RequireSafetyContract)]
public class RobotSendPointNode : FlowNodeBase
{
    private readonly IRobotService? _robotService;

    [Param(Label = "机器人名称", Kind = ParamKind.Select, OptionsProvider = RobotNodeParams.RobotName, Group = "连接", Order = 0, Required = true)]
    public string RobotName { get; set; } = "R1";
    [Param(Label = "点位索引", Group = "目标", Order = 1), ParamRange(0, 9999, Step = 1)]
    public int PointIndex { get; set; } = 1;
    /// <summary>
    /// Each of these three params names a variable; the variable's value is resolved from the flow
    /// context only when the node executes.
    /// </summary>
    [Param(Label = "X变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "坐标", Order = 2, Description = "X 坐标来源变量")]
    public ResourceValue XVariable { get; set; } = ResourceValue.Empty;
    [Param(Label = "Y变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "坐标", Order = 3, Description = "Y 坐标来源变量")]
    public ResourceValue YVariable { get; set; } = ResourceValue.Empty;
    [Param(Label = "角度变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "坐标", Order = 4, Description = "角度来源变量")]
    public ResourceValue AngleVariable { get; set; } = ResourceValue.Empty;
    [Param(Label = "执行模式", Kind = ParamKind.Select, Group = "模式", Order = 5),
     ParamOption("Real", "真实驱动"), ParamOption("Simulation", "软件联调"), ParamOption("Webots", "Webots")]
    public RobotExecutionMode ExecutionMode { get; set; } = RobotExecutionMode.Webots;

    public RobotSendPointNode(ILogService? logger = null, IRobotService? robotService = null) : base(logger)
    {
        Name = "发送点位";
        _robotService = robotService;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        if (_robotService == null)
            return Failure("机器人未动作：机器人控制未就绪，命令未下发。");

        var x = XVariable.IsEmpty ? 0.0 : Convert.ToDouble(XVariable.Resolve(context) ?? 0.0);
        var y = YVariable.IsEmpty ? 0.0 : Convert.ToDouble(YVariable.Resolve(context) ?? 0.0);
        var angle = AngleVariable.IsEmpty ? 0.0 : Convert.ToDouble(AngleVariable.Resolve(context) ?? 0.0);
        Logger?.Debug($"发送点位: {RobotName} P{PointIndex}=({x}, {y}, {angle}), Mode={ExecutionMode}");
        var result = await _robotService.SendPointAsync(new RobotPointCommand(RobotName, PointIndex, x, y, angle), ExecutionMode, ct).ConfigureAwait(false);
        return result.Success ? Success(result.Output) : Failure(result.ErrorMessage ?? "机器人点位发送失败");
    }
}
