/*
 * Singleton options provider named RobotPoint that lists, from the point catalog, the point names
 * of the robot selected on the queried node.
 */
using SDM.Flow.Abstractions.Metadata;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Robot;

namespace Plugin.FlowNodes.Robot.Providers;

[Singleton<IParamOptionsProvider>]
public sealed class RobotPointOptionsProvider : IParamOptionsProvider
{
    private readonly IRobotPointCatalog? _pointCatalog;

    public RobotPointOptionsProvider(IRobotPointCatalog? pointCatalog = null)
    {
        _pointCatalog = pointCatalog;
    }

    public string Name => "RobotPoint";

    public IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query)
    {
        // Without a catalog no points are offered at all, unlike the robot-name provider, which
        // falls back to R1.
        if (_pointCatalog == null)
            return Array.Empty<ParamOptionInfo>();

        // When the query carries no node instance or no robot name is set, the points for R1 are
        // listed.
        var robotName = RobotParamResolver.ResolveRobotName(query.NodeInstance);
        return _pointCatalog.GetPointNames(robotName)
            .Select(pointName => new ParamOptionInfo
            {
                Value = pointName,
                Label = pointName,
                Description = $"{robotName} · 机器人点位"
            })
            .ToList();
    }
}
