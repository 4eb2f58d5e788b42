using Avalonia.Controls;
using MakersApp.ViewModels;

namespace MakersApp;

public partial class ViewWorkshop : UserControl
{
    public ViewWorkshop()
    {
        // Loads the XAML markup; its bindings expect a ViewWorkshopModel DataContext.
        this.InitializeComponent(); 
    }
}
