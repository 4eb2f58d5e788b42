/*
 * Shows the logo defined in its markup and holds no logic.
 */
using Avalonia.Controls;

namespace MakersApp;

public partial class LogoControl : UserControl
{
    public LogoControl()
    {
        InitializeComponent();
    }
}
