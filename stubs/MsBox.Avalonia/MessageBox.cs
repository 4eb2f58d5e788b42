// Stand-in for the MessageBox.Avalonia package (not served here): only the members MakersApp calls,
// as a small modal Avalonia window that shows the title, the text and the buttons and returns the
// clicked one (standard boxes: a ButtonResult, custom boxes: the clicked button's Name).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

namespace MsBox.Avalonia.Enums
{
    public enum ButtonEnum { Ok, YesNo, OkCancel }
    public enum ButtonResult { Ok, Yes, No, Cancel, None }
    public enum Icon { Error, Question, Setting, Warning }
}

namespace MsBox.Avalonia.Models
{
    public class ButtonDefinition
    {
        public string Name { get; set; } = "";
        public bool IsDefault { get; set; }
        public bool IsCancel { get; set; }
    }
}

namespace MsBox.Avalonia.Dto
{
    public class MessageBoxCustomParams
    {
        public string ContentTitle { get; set; } = "";
        public string ContentMessage { get; set; } = "";
        public IEnumerable<ButtonDefinition> ButtonDefinitions { get; set; } = new List<ButtonDefinition>();
        public Icon Icon { get; set; }
        public WindowStartupLocation WindowStartupLocation { get; set; } = WindowStartupLocation.CenterOwner;
    }
}

namespace MsBox.Avalonia.Base
{
    public interface IMsBox<T>
    {
        Task<T> ShowWindowDialogAsync(Window owner);
    }
}

namespace MsBox.Avalonia
{
    public static class MessageBoxManager
    {
        public static Base.IMsBox<ButtonResult> GetMessageBoxStandard(string title, string text, ButtonEnum buttons, Icon icon)
        {
            var results = buttons switch
            {
                ButtonEnum.YesNo => new[] { ButtonResult.Yes, ButtonResult.No },
                ButtonEnum.OkCancel => new[] { ButtonResult.Ok, ButtonResult.Cancel },
                _ => new[] { ButtonResult.Ok },
            };
            return new MessageBoxWindow<ButtonResult>(title, text, icon, WindowStartupLocation.CenterOwner,
                results.Select(r => (r.ToString(), r)).ToList(), ButtonResult.None);
        }

        public static Base.IMsBox<string> GetMessageBoxCustom(MessageBoxCustomParams p)
        {
            var defs = p.ButtonDefinitions?.ToList() ?? new List<ButtonDefinition>();
            // Closing the window without a click answers with the cancel button's name, as the package does.
            var cancel = defs.FirstOrDefault(d => d.IsCancel)?.Name;
            return new MessageBoxWindow<string>(p.ContentTitle, p.ContentMessage, p.Icon, p.WindowStartupLocation,
                defs.Select(d => (d.Name, d.Name)).ToList(), cancel);
        }
    }

    /// <summary>The modal window behind both kinds of box.</summary>
    internal class MessageBoxWindow<T> : Base.IMsBox<T>
    {
        private readonly string _title, _text;
        private readonly Icon _icon;
        private readonly WindowStartupLocation _location;
        private readonly List<(string Label, T Result)> _buttons;
        private readonly T _closedResult;

        public MessageBoxWindow(string title, string text, Icon icon, WindowStartupLocation location, List<(string, T)> buttons, T closedResult)
        {
            _title = title; _text = text; _icon = icon; _location = location; _buttons = buttons; _closedResult = closedResult;
        }

        public async Task<T> ShowWindowDialogAsync(Window owner)
        {
            var result = _closedResult;
            var window = new Window
            {
                Title = _title,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 320,
                MaxWidth = 600,
                CanResize = false,
                WindowStartupLocation = _location,
            };
            var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var (label, value) in _buttons)
            {
                var button = new Button { Content = label };
                button.Click += (_, _) => { result = value; window.Close(); };
                buttonRow.Children.Add(button);
            }
            var header = $"[{_icon}]  {_title}";
            window.Content = new StackPanel
            {
                Margin = new global::Avalonia.Thickness(20),
                Spacing = 15,
                Children =
                {
                    new TextBlock { Text = header, FontWeight = global::Avalonia.Media.FontWeight.Bold, FontSize = 16 },
                    new TextBlock { Text = _text, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap },
                    buttonRow,
                },
            };
            await window.ShowDialog(owner);
            return result;
        }
    }
}
