/*
 * Resolves a process ID to its executable path through a native query that needs only limited
 * rights, and to a process name, falling back from the managed process lookup to the file name of
 * that path.
 */
using System.Text;

namespace ProjectDesk.Win32;

public static class ProcessInspector
{
    public static string? GetExecutablePath(uint processId)
    {
        nint handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (handle == nint.Zero)
            return null;

        try
        {
            var buffer = new StringBuilder(1024);
            // size goes in as the buffer capacity of 1024 characters, and the native call rewrites
            // it with the length it actually wrote.
            int size = buffer.Capacity;
            if (!NativeMethods.QueryFullProcessImageName(handle, 0, buffer, ref size))
                return null;
            return buffer.ToString();
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    public static string GetProcessName(uint processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch
        {
            var path = GetExecutablePath(processId);
            return string.IsNullOrEmpty(path) ? string.Empty : Path.GetFileNameWithoutExtension(path) ?? string.Empty;
        }
    }
}
