// Stands in for the SDM SDK (SDM.Flow.Abstractions.Metadata, SDM.Plugin.SDK.Registration), which cannot be had here.
// The attributes keep the values written on the nodes, for the host to read.
namespace SDM.Flow.Abstractions.Metadata
{
    public enum FlowNodeGroup { Io }

    public enum FlowNodeSafetyPolicy { None, RequireSafetyContract }

    public enum ParamKind { Default, Select, Resource }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FlowNodeAttribute(string id, FlowNodeGroup group, string displayName) : Attribute
    {
        public string Id { get; } = id;
        public FlowNodeGroup Group { get; } = group;
        public string DisplayName { get; } = displayName;
        public string? Icon { get; set; }
        public string? IconAsset { get; set; }
        public FlowNodeSafetyPolicy SafetyPolicy { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamAttribute : Attribute
    {
        public string? Label { get; set; }
        public ParamKind Kind { get; set; }
        public string? OptionsProvider { get; set; }
        public string? Group { get; set; }
        public int Order { get; set; }
        public bool Required { get; set; }
        public string? Description { get; set; }
        public string? Resource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamRangeAttribute(double min, double max) : Attribute
    {
        public double Min { get; } = min;
        public double Max { get; } = max;
        public double Step { get; set; }
        public string? Unit { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ParamOptionAttribute(string value, string label) : Attribute
    {
        public string Value { get; } = value;
        public string Label { get; } = label;
    }

    /// <summary>Gives the editor the options of a Select param that names it.</summary>
    public interface IParamOptionsProvider
    {
        string Name { get; }
        IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query);
    }

    public sealed class ParamOptionInfo
    {
        public string Value { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string? Description { get; init; }
    }

    public sealed class ParamOptionsQuery
    {
        /// <summary>The node whose param is being edited.</summary>
        public object? NodeInstance { get; init; }
    }
}

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>Marks a class that the host creates once and hands out as T.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SingletonAttribute<T> : Attribute;
}
