using Avalonia.Controls;
using Avalonia.Input;
using MakersApp.ViewModels;

namespace MakersApp;

public partial class ViewEditor : UserControl
{
    
}
