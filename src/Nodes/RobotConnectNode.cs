/*
 * Flow node that connects a named robot at an IP address and port, or disconnects it, through the
 * injected robot service in the chosen execution mode. The service's result becomes node success
 * or failure. The choices for RobotName come from the options provider registered under the
 * RobotName key.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Flow.Shared;
using SDM.Plugin.SDK.Robot;
using Plugin.FlowNodes.Robot.Providers;

namespace Plugin.FlowNodes.Robot.Nodes;

[FlowNode("RobotConnect", FlowNodeGroup.Io, "机器人连接", Icon = "Robot", IconAsset = "NodeAction.png")]
public class RobotConnectNode : FlowNodeBase
{
    /// <summary>
    /// Null when no robot service is supplied; every execution then fails without sending a
    /// command.
    /// </summary>
    private readonly IRobotService? _robotService;

    [Param(Label = "机器人名称", Kind = ParamKind.Select, OptionsProvider = RobotNodeParams.RobotName, Group = "连接", Order = 0, Required = true)]
    public string RobotName { get; set; } = "R1";
    [Param(Label = "IP地址", Group = "连接", Order = 1, Required = true)]
    public string IpAddress { get; set; } = "127.0.0.1";
    [Param(Label = "端口", Group = "连接", Order = 2), ParamRange(1, 65535, Step = 1)]
    public int Port { get; set; } = 15070;
    [Param(Label = "操作模式", Kind = ParamKind.Select, Group = "模式", Order = 3),
     ParamOption("Connect", "连接"), ParamOption("Disconnect", "断开")]
    public string Mode { get; set; } = "Connect";
    [Param(Label = "执行模式", Kind = ParamKind.Select, Group = "模式", Order = 4),
     ParamOption("Real", "真实驱动"), ParamOption("Simulation", "软件联调"), ParamOption("Webots", "Webots")]
    public RobotExecutionMode ExecutionMode { get; set; } = RobotExecutionMode.Webots;

    public RobotConnectNode(ILogService? logger = null, IRobotService? robotService = null) : base(logger)
    {
        Name = "机器人连接";
        _robotService = robotService;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        if (_robotService == null)
            return Failure("机器人未动作：机器人控制未就绪，命令未下发。");

        Logger?.Debug($"机器人 {Mode}: {RobotName} @ {IpAddress}:{Port}, Mode={ExecutionMode}");
        // Only "Disconnect" in any casing disconnects; any other Mode value, including unknown
        // text, connects. Disconnect sends only the name and execution mode, not the IP address or
        // port.
        var result = string.Equals(Mode, "Disconnect", StringComparison.OrdinalIgnoreCase)
            ? await _robotService.DisconnectAsync(RobotName, ExecutionMode, ct).ConfigureAwait(false)
            : await _robotService.ConnectAsync(new RobotEndpoint(RobotName, IpAddress, Port), ExecutionMode, ct).ConfigureAwait(false);
        return ToNodeResult(result);
    }

    /// <summary>
    /// A failed result without an error message gets a generic failure text instead.
    /// </summary>
    private FlowNodeResult ToNodeResult(RobotOperationResult result) =>
        result.Success ? Success(result.Output) : Failure(result.ErrorMessage ?? "机器人操作失败");
}
