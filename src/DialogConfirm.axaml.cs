using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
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
    }
}
