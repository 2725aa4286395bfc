using System;
using System.Collections.Generic;

/// <summary>
/// What LocalServiceProcessController needs to start a helper process. An empty WorkingDirectory
/// means the executable's folder. With KillOnDispose false the child outlives the controller.
/// </summary>
public sealed class LocalServiceProcessStartOptions
{
    public string ServiceName { get; set; }
    public string ExecutablePath { get; set; }
    public string WorkingDirectory { get; set; }
    public string Arguments { get; set; }
    public Dictionary<string, string> EnvironmentVariables { get; set; }
    public string LogPrefix { get; set; }
    /// <summary>
    /// Output lines are logged without their text; only errors and warnings are noted.
    /// </summary>
    public bool HideLogContent { get; set; }
    public bool KillOnDispose { get; set; } = true;
    /// <summary>
    /// Applied to each output line before it is logged.
    /// </summary>
    public Func<string, string> LogLineSanitizer { get; set; }
}

/// <summary>
/// Raised when a helper process exits without being stopped. ExitCode is null when it could not be
/// read.
/// </summary>
public sealed class LocalServiceProcessExitedEventArgs : EventArgs
{
    public LocalServiceProcessExitedEventArgs(string serviceName, int? exitCode)
    {
        ServiceName = serviceName;
        ExitCode = exitCode;
    }

    public string ServiceName { get; }
    public int? ExitCode { get; }
}
