using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using ProjectDesk.Win32;

namespace ProjectDesk.Adapters.FileExplorer;

/// <summary>
/// Resolve a pasta de cada janela do Explorador pelo ShellWindows, nunca pelo texto
/// do título: o nome da janela pode estar no idioma do Windows (como na captura).
/// </summary>
internal static class ExplorerFolderResolver
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(20);

    // ShellWindows é objeto COM de apartamento STA; o executor nasce no STA.
    private static readonly StaComExecutor Executor = new(
        callTimeout: CallTimeout,
        threadName: "ExplorerShell-STA");

    private static readonly ConcurrentDictionary<nint, CacheEntry> Cache = new();

    private readonly record struct CacheEntry(string? Path, DateTimeOffset ResolvedAt);

    public static string? TryGetFolderPath(nint hwnd)
    {
        if (hwnd == 0) return null;

        var now = DateTimeOffset.UtcNow;
        // Within 20 seconds a cached entry is returned as is, including a cached null, so a window
        // that was not resolvable is not requeried on every call inside one capture.
        if (Cache.TryGetValue(hwnd, out var cached) && now - cached.ResolvedAt < CacheTtl)
        {
            return cached.Path;
        }

        // Uma viagem ao STA traz todas as janelas de uma vez; o cache evita uma
        // viagem por janela durante o mesmo instante de captura.
        var all = Executor.TryInvoke(ReadAllFolderPaths, new Dictionary<nint, string?>(), "Explorer.GetFolderPaths", CallTimeout);
        foreach (var pair in all)
        {
            Cache[pair.Key] = new CacheEntry(pair.Value, now);
        }

        if (!all.ContainsKey(hwnd))
        {
            // A handle the shell did not report is cached as null, so repeated lookups for
            // non-Explorer windows share the same TTL instead of each making a trip to the STA.
            Cache[hwnd] = new CacheEntry(null, now);
        }

        // Pruning runs after the refresh, so the entries just written carry the current time and
        // are never removed in this pass.
        PruneCache(now);
        return all.TryGetValue(hwnd, out var path) ? path : null;
    }

    private static void PruneCache(DateTimeOffset now)
    {
        // Evita que o cache cresça sem limite: a partir de 128 entradas, descarta
        // as que já venceram.
        if (Cache.Count < 128)
        {
            return;
        }

        // Enumerating a ConcurrentDictionary while removing from it does not throw; entries added
        // concurrently may or may not be seen.
        foreach (var pair in Cache)
        {
            if (now - pair.Value.ResolvedAt >= CacheTtl)
            {
                Cache.TryRemove(pair.Key, out _);
            }
        }
    }

    private static Dictionary<nint, string?> ReadAllFolderPaths()
    {
        var result = new Dictionary<nint, string?>();

        object? shell = null;
        object? windows = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null) return result;

            shell = Activator.CreateInstance(shellType);
            if (shell is null) return result;

            // Windows may be a method or a property depending on the COM binder, hence both flags
            // in Invoke.
            windows = Invoke(shell, "Windows");
            if (windows is not IEnumerable enumerable) return result;

            foreach (var item in enumerable)
            {
                if (item is null)
                {
                    continue;
                }

                object? document = null, folder = null, self = null;
                try
                {
                    var hwndValue = Invoke(item, "HWND");
                    if (hwndValue is null) continue;

                    document = GetProperty(item, "Document");
                    folder = document is null ? null : GetProperty(document, "Folder");
                    // Any null along the Document, Folder, Self chain (for example a window
                    // showing a non-folder view) skips the window without an exception.
                    self = folder is null ? null : GetProperty(folder, "Self");

                    if (self is null || GetProperty(self, "Path") is not string path || string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    result[ToHwnd(hwndValue)] = path;
                }
                catch (Exception)
                {
                    // A janela sumiu ou o shell recusou a consulta: segue para a próxima,
                    // nunca derruba a captura por causa de uma janela ruim.
                }
                finally
                {
                    // Each item and the objects read from it are released even after a failure, so
                    // a bad window does not leak their RCWs.
                    Release(self);
                    Release(folder);
                    Release(document);
                    Release(item);
                }
            }
        }
        catch (COMException)
        {
            // ShellWindows indisponível ou ainda iniciando.
        }
        catch (Exception)
        {
            // Qualquer falha aqui cai na lista vazia: o chamador usa a logica do titulo como fallback.
        }
        finally
        {
            Release(windows);
            Release(shell);
        }

        return result;
    }

    private static object? Invoke(object target, string member) =>
        target.GetType().InvokeMember(member, BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, target, null);

    private static object? GetProperty(object target, string member) =>
        target.GetType().InvokeMember(member, BindingFlags.GetProperty, null, target, null);

    /// <summary>
    /// HWND comes back as int or long depending on the bitness of the shell; other numeric boxes go
    /// through Convert.
    /// </summary>
    private static nint ToHwnd(object value) => value switch
    {
        int asInt => asInt,
        long asLong => (nint)asLong,
        nint asNint => asNint,
        _ => (nint)Convert.ToInt64(value)
    };

    private static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.FinalReleaseComObject(comObject);
        }
    }
}
