/*
 * Lists the two attendance methods, with fixed values Lan 0 and Map 1.
 */
namespace LanCollab.Desktop.Services;

public enum AttendanceMethodKind
{
    Lan = 0,
    Map = 1
}
