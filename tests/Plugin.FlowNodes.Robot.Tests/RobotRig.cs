/*
 * Builds, for each test, the plug-in's RobotService on a temporary JSON point catalog and on an
 * emergency-stop latch that tests can set. It also runs the connect node against that service.
 * Dispose deletes the catalog file.
 */
using Plugin.FlowNodes.Robot.Nodes;
using Plugin.FlowNodes.Robot.Services;
using SDM.Core.Abstractions;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Robot;
using SDM.Safety.Abstractions;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Robot.Tests;

/// <summary>The plug-in joined as the host joins it: a RobotService with the JSON catalog (a file written here) and the latch.</summary>
internal sealed class RobotRig : IDisposable
{
    public string CatalogPath { get; } = Path.GetTempFileName();
    public EmergencyStopLatch Latch { get; } = new();
    public JsonRobotPointCatalog Catalog { get; }
    public RobotService Service { get; }
    public ILogService Log { get; } = new ConsoleLogService();

    public RobotRig()
    {
        // R1 gets three six-joint points and R2 gets one. Tests can then tell a robot's own points
        // from another robot's, and can rely on six as R1's joint count.
        File.WriteAllText(CatalogPath, """
            {"robots": [
              {"name": "R1", "jointCount": 6, "points": {"Home": [0, 0, 0, 0, 0, 0], "Pick": [30, -20, 40, 0, 60, 90], "Place": [-30, -10, 45, 0, 50, 0]}},
              {"name": "R2", "jointCount": 6, "points": {"Drop": [-30, 0, 0, 0, 0, 0]}}
            ]}
            """);
        Catalog = new JsonRobotPointCatalog(CatalogPath);
        Service = new RobotService(Log, Catalog, Latch);
    }

    public Task<FlowNodeResult> Connect(RobotExecutionMode mode, int port = 15070, string robotName = "R1", string action = "Connect") =>
        new RobotConnectNode(Log, Service) { RobotName = robotName, Port = port, Mode = action, ExecutionMode = mode }.ExecuteAsync(new FlowContext());

    public void Dispose() => File.Delete(CatalogPath);
}
