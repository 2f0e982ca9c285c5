/*
 * Flow node that opens or closes the gripper of a named robot through the injected robot service
 * and reports the service's outcome as node success or failure. The node is marked with the
 * RequireSafetyContract safety policy. Without a robot service it fails before sending anything.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Flow.Shared;
using SDM.Plugin.SDK.Robot;
using Plugin.FlowNodes.Robot.Providers;

namespace Plugin.FlowNodes.Robot.Nodes;

[FlowNode("RobotGripper", FlowNodeGroup.Io, "机器人夹爪", Icon = "Robot", IconAsset = "NodeAction.png", SafetyPolicy = FlowNodeSafetyPolicy.RequireSafetyContract)]
public class RobotGripperNode : FlowNodeBase
{
    private readonly IRobotService? _robotService;

    [Param(Label = "机器人名称", Kind = ParamKind.Select, OptionsProvider = RobotNodeParams.RobotName, Group = "连接", Order = 0, Required = true)]
    public string RobotName { get; set; } = "R1";
    [Param(Label = "动作", Kind = ParamKind.Select, Group = "夹爪", Order = 1, Required = true),
     ParamOption("Close", "闭合（取料）"), ParamOption("Open", "打开（放料）")]
    public string Action { get; set; } = "Close";
    [Param(Label = "执行模式", Kind = ParamKind.Select, Group = "模式", Order = 2),
     ParamOption("Real", "真实驱动"), ParamOption("Simulation", "软件联调"), ParamOption("Webots", "Webots")]
    public RobotExecutionMode ExecutionMode { get; set; } = RobotExecutionMode.Webots;

    public RobotGripperNode(ILogService? logger = null, IRobotService? robotService = null) : base(logger)
    {
        Name = "机器人夹爪";
        _robotService = robotService;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        if (_robotService == null)
            return Failure("机器人未动作：机器人控制未就绪，命令未下发。");

        // Only "Close" in any casing closes the gripper; every other Action value, such as "Open"
        // or a mistyped word, is sent as open (closed = false).
        var closed = string.Equals(Action, "Close", StringComparison.OrdinalIgnoreCase);
        Logger?.Debug($"机器人夹爪: {RobotName} {(closed ? "闭合" : "打开")}, Mode={ExecutionMode}");
        var result = await _robotService.SetGripperAsync(RobotName, closed, ExecutionMode, ct).ConfigureAwait(false);
        // Falls back to a generic gripper failure text when the service gives no error message.
        return result.Success ? Success(result.Output) : Failure(result.ErrorMessage ?? "机器人夹爪操作失败");
    }
}
