/*
 * Turns three per-user registry values on and off under HKCU: it blocks Task Manager and the
 * Windows keys and hides the Task View button. Before the first change it copies each original
 * value, or records that it was absent, into a backup key. Disabling writes those originals back
 * and then deletes the backup. Both public methods take the same lock and swallow every exception.
 * After each change a settings broadcast prompts running windows to reread policy.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Selviza.Desktop.Services;

public static class LockdownService
{
    private const string SystemPoliciesPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string ExplorerPoliciesPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    private const string ExplorerAdvancedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// Holds "&lt;id&gt;_Exists" and "&lt;id&gt;_Value" for each of the three values plus a
    /// "Captured" flag; deleting this key lets the next enable capture fresh originals.
    /// </summary>
    private const string BackupPath = @"Software\Selviza\PolicyBackupV66";
    private static readonly object Sync = new();

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint window, uint message, nint wParam, string lParam, uint flags, uint timeout, out nint result);

    public static void EnableChildRestrictions()
    {
        lock (Sync)
        {
            try
            {
                // Must run before the writes below, or the backup would record the restricted
                // values as originals. If capture throws, for example on a non-numeric stored
                // value, the catch skips every restriction.
                CaptureOriginalValues();
                SetDword(SystemPoliciesPath, "DisableTaskMgr", 1);
                SetDword(ExplorerPoliciesPath, "NoWinKeys", 1);
                // Windows 11'de Görev Görünümü (Task View) butonunu çocuk gözünden kaldırır.
                SetDword(ExplorerAdvancedPath, "ShowTaskViewButton", 0);
                BroadcastPolicyChange();
            }
            catch
            {
                // Koruma başlamalı; Windows ilkesi denetimi başarılı olmasa da izleme sürmeli.
            }
        }
    }

    public static void DisableChildRestrictions()
    {
        lock (Sync)
        {
            try
            {
                using var backup = Registry.CurrentUser.OpenSubKey(BackupPath, true);
                // Without a completed capture this returns without touching any policy value.
                if (backup is null || Convert.ToInt32(backup.GetValue("Captured", 0)) != 1)
                    return;

                RestoreDword(backup, "DisableTaskMgr", SystemPoliciesPath, "DisableTaskMgr");
                RestoreDword(backup, "NoWinKeys", ExplorerPoliciesPath, "NoWinKeys");
                RestoreDword(backup, "ShowTaskViewButton", ExplorerAdvancedPath, "ShowTaskViewButton");
                backup.Close();
                Registry.CurrentUser.DeleteSubKeyTree(BackupPath, false);
                BroadcastPolicyChange();
            }
            catch
            {
                // Ebeveyn kapatınca PC çocuğa kilitli kalmamalı.
            }
        }
    }

    private static void CaptureOriginalValues()
    {
        using var backup = Registry.CurrentUser.CreateSubKey(BackupPath, true);
        // A set flag keeps the first originals, so enabling twice and then disabling restores the
        // values from before the first enable.
        if (backup is null || Convert.ToInt32(backup.GetValue("Captured", 0)) == 1) return;
        CaptureDword(backup, "DisableTaskMgr", SystemPoliciesPath, "DisableTaskMgr");
        CaptureDword(backup, "NoWinKeys", ExplorerPoliciesPath, "NoWinKeys");
        CaptureDword(backup, "ShowTaskViewButton", ExplorerAdvancedPath, "ShowTaskViewButton");
        backup.SetValue("Captured", 1, RegistryValueKind.DWord);
    }

    private static void CaptureDword(RegistryKey backup, string id, string path, string valueName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path, false);
        // The result is null when either the key or the value is missing; _Exists becomes 0 and
        // restore then deletes the value instead of writing one.
        var value = key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        backup.SetValue(id + "_Exists", value is null ? 0 : 1, RegistryValueKind.DWord);
        if (value is not null) backup.SetValue(id + "_Value", Convert.ToInt32(value), RegistryValueKind.DWord);
    }

    private static void RestoreDword(RegistryKey backup, string id, string path, string valueName)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path, true);
        if (key is null) return;
        // When the value existed it writes back the saved number; otherwise it deletes the value,
        // and the false argument makes an already missing value no error.
        if (Convert.ToInt32(backup.GetValue(id + "_Exists", 0)) == 1)
            key.SetValue(valueName, Convert.ToInt32(backup.GetValue(id + "_Value", 0)), RegistryValueKind.DWord);
        else key.DeleteValue(valueName, false);
    }

    private static void SetDword(string path, string valueName, int value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path, true);
        if (key is null) return;
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    private static void BroadcastPolicyChange()
    {
        const uint hwndBroadcast = 0xffff;
        const uint wmSettingChange = 0x001A;
        const uint smtoAbortIfHung = 0x0002;
        // Broadcasts to all top-level windows with a 1000 ms timeout and abort-if-hung, so a
        // frozen window cannot stall the lock holder; the result is ignored.
        _ = SendMessageTimeout(new nint(hwndBroadcast), wmSettingChange, nint.Zero, "Policy", smtoAbortIfHung, 1000, out _);
    }
}
