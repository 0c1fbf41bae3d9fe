/*
 * Names the two attendance method kinds, Lan and Map.
 */
namespace LanCollab.Desktop.Services
{
public enum AttendanceMethodKind { Lan, Map }

}
