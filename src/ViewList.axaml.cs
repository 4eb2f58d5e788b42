/*
 * Code-behind for the list view; the constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace MakersApp;

public partial class ViewList : UserControl
{
    public ViewList()
    {
        InitializeComponent();
    }
}
