/*
 * Holds one whiteboard state: element list, strokes text and background text.
 */
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Controls.Whiteboard;

class WbSnapshot
{
    public List<WhiteboardElement> elements { get; set; }
    public string strokes { get; set; }
    public string bg { get; set; }
}
