/*
 * Code-behind for the project-add view; the constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace MakersApp;

public partial class ProjectAddView : UserControl
{
    public ProjectAddView()
    {
        InitializeComponent();
    }
}
