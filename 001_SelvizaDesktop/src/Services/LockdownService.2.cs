using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace Selviza.Desktop.Services;

public static class LockdownService
{
    private static readonly object Sync = new();
    private const string SystemPoliciesPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string ExplorerPoliciesPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    private const string ExplorerAdvancedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const string BackupPath = @"Software\Selviza\PolicyBackupV66";

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr window,
        uint message,
        IntPtr wParam,
        string lParam,
        uint flags,
        uint timeout,
        out IntPtr result);

    /// <summary>
    /// Any failure is swallowed; values already written stay in place and the broadcast is skipped.
    /// </summary>
    public static void EnableChildRestrictions()
    {
        // Enable and disable share one lock, so a capture or restore never interleaves with the
        // other.
        lock (Sync)
        {
            try
            {
                // Runs before any value is changed, so the backup holds the settings from before
                // child mode.
                CaptureOriginalValues();

                // User-level restrictions are written to the current user's hive
                // and need no elevated session.
                SetDword(SystemPoliciesPath, "DisableTaskMgr", 1);
                SetDword(ExplorerPoliciesPath, "NoWinKeys", 1);
                SetDword(ExplorerAdvancedPath, "ShowTaskViewButton", 0);

                BroadcastPolicyChange();
            }
            catch
            {
                // Registry policy can be unavailable on locked-down machines.
            }
        }
    }

    public static void DisableChildRestrictions()
    {
        lock (Sync)
        {
            try
            {
                using RegistryKey? backup = Registry.CurrentUser.OpenSubKey(BackupPath, writable: true);
                // Without a completed capture there is nothing to restore, so the current values
                // are left as they are.
                if (backup == null || Convert.ToInt32(backup.GetValue("Captured", 0)) != 1) return;

                RestoreDword(backup, "DisableTaskMgr", SystemPoliciesPath, "DisableTaskMgr");
                RestoreDword(backup, "NoWinKeys", ExplorerPoliciesPath, "NoWinKeys");
                RestoreDword(backup, "ShowTaskViewButton", ExplorerAdvancedPath, "ShowTaskViewButton");

                // The handle is closed before the backup tree is deleted, and the tree is removed
                // only after all three values are restored.
                backup.Close();
                Registry.CurrentUser.DeleteSubKeyTree(BackupPath, throwOnMissingSubKey: false);
                BroadcastPolicyChange();
            }
            catch
            {
                // Restoration is best-effort. Do not trap the parent in child mode.
            }
        }
    }

    private static void CaptureOriginalValues()
    {
        using RegistryKey? backup = Registry.CurrentUser.CreateSubKey(BackupPath, writable: true);
        if (backup == null) return;

        // Only capture once. Do not overwrite the true original values if the
        // kiosk mode is entered repeatedly.
        if (Convert.ToInt32(backup.GetValue("Captured", 0)) == 1) return;

        CaptureDword(backup, "DisableTaskMgr", SystemPoliciesPath, "DisableTaskMgr");
        CaptureDword(backup, "NoWinKeys", ExplorerPoliciesPath, "NoWinKeys");
        CaptureDword(backup, "ShowTaskViewButton", ExplorerAdvancedPath, "ShowTaskViewButton");
        // The flag is written only after all three values are saved, so a failure partway leaves
        // no flag and the next call captures again.
        backup.SetValue("Captured", 1, RegistryValueKind.DWord);
    }

    private static void CaptureDword(RegistryKey backup, string id, string path, string valueName)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(path);
        object? value = key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // A separate existence flag lets restore tell an absent value apart from a stored zero;
        // absent values are deleted on restore rather than set to 0.
        backup.SetValue($"{id}_Exists", value == null ? 0 : 1, RegistryValueKind.DWord);
        if (value != null) backup.SetValue($"{id}_Value", Convert.ToInt32(value), RegistryValueKind.DWord);
    }

    private static void RestoreDword(RegistryKey backup, string id, string path, string valueName)
    {
        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(path, writable: true);
        if (key == null) return;

        // A missing value record restores as 0.
        if (Convert.ToInt32(backup.GetValue($"{id}_Exists", 0)) == 1)
            key.SetValue(valueName, Convert.ToInt32(backup.GetValue($"{id}_Value", 0)), RegistryValueKind.DWord);
        else
            key.DeleteValue(valueName, throwOnMissingValue: false);
    }

    private static void SetDword(string path, string valueName, int value)
    {
        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(path, writable: true);
        if (key == null) return;
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    private static void BroadcastPolicyChange()
    {
        // Broadcasts WM_SETTINGCHANGE with "Policy" to all top-level windows; abort-if-hung and a
        // one-second timeout keep an unresponsive window from blocking the caller, and the result
        // is ignored.
        _ = SendMessageTimeout(
            new IntPtr(0xffff),
            0x001A,
            IntPtr.Zero,
            "Policy",
            0x0002,
            1000,
            out _);
    }
}
