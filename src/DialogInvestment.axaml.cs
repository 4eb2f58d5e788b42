/*
 * Hosts the tool or fixed-cost dialog. Its view model does the editing, while this control
 * re-raises the view model's save, update and cancel events with itself as sender and fills the
 * receipt path from a file picker.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using MakersApp.ViewModels;

namespace MakersApp
{
    /// <summary>
    /// Overlay dialog for a tool or a fixed cost; set up through ViewModel.SetupNew / SetupEdit.
    /// </summary>
    public partial class DialogInvestment : UserControl
    {
        public DialogInvestmentViewModel ViewModel { get; } = new DialogInvestmentViewModel();

        public event EventHandler<(Investment Item, bool IsTool)>? OnSave;
        public event EventHandler<(Investment Item, bool IsTool)>? OnUpdate;
        public event EventHandler? OnCancel;

        public DialogInvestment()
        {
            InitializeComponent();
            DataContext = ViewModel;
            ViewModel.OnSave += (s, args) => OnSave?.Invoke(this, args);
            ViewModel.OnUpdate += (s, args) => OnUpdate?.Invoke(this, args);
            ViewModel.OnCancel += (s, e) => OnCancel?.Invoke(this, EventArgs.Empty);
        }

        private async void BtnPickReceipt_Click(object? sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
            // A cancelled picker returns no files and leaves the path unchanged; a file without a
            // local path stores its URI text.
            if (files.Count > 0) ViewModel.ReceiptPath = files[0].TryGetLocalPath() ?? files[0].Path.ToString();
        }
    }
}
