/*
 * Wraps the new-project view model as a control, re-raising its create and cancel events with this
 * control as sender. Each time the control becomes visible, it focuses the name box and selects
 * its text.
 */
using System;
using Avalonia.Controls;
using MakersApp.ViewModels;
using Avalonia.Threading;

namespace MakersApp
{
    public partial class DialogNewProject : UserControl
    {
        public DialogNewProjectViewModel ViewModel { get; } = new DialogNewProjectViewModel();

        public event EventHandler<(string Name, bool Parallel)>? OnCreate;
        public event EventHandler? OnCancel;

        public DialogNewProject()
        {
            InitializeComponent();
            DataContext = ViewModel;

            ViewModel.OnCreate += (s, args) => OnCreate?.Invoke(this, args);
            ViewModel.OnCancel += (s, e) => OnCancel?.Invoke(this, EventArgs.Empty);

            // Focus & Logic
            this.PropertyChanged += (s, e) =>
            {
                // Hiding also changes IsVisible, so this check skips that case.
                if (e.Property == IsVisibleProperty && IsVisible)
                {
                    var txtName = this.FindControl<TextBox>("txtName");
                    if (txtName != null)
                    {
                        // Background priority delays the focus until work queued at higher
                        // priority on the UI thread has run.
                        Dispatcher.UIThread.Post(() =>
                        {
                            txtName.Focus();
                            txtName.SelectAll();
                        }, DispatcherPriority.Background);
                    }
                }
            };
        }

        // Hàm tiện ích để Reset Dialog khi mở lại
        public void Reset()
        {
            ViewModel.Reset();
        }
    }
}
