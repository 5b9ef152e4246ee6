/*
 * Compares running process names, then visible top-level window titles, against the block lists in
 * the ApiClient.BlockedProcesses object given at construction, and reports the first match as a
 * Detection. The window pass runs only when no process matched, so a process hit always takes
 * precedence. Only a reference to the lists is held, so each Scan reads their current contents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace BriraZo.Launcher.Services;

/// <summary>
/// Checks running process names and visible window titles against the lists the server
/// blocks. Best-effort, not a kernel guard: a hostile process can hide a window, and honest
/// players can have foreground tools open.
/// </summary>
public sealed class AntiCheat
{
    private ApiClient.BlockedProcesses _blocked;

    public AntiCheat(ApiClient.BlockedProcesses blocked)
    {
        _blocked = blocked;
    }

    public Detection? Scan()
    {
        // Both the list entries and the process names are lowercased, which makes matching
        // case-insensitive.
        HashSet<string> wanted = new(_blocked.Processes.Select((p) => p.ToLowerInvariant()));

        foreach (Process p in Process.GetProcesses())
        {
            // Each Process is disposed as the loop moves on, including the one that triggers an
            // early return.
            using (p)
            {
                string name;
                try
                {
                    name = p.ProcessName.ToLowerInvariant();
                }
                catch (InvalidOperationException)
                {
                    // ProcessName throws when a process has already exited; that process is
                    // skipped.
                    continue;
                }
                // ProcessName has no ".exe" suffix, so entries match with or without it. For
                // example, the entry "Tool.EXE" becomes "tool.exe" and matches process "tool".
                if (wanted.Contains(name) || wanted.Contains(name + ".exe"))
                {
                    // Reports the lowercased process name, not the list entry.
                    return new Detection("blocked_process", name);
                }
            }
        }

        return ScanWindowTitles();
    }

    // Stops at the first match; returning true keeps the enumeration going over the rest.
    private Detection? ScanWindowTitles()
    {
        Detection? found = null;
        List<string> titles = _blocked.WindowTitles;

        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd))
            {
                return true;
            }
            int len = GetWindowTextLength(hwnd);
            if (len == 0)
            {
                return true;
            }

            // len + 1 leaves room for the terminating null that GetWindowText writes.
            StringBuilder sb = new(len + 1);
            GetWindowText(hwnd, sb, sb.Capacity);
            string title = sb.ToString();

            // A case-insensitive substring match, where list order decides which entry is reported
            // when several match.
            string? hit = titles.FirstOrDefault((t) => title.Contains(t, StringComparison.OrdinalIgnoreCase));
            if (hit != null)
            {
                // A title hit reuses the "blocked_process" kind. Name holds the matching list
                // entry, not the full window title.
                found = new Detection("blocked_process", hit);
                return false;
            }
            return true;
        }, nint.Zero);

        return found;
    }

    public sealed record Detection(string Kind, string Name);

    #region win32

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    #endregion
}
