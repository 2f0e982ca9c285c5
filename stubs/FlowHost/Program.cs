// Stands in for the SDM host, which cannot be had here: it loads the plug-in, creates its [Singleton<T>] classes,
// shows each node's editor options and runs a flow file's steps in order.
// dotnet run --project stubs/FlowHost -- FLOW.json
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Flow.Shared;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Robot;
using SDM.Safety.Abstractions;
using SDM.Variable.Models;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: FlowHost FLOW.json");
    return 2;
}

var json = new JsonSerializerOptions(JsonSerializerOptions.Web) { Converters = { new JsonStringEnumConverter() } };
var flowPath = Path.GetFullPath(args[0]);
using var flow = JsonDocument.Parse(File.ReadAllText(flowPath));
var root = flow.RootElement;

// The host's services, as the flow file sets them.
ILogService log = new ConsoleLogService();
var services = new Dictionary<Type, object>
{
    [typeof(ILogService)] = log,
    [typeof(IRobotPointCatalog)] = new JsonRobotPointCatalog(Path.Combine(Path.GetDirectoryName(flowPath)!, root.GetProperty("catalog").GetString()!)),
    [typeof(IEmergencyStopLatch)] = new EmergencyStopLatch { IsActive = root.TryGetProperty("emergencyStop", out var stop) && stop.GetBoolean() }
};

// Every [Singleton<T>] class of the plug-in, created once by constructor injection and handed out as T.
var plugin = Assembly.Load("Plugin.FlowNodes.Robot");
var singletons = new List<(Type Service, object Instance)>();
foreach (var type in plugin.GetTypes())
{
    var serviceTypes = type.GetCustomAttributes()
        .Select(attribute => attribute.GetType())
        .Where(attribute => attribute.IsGenericType && attribute.GetGenericTypeDefinition() == typeof(SingletonAttribute<>))
        .Select(attribute => attribute.GetGenericArguments()[0])
        .ToList();
    if (serviceTypes.Count == 0)
        continue;
    var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
    var instance = constructor.Invoke(constructor.GetParameters()
        .Select(p => services.GetValueOrDefault(p.ParameterType) ?? (p.HasDefaultValue ? p.DefaultValue : null))
        .ToArray());
    singletons.AddRange(serviceTypes.Select(service => (service, instance)));
}

var robotService = (IRobotService)singletons.Single(s => s.Service == typeof(IRobotService)).Instance;
var providers = singletons.Select(s => s.Instance).OfType<IParamOptionsProvider>().ToList();
var context = new FlowContext(root.GetProperty("variables").EnumerateObject().ToDictionary(
    variable => variable.Name,
    variable => (object?)(variable.Value.ValueKind == JsonValueKind.Number ? variable.Value.GetDouble() : variable.Value.ToString())));

var number = 0;
foreach (var step in root.GetProperty("steps").EnumerateArray())
{
    number++;
    bool success;
    object? output;
    string? error;
    if (step.TryGetProperty("node", out var nodeId))
    {
        Console.WriteLine($"[{number}] node {nodeId}");
        var nodeType = plugin.GetTypes().Single(t => t.GetCustomAttribute<FlowNodeAttribute>()?.Id == nodeId.GetString());
        var node = (FlowNodeBase)Activator.CreateInstance(nodeType, log, robotService)!;
        var parameters = nodeType.GetProperties().Where(p => p.GetCustomAttribute<ParamAttribute>() != null).ToList();
        foreach (var property in parameters)
        {
            if (step.GetProperty("params").TryGetProperty(property.Name, out var value))
                property.SetValue(node, property.PropertyType == typeof(ResourceValue)
                    ? new ResourceValue(value.GetString())
                    : value.Deserialize(property.PropertyType, json));
        }

        // What the editor's list shows for each param that names an options provider.
        foreach (var property in parameters)
        {
            var providerName = property.GetCustomAttribute<ParamAttribute>()!.OptionsProvider;
            foreach (var provider in providers.Where(p => p.Name == providerName))
                Console.WriteLine($"    {property.Name} options: {string.Join(", ", provider.Provide(new ParamOptionsQuery { NodeInstance = node }).Select(o => o.Value))}");
        }

        (success, output, error) = await node.ExecuteAsync(context);
    }
    else
    {
        // A call of the robot service, as the host's robot panel makes it.
        var methodName = step.GetProperty("call").GetString()!;
        Console.WriteLine($"[{number}] call {methodName}");
        var method = typeof(IRobotService).GetMethod(methodName)!;
        var callArgs = step.GetProperty("args");
        var task = (Task)method.Invoke(robotService, method.GetParameters()
            .Select(p => callArgs.TryGetProperty(p.Name!, out var value) ? value.Deserialize(p.ParameterType, json) : null)
            .ToArray())!;
        await task;
        var result = task.GetType().GetProperty("Result")!.GetValue(task);
        (success, output, error) = result is RobotOperationResult operation
            ? (operation.Success, operation.Output, operation.ErrorMessage)
            : (true, result, null);
    }

    if (!success)
    {
        Console.WriteLine($"    failed: {error}");
        return 1;
    }

    Console.WriteLine($"    ok: {JsonSerializer.Serialize(output, json)}");
}

return 0;
