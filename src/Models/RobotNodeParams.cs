/*
 * Resolves which robot a node targets from a node object, checking a RobotName entry in its public
 * Parameters dictionary first, then a public RobotName string property, and finally the fallback
 * name.
 */
namespace Plugin.FlowNodes.Robot.Providers;

internal static class RobotNodeParams
{
    public const string RobotName = "RobotName";
}

internal static class RobotParamResolver
{
    public static string ResolveRobotName(object? nodeInstance, string fallback = "R1")
    {
        if (nodeInstance == null)
            return fallback;

        // A present but blank Parameters entry makes TryGetParameter return false, so the
        // RobotName property is tried next instead of returning the fallback.
        if (TryGetParameter(nodeInstance, RobotNodeParams.RobotName, out var robotName))
            return Normalize(robotName, fallback);

        var property = nodeInstance.GetType().GetProperty(
            RobotNodeParams.RobotName,
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        var value = property?.GetValue(nodeInstance) as string;
        if (!string.IsNullOrWhiteSpace(value))
            return value.Trim();

        return fallback;
    }

    private static bool TryGetParameter(object nodeInstance, string key, out string? value)
    {
        value = null;
        var parametersProperty = nodeInstance.GetType().GetProperty(
            "Parameters",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        var parameters = parametersProperty?.GetValue(nodeInstance) as System.Collections.IDictionary;
        if (parameters == null || !parameters.Contains(key))
            return false;

        // Non-string values are converted with ToString, so a stored number becomes its text form.
        value = parameters[key]?.ToString();
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Trims surrounding whitespace, so " R2 " resolves to "R2".
    /// </summary>
    private static string Normalize(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
