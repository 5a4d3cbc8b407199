/*
 * Describes one application rule and reduces its process name to a lowercase key with any .exe
 * suffix removed.
 */
namespace Selviza.Desktop.Models;

public sealed class AppRule
{
    public string ProcessName { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public string RuleType { get; set; } = "blocked";
    public bool IsBlocked { get; set; } = true;
    public bool IsAlwaysAllowed { get; set; }

    public string NormalizedProcessName
    {
        get
        {
            // AppName is used only when ProcessName is null, not when it is empty; " Chrome.EXE "
            // becomes "chrome".
            var name = (ProcessName ?? AppName ?? string.Empty).Trim();
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                name = name[..^4];
            }
            return name.ToLowerInvariant();
        }
    }
}
