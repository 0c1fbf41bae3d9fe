/*
 * Names three file preview kinds: Image, Pdf and Video.
 */
namespace LanCollab.Desktop.Views
{
public enum FilePreviewKind { Image, Pdf, Video }

}
