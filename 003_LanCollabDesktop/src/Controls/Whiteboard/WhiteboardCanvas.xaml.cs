using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LanCollab.Desktop.Controls.Whiteboard;

/// <summary>
/// Snapshot of the whiteboard; lowercase property names are the JSON keys as System.Text.Json
/// writes and reads them by default.
/// </summary>
class WbSnapshot
{
    public List<WhiteboardElement> elements { get; set; }
    public string strokes { get; set; }
    public string bg { get; set; }
}
