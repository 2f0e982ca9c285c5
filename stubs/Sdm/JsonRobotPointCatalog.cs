// Stands in for the SDM host's point catalog (an IRobotPointCatalog the host hands in), which cannot be had here.
// File: { "robots": [ { "name": "R1", "jointCount": 6, "points": { "Home": [0, 0, 0, 0, 0, 0] } } ] }
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SDM.Plugin.SDK.Robot;

/// <summary>Reads the robots and their points from a JSON file, in file order; SavePointJoints writes into it.</summary>
public sealed class JsonRobotPointCatalog(string path) : IRobotPointCatalog
{
    private const int DefaultJointCount = 6;
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly Lock _sync = new();

    public IReadOnlyList<string> GetConfiguredRobotNames() =>
        Robots(Load()).Select(robot => (string)robot["name"]!).ToList();

    public IReadOnlyList<string> GetPointNames(string robotName) =>
        GetPoints(robotName).Select(point => point.PointName).ToList();

    public IReadOnlyList<(string PointName, double[] JointsDeg)> GetPoints(string robotName) =>
        Points(Find(Load(), robotName))
            .Select(point => (point.Key, point.Value!.AsArray().Select(joint => (double)joint!).ToArray()))
            .ToList();

    public int GetExpectedJointCount(string robotName) =>
        (int?)Find(Load(), robotName)?["jointCount"] ?? DefaultJointCount;

    public bool ContainsPoint(string robotName, string pointName) =>
        Points(Find(Load(), robotName)).ContainsKey(pointName);

    public void SavePointJoints(string robotName, string pointName, IReadOnlyList<double> jointsDeg)
    {
        lock (_sync)
        {
            var root = Load();
            var robot = Find(root, robotName) ?? throw new InvalidOperationException($"robot {robotName} is not in {path}");
            if (robot["points"] is not JsonObject points)
                robot["points"] = points = [];
            points[pointName] = new JsonArray(jointsDeg.Select(joint => (JsonNode?)joint).ToArray());
            File.WriteAllText(path, root.ToJsonString(WriteOptions) + Environment.NewLine);
        }
    }

    private JsonNode Load() => JsonNode.Parse(File.ReadAllText(path))!;

    private static IEnumerable<JsonNode> Robots(JsonNode root) => root["robots"]?.AsArray().OfType<JsonNode>() ?? [];

    private static JsonNode? Find(JsonNode root, string robotName) =>
        Robots(root).FirstOrDefault(robot => string.Equals((string?)robot["name"], robotName, StringComparison.OrdinalIgnoreCase));

    private static JsonObject Points(JsonNode? robot) => robot?["points"] as JsonObject ?? [];
}
