/*
 * Lists internal commands; None comes first, so it is the enum's default value.
 */
namespace LanlaRo;

public enum InternalCommand
{
    None,
    OpenSettings,
    ClearCredentials,
}
