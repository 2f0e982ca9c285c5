// Stands in for the SDM SDK (SDM.Core.Abstractions), which cannot be had here.
namespace SDM.Core.Abstractions;

public interface ILogService
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}

/// <summary>The host's log: writes each message to the console with its level.</summary>
public sealed class ConsoleLogService : ILogService
{
    public void Debug(string message) => Write("DEBUG", message);
    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message) => Console.Error.WriteLine($"[{level}] {message}");
}
