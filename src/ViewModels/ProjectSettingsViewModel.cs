/*
 * Holds a project's editable settings as observable properties with change notification, plus a
 * hand-written wage toggle that keeps the custom-wage field's visibility in step.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MakersApp.ViewModels
{
    public partial class ProjectSettingsViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        [ObservableProperty] private string _projectName = "";
        [ObservableProperty] private DateTime _createdAt = DateTime.Now;
        [ObservableProperty] private string _status = "Idee";
        [ObservableProperty] private string _customHourlyWage = "30";
        [ObservableProperty] private bool _isCustomWageVisible;
        [ObservableProperty] private string _notes = "";
        [ObservableProperty] private string _customerName = "";
        [ObservableProperty] private string _customerAddress = "";
        [ObservableProperty] private bool _isPrototype;

        private bool _useCustomHourlyWage;
        public bool UseCustomHourlyWage 
        { 
            get => _useCustomHourlyWage; 
            set 
            { 
                // SetProperty returns true only on an actual change, so re-assigning the same
                // value leaves IsCustomWageVisible untouched.
                if (SetProperty(ref _useCustomHourlyWage, value)) 
                {
                    IsCustomWageVisible = value; 
                }
            } 
        }

        /// <summary>
        /// Restores project defaults but keeps CustomerName, CustomerAddress and IsPrototype;
        /// resetting via UseCustomHourlyWage also hides the custom-wage field.
        /// </summary>
        public void SoftReset()
        {
            ProjectName = "";
            CreatedAt = DateTime.Now;
            Status = "Idee";
            UseCustomHourlyWage = false;
            CustomHourlyWage = "30";
            Notes = "";
        }
    }
}
