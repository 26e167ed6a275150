namespace TELTATRO.Common.Logging;

public interface IErrorLogger
{
    /// <summary>Logs an unexpected failure with what was being done.</summary>
    void AddToErrorLog(Exception exception, string context);
}

/// <summary>Writes the error log to standard error, since standard output carries the MCP channel.</summary>
public sealed class StandardErrorLogger : IErrorLogger
{
    private readonly TextWriter _error;

    public StandardErrorLogger(TextWriter? error = null) => _error = error ?? Console.Error;

    public void AddToErrorLog(Exception exception, string context)
    {
        lock (_error)
            _error.WriteLine($"{DateTimeOffset.UtcNow:O} ERROR {context}: {exception}");
    }
}
