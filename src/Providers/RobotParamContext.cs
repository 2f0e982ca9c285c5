/*
 * Finds a node's robot name by reflection: a non-blank "RobotName" entry in its public Parameters
 * dictionary comes first, then a non-blank public RobotName string property, and otherwise the
 * fallback; found values are trimmed.
 */
using System.Collections;
using System.Reflection;

namespace Plugin.FlowNodes.Robot.Providers;

internal static class RobotParamContext
{
    public static string ResolveRobotName(object? nodeInstance, string fallback = "R1")
    {
        if (nodeInstance == null) return fallback;

        // A blank entry makes this return false, so the property is tried next.
        if (TryGetParameter(nodeInstance, "RobotName", out var paramValue))
            return Normalize(paramValue, fallback);

        var prop = nodeInstance.GetType()
            .GetProperty("RobotName", BindingFlags.Public | BindingFlags.Instance);
        if (prop?.GetValue(nodeInstance) is string propValue && !string.IsNullOrWhiteSpace(propValue))
            return propValue.Trim();

        return fallback;
    }

    private static bool TryGetParameter(object nodeInstance, string key, out string? value)
    {
        value = null;
        var prop = nodeInstance.GetType()
            .GetProperty("Parameters", BindingFlags.Public | BindingFlags.Instance);
        // The property's value must implement non-generic IDictionary, or the lookup fails.
        if (prop?.GetValue(nodeInstance) is not IDictionary dict || !dict.Contains(key))
            return false;

        value = dict[key]?.ToString();
        // Null values, and ones whose ToString is blank, count as missing.
        return !string.IsNullOrWhiteSpace(value);
    }

    private static string Normalize(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
