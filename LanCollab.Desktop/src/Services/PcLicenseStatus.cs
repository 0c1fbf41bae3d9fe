/*
 * Four PC license states; None is the zero default value.
 */
namespace LanCollab.Desktop.Services
{
public enum PcLicenseStatus { None, Licensed, OfflineExpired, Invalid }

}
