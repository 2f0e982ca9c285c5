/*
 * Singleton options provider named RobotName that offers the robots configured in the point
 * catalog as choices for robot-name params. When no catalog is available, it offers a single R1
 * option instead.
 */
using SDM.Flow.Abstractions.Metadata;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Robot;

namespace Plugin.FlowNodes.Robot.Providers;

[Singleton<IParamOptionsProvider>]
public sealed class RobotNameOptionsProvider : IParamOptionsProvider
{
    private readonly IRobotPointCatalog? _pointCatalog;

    public RobotNameOptionsProvider(IRobotPointCatalog? pointCatalog = null)
    {
        _pointCatalog = pointCatalog;
    }

    public string Name => "RobotName";

    public IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query)
    {
        if (_pointCatalog == null)
            return DefaultOption();

        // Each configured name is used as both value and label; a catalog with no names gives an
        // empty list, not the R1 default.
        return _pointCatalog.GetConfiguredRobotNames()
            .Select(robotName => new ParamOptionInfo
            {
                Value = robotName,
                Label = robotName,
                Description = "工业机器人"
            })
            .ToList();
    }

    private static IReadOnlyList<ParamOptionInfo> DefaultOption() =>
    [
        new ParamOptionInfo { Value = "R1", Label = "R1", Description = "工业机器人" }
    ];
}
