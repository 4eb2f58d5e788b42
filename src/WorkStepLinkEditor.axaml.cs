using Avalonia.Controls;
using Avalonia.LogicalTree;
using MakersApp.Classes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Media;
using Avalonia;
using static MakersApp.DialogueManager;

namespace MakersApp
{
    public partial class ViewEditor : UserControl
    {
    }
}
