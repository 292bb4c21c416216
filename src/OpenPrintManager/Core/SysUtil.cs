using System.Diagnostics;
using Microsoft.Win32;

namespace OpenPrintManager.Core;

/// <summary>Process priority, start with Windows and opening files with the shell.</summary>
public static class SysUtil
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void SetResponsive(bool on) =>
        Process.GetCurrentProcess().PriorityClass = on ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.Normal;

    public static void SetStartup(bool on, string name)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so the Run entry still launches when the install folder contains
        // spaces.
        if (on) key.SetValue(name, "\"" + Environment.ProcessPath + "\"");
        else key.DeleteValue(name, false);
    }

    public static void OpenPath(string path)
    {
        // Shell execute opens each path in its associated program. A failure is logged rather than
        // thrown.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { SettingsStore.Log(1, 1, "SysUtil.OpenPath: " + ex.Message); }
    }
}
