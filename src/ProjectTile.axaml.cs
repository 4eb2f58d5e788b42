using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace MakersApp;

/// <summary>
/// Projekt-Kachel: Item-Template der Kachelansicht von ViewProjects, Markup in ProjectTile.axaml.
/// Die Klicks gehen an die Projektliste, die die Kachel zeigt.
/// </summary>
public partial class ProjectTile : UserControl
{
    public ProjectTile()
    {
        InitializeComponent();
    }

    private void BtnOpenProject_Click(object? sender, RoutedEventArgs e)
        => this.FindAncestorOfType<ViewProjects>()?.BtnOpenProject_Click(sender, e);

    private void BtnDeleteProject_Click(object? sender, RoutedEventArgs e)
        => this.FindAncestorOfType<ViewProjects>()?.BtnDeleteProject_Click(sender, e);
}
