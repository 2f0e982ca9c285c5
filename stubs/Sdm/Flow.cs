// Stands in for the SDM SDK (SDM.Flow.Abstractions, SDM.Flow.Models, SDM.Flow.Shared), which cannot be had here.
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;

namespace SDM.Flow.Abstractions
{
    /// <summary>One run of a flow: holds the run's variables by name.</summary>
    public interface IFlowContext
    {
        IDictionary<string, object?> Variables { get; }
    }
}

namespace SDM.Flow.Abstractions.Values
{
    /// <summary>Names a flow variable; Resolve reads that variable's value from the run.</summary>
    public sealed record ResourceValue(string? Name)
    {
        public static ResourceValue Empty { get; } = new((string?)null);

        public bool IsEmpty => string.IsNullOrWhiteSpace(Name);

        public object? Resolve(IFlowContext context) =>
            !IsEmpty && context.Variables.TryGetValue(Name!, out var value) ? value : null;
    }
}

namespace SDM.Flow.Models
{
    /// <summary>What a node's run gives the host.</summary>
    public sealed record FlowNodeResult(bool Success, object? Output, string? ErrorMessage);
}

namespace SDM.Flow.Shared
{
    public abstract class FlowNodeBase
    {
        protected FlowNodeBase(ILogService? logger)
        {
            Logger = logger;
        }

        public string Name { get; set; } = string.Empty;

        public ILogService? Logger { get; }

        public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

        protected FlowNodeResult Success(object? output) => new(true, output, null);

        protected FlowNodeResult Failure(string errorMessage) => new(false, null, errorMessage);
    }
}

namespace SDM.Variable.Models
{
    /// <summary>The host's IFlowContext: one run's variables.</summary>
    public sealed class FlowContext(IDictionary<string, object?>? variables = null) : IFlowContext
    {
        public IDictionary<string, object?> Variables { get; } = variables ?? new Dictionary<string, object?>();
    }
}
