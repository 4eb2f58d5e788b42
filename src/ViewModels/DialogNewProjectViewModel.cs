/*
 * Backs the new-project dialog. CreateAsync raises OnCreate with the trimmed name and false as the
 * wizard flag. When the name is blank, it instead shows a required-field message in the watermark
 * for 1.5 seconds. Reset clears the name so the dialog can be reused.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;

namespace MakersApp.ViewModels
{
    public partial class DialogNewProjectViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _watermark = "";

        public event EventHandler<(string name, bool isWizard)>? OnCreate;
        public event EventHandler? OnCancel;

        public DialogNewProjectViewModel()
        {
            Watermark = GetResString("Str_Dialog_NewProj_Watermark", "Name des Projektes");
        }

        public void Reset()
        {
            Name = "";
            Watermark = GetResString("Str_Dialog_NewProj_Watermark", "Name des Projektes");
        }

        [RelayCommand]
        private async Task CreateAsync()
        {
            // The watermark is visible only while the field is empty, which is exactly this case.
            if (string.IsNullOrWhiteSpace(Name))
            {
                string oldWatermark = Watermark;
                Watermark = GetResString("Str_Global_FieldRequired", "Pflichtfeld!");
                await Task.Delay(1500);
                Watermark = oldWatermark;
                return;
            }
            // Only the event value is trimmed; the Name property keeps its original spacing.
            OnCreate?.Invoke(this, (Name.Trim(), false));
        }

        [RelayCommand]
        private void Cancel() => OnCancel?.Invoke(this, EventArgs.Empty);

        private static string GetResString(string key, string fallback)
        {
            // Falls back when no Application is running or the resource value is null.
            return Avalonia.Application.Current?.Resources[key]?.ToString() ?? fallback;
        }
    }
}
