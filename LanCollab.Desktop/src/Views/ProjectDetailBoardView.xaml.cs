/*
 * Board panel for project details, with all of its content defined in its XAML.
 */
using System.Windows.Controls;

namespace LanCollab.Desktop.Views;

public partial class ProjectDetailBoardView : UserControl
{
    public ProjectDetailBoardView()
    {
        InitializeComponent();
    }
}
