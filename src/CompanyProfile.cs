/*
 * Holds one company profile as a bindable settings object. Each property except Id stores its
 * value in a backing field and then raises PropertyChanged, with the property name filled in by
 * the base class from the calling setter. Setters notify even when the new value equals the old
 * one.
 */
using System;

namespace MakersApp;

public class CompanyProfile : ObservableObject
{
    /// <summary>
    /// A fresh GUID string per instance; as a plain auto-property it raises no PropertyChanged when
    /// changed.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    private string _profileName = "Standard Profil";
    public string ProfileName { get => _profileName; set { _profileName = value; OnPropertyChanged(); } }

    private string _companyName = "";
    public string CompanyName { get => _companyName; set { _companyName = value; OnPropertyChanged(); } }

    private string _companyAddress = "";
    public string CompanyAddress { get => _companyAddress; set { _companyAddress = value; OnPropertyChanged(); } }

    private string _companyEmail = "";
    public string CompanyEmail { get => _companyEmail; set { _companyEmail = value; OnPropertyChanged(); } }

    private string _companyWebsite = "";
    public string CompanyWebsite { get => _companyWebsite; set { _companyWebsite = value; OnPropertyChanged(); } }

    private string _companyTaxId = "";
    public string CompanyTaxId { get => _companyTaxId; set { _companyTaxId = value; OnPropertyChanged(); } }
    
    private string _companyIban = "";
    public string CompanyIban { get => _companyIban; set { _companyIban = value; OnPropertyChanged(); } }

    private string _logoPath = "";
    public string LogoPath { get => _logoPath; set { _logoPath = value; OnPropertyChanged(); } }
    
    /// <summary>
    /// Defaults to true, so a new profile starts as a small business until changed.
    /// </summary>
    private bool _isSmallBusiness = true;
    public bool IsSmallBusiness { get => _isSmallBusiness; set { _isSmallBusiness = value; OnPropertyChanged(); } }
    
}
