namespace ProjectDesk.Domain.Entities;

/// <summary>
/// Normalized criteria used only to refind a currently running application window.
/// Executable path is the primary update-resistant anchor; process name is a hint;
/// window class is secondary; title is tertiary and one hundred percent optional.
/// </summary>
public sealed record ApplicationDescriptor(
    string ExecutablePath,
    string ProcessName,
    string WindowClass,
    string WindowTitle);
