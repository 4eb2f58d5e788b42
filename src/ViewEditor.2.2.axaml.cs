using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MakersApp.ViewModels;

namespace MakersApp;

public partial class ViewEditor : UserControl
{
}
