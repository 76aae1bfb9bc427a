/*
 * Turns a launch command and its arguments into a ProcessStartInfo and starts it. TryNormalize
 * refuses blank commands and shell metacharacters, then picks the executable and arguments in one
 * of three ways: an existing file path, a whole command line split at quotes or the first space,
 * or the unquoted command as given. It then refuses shell hosts called with inline-command
 * switches. CreateStartInfo only unquotes the executable and chooses UseShellExecute.
 * TryCreateStartInfo chains the two steps, and Start runs a LaunchPlan through them and turns
 * every outcome into an AdapterLaunchResult. The only shared state is the read-only ShellHosts
 * set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ProjectDesk.Adapters.Abstractions;

/// <summary>
/// Normaliza comando/argumentos de entrada e cria <see cref="ProcessStartInfo" /> com <see cref="ProcessStartInfo.UseShellExecute" /> coerente.
/// </summary>
public static class ProcessLaunch
{
    /// <summary>
    /// Entries are compared with the file name only and ignore case, so
    /// "C:\Windows\System32\cmd.exe" matches "cmd.exe".
    /// </summary>
    private static readonly HashSet<string> ShellHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd", "cmd.exe",
        "powershell", "powershell.exe",
        "pwsh", "pwsh.exe",
        "wscript", "wscript.exe",
        "cscript", "cscript.exe",
        "mshta", "mshta.exe"
    };

    /// <summary>
    /// Separa comandos legados onde caminho, executável e argumentos chegam colados.
    /// </summary>
    public static bool TryNormalize(
        string? command,
        string? arguments,
        out string executable,
        out string? normalizedArguments,
        out string? error)
    {
        // Every out value is set before any return; the early failures leave the caller's
        // arguments unchanged.
        executable = string.Empty;
        normalizedArguments = arguments;
        error = null;

        if (string.IsNullOrWhiteSpace(command))
        {
            error = "Comando de lançamento vazio.";
            return false;
        }

        var trimmed = command.Trim();

        // This check runs on the raw text before unquoting or splitting, so a metacharacter
        // anywhere, even inside quotes, refuses the launch; for example "app.exe & del" fails
        // here.
        if (ContainsShellMetacharacters(trimmed) || (!string.IsNullOrEmpty(arguments) && ContainsShellMetacharacters(arguments!)))
        {
            error = "Comando de lançamento contém metacaracteres de shell não permitidos.";
            return false;
        }

        var commandPath = Unquote(trimmed);

        // An existing file is taken whole, so "C:\Program Files\App\app.exe" is not split at its
        // first space.
        if (File.Exists(commandPath))
        {
            executable = commandPath;
            normalizedArguments = string.IsNullOrWhiteSpace(arguments) ? null : arguments.Trim();
        }
        else if (string.IsNullOrWhiteSpace(arguments) && NeedsCommandLineSplit(trimmed))
        {
            // Splitting happens only when no separate arguments were given and the command is
            // quoted or contains a space; for example "\"C:\My App\a.exe\" -x" gives the
            // executable C:\My App\a.exe and the arguments -x.
            const string parseError = "Não foi possível interpretar o comando de lançamento.";

            if (!TrySplitCommandLine(trimmed, out var splitExecutable, out var splitArguments))
            {
                error = parseError;
                return false;
            }

            executable = splitExecutable;
            normalizedArguments = string.IsNullOrWhiteSpace(splitArguments) ? null : splitArguments;
        }
        else
        {
            // Otherwise the unquoted command is used as it stands, for example a bare name, or a
            // path with spaces whose arguments came separately.
            executable = commandPath;
            normalizedArguments = string.IsNullOrWhiteSpace(arguments) ? null : arguments.Trim();
        }

        // This is reached when the command was only a pair of quotes and separate arguments were
        // given.
        if (string.IsNullOrWhiteSpace(executable))
        {
            error = "Executável de lançamento vazio.";
            return false;
        }

        // Shell hosts are allowed only without inline-command switches. The check is a substring
        // test, so any argument containing "/c" or "-e" (for example "/config" or
        // "-ExecutionPolicy") is also refused.
        if (IsShellHost(executable) && LooksLikeInlineShellInvocation(normalizedArguments))
        {
            error = "Lançamento automático via interpretador de shell não é permitido.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// This method does no validation itself; TryCreateStartInfo is the path that runs
    /// TryNormalize's checks first.
    /// </summary>
    public static ProcessStartInfo CreateStartInfo(string executable, string? arguments, string? workingDirectory = null)
    {
        var resolved = Unquote(executable);
        var useShellExecute = ShouldUseShellExecute(resolved);

        return new ProcessStartInfo
        {
            FileName = resolved,
            Arguments = arguments ?? string.Empty,
            WorkingDirectory = workingDirectory ?? string.Empty,
            UseShellExecute = useShellExecute
        };
    }

    public static bool TryCreateStartInfo(
        string? command,
        string? arguments,
        string? workingDirectory,
        out ProcessStartInfo? startInfo,
        out string? error)
    {
        startInfo = null;

        if (!TryNormalize(command, arguments, out var executable, out var normalizedArguments, out error))
            return false;

        startInfo = CreateStartInfo(executable, normalizedArguments, workingDirectory);
        return true;
    }

    /// <summary>
    /// Starts a launch plan's executable; the reason of a refused command or a failed start is the
    /// result's message, with <paramref name="failureMessage" /> when the system gives none.
    /// </summary>
    public static AdapterLaunchResult Start(LaunchPlan plan, string failureMessage)
    {
        // When TryNormalize returns false it always sets an error, so the result carries its
        // reason.
        if (!TryCreateStartInfo(plan.Executable, plan.Arguments, plan.WorkingDirectory, out var startInfo, out var error))
            return new AdapterLaunchResult(false, error);

        try
        {
            // Disposing releases only the handle; the started program keeps running.
            using var process = Process.Start(startInfo!);
            // Process.Start can return null when no new process is created, for example when a
            // shell launch is handed to a program that is already running.
            return process is null
                ? new AdapterLaunchResult(false, failureMessage)
                : new AdapterLaunchResult(true, ProcessId: process.Id);
        }
        catch (Exception ex)
        {
            return new AdapterLaunchResult(false, ex.Message);
        }
    }

    /// <summary>
    /// The shell is skipped only for an existing .exe file; bare names, documents and other
    /// non-.exe targets go through shell execution.
    /// </summary>
    private static bool ShouldUseShellExecute(string executable)
    {
        if (File.Exists(executable) && executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    private static bool NeedsCommandLineSplit(string command)
    {
        return command.StartsWith('"') || command.Contains(' ', StringComparison.Ordinal);
    }

    private static bool ContainsShellMetacharacters(string value)
    {
        // Line breaks are on the list so that a second command cannot be appended on a new line.
        return value.IndexOfAny(['\r', '\n', '&', '|', '>', '<', ';']) >= 0;
    }

    private static bool IsShellHost(string executable)
    {
        // Unquoting first lets "\"cmd.exe\"" match as well.
        var name = Path.GetFileName(Unquote(executable));
        return !string.IsNullOrEmpty(name) && ShellHosts.Contains(name);
    }

    private static bool LooksLikeInlineShellInvocation(string? arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
            return false;

        // PowerShell takes any prefix of a switch name, so "-c", "-e" and "-f" also cover -Command,
        // -EncodedCommand (and its -ec alias) and -File with their short forms.
        return arguments.Contains("/c", StringComparison.OrdinalIgnoreCase)
               || arguments.Contains("/k", StringComparison.OrdinalIgnoreCase)
               || arguments.Contains("-c", StringComparison.OrdinalIgnoreCase)
               || arguments.Contains("-e", StringComparison.OrdinalIgnoreCase)
               || arguments.Contains("-f", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// In quoted form, the executable ends at the next quote and the text after it is the
    /// arguments, so "\"x\"y" gives x and y. In unquoted form, the text splits at the first space,
    /// so "a b c" gives a and "b c". The method fails on an unclosed quote or a blank executable.
    /// </summary>
    internal static bool TrySplitCommandLine(string commandLine, out string executable, out string arguments)
    {
        executable = string.Empty;
        arguments = string.Empty;

        var span = commandLine.AsSpan().Trim();
        if (span.IsEmpty)
            return false;

        if (span[0] == '"')
        {
            var remainder = span.Slice(1);
            var closeQuote = remainder.IndexOf('"');
            if (closeQuote < 0)
                return false;

            executable = remainder.Slice(0, closeQuote).ToString();
            arguments = remainder.Slice(closeQuote + 1).TrimStart().ToString();
            return !string.IsNullOrWhiteSpace(executable);
        }

        var spaceIndex = span.IndexOf(' ');
        if (spaceIndex < 0)
        {
            // With no space, the whole text is the executable and the arguments stay empty.
            executable = span.ToString();
            return true;
        }

        executable = span.Slice(0, spaceIndex).ToString();
        arguments = span.Slice(spaceIndex + 1).TrimStart().ToString();
        return !string.IsNullOrWhiteSpace(executable);
    }

    /// <summary>
    /// Only one pair of quotes is removed, and only when both ends are quotes; a lone "\"abc" is
    /// returned unchanged.
    /// </summary>
    private static string Unquote(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
            return trimmed[1..^1];

        return trimmed;
    }
}
