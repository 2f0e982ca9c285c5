// Stands in for the SDM SDK (SDM.Safety.Abstractions), which cannot be had here.
namespace SDM.Safety.Abstractions;

/// <summary>The machine's emergency stop; while active, no robot may move.</summary>
public interface IEmergencyStopLatch
{
    bool IsActive { get; }
}

/// <summary>The host's latch: the host sets it when the emergency stop trips and clears it on reset.</summary>
public sealed class EmergencyStopLatch : IEmergencyStopLatch
{
    public bool IsActive { get; set; }
}
