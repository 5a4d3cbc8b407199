/*
 * Names the choices, with None first so a default value means no action.
 */
namespace Selviza.Desktop.Views;

public enum ParentPinAction
{
    None,
    ExitToDesktop,
    OpenThirtyMinutes,
    DeviceHealth
}
