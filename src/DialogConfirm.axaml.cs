using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using MakersApp.ViewModels; // Namespace ViewModel

namespace MakersApp
{
    public partial class DialogConfirm : UserControl
    {
        public event EventHandler<BomActionEventArgs>? OnActionRequest;
        public DialogConfirmViewModel ViewModel { get; } = new DialogConfirmViewModel();

        public DialogConfirm()
        {
            // DataContext is set after InitializeComponent, so bindings resolve against this view
            // model.
            InitializeComponent();
            DataContext = ViewModel;
            // Relays requests with the dialog as sender, so subscribers need no reference to the
            // view model.
            ViewModel.OnActionRequest += (s, args) => OnActionRequest?.Invoke(this, args);
        }   

        /// <summary>
        /// Shows the question and waits for the answer: true for the confirm button, false for
        /// cancel. With an empty cancel text only the confirm button is shown.
        /// </summary>
        public Task<bool> ShowAsync(string title, string message, string confirmText, string cancelText, string icon, bool isYesNo)
        {
            ViewModel.Title = title;
            ViewModel.Message = message;
            ViewModel.ConfirmText = confirmText;
            ViewModel.CancelText = cancelText;
            ViewModel.Icon = icon;
            ViewModel.ShowCancel = isYesNo && !string.IsNullOrEmpty(cancelText);
            IsVisible = true;

            var answer = new TaskCompletionSource<bool>();
            EventHandler<BomActionEventArgs> handler = null;
            handler = (_, args) =>
            {
                ViewModel.OnActionRequest -= handler;
                IsVisible = false;
                answer.TrySetResult(args.Confirmed);
            };
            ViewModel.OnActionRequest += handler;
            return answer.Task;
        }
    }
}
