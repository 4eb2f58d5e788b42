using Avalonia.Controls;

namespace MakersApp;

public partial class ViewProjects : UserControl
{
}
