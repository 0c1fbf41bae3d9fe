using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using LanCollab.Desktop.Services.ScreenCapture;

namespace LanCollab.Desktop.Views
{
/// <summary>
/// Kinds of shared file that can be previewed; a file of any other kind has no value here.
/// </summary>
public enum FilePreviewKind { Image, Pdf, Video }

}
