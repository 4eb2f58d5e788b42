/*
 * Plain data models for recorded sales and platform fee settings, with no calculation logic of
 * their own. Every property setter except Id's stores the value and then calls OnPropertyChanged,
 * even when the value is unchanged. All classes have implicit public parameterless constructors
 * and settable properties, so XmlSerializer can round-trip them. The two members marked XmlIgnore
 * are left out of that XML.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace MakersApp
{
    public class SaleEntry : ObservableObject
    {
        /// <summary>
        /// A fresh GUID string is made for each new instance. When XmlSerializer reads an object,
        /// it constructs it first and then assigns Id if the XML has one, so the stored value
        /// replaces the generated one.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        
        private string _variantName = "Standard";
        public string VariantName { get => _variantName; set { _variantName = value; OnPropertyChanged(nameof(VariantName)); } }
        
        private string _platform = "Etsy";
        public string Platform { get => _platform; set { _platform = value; OnPropertyChanged(nameof(Platform)); } }
        
        /// <summary>
        /// Defaults to local time at construction. After deserialization it holds whatever value
        /// the XML carried.
        /// </summary>
        private DateTime _date = DateTime.Now;
        public DateTime Date { get => _date; set { _date = value; OnPropertyChanged(nameof(Date)); } }
        
        private decimal _soldPrice;
        public decimal SoldPrice { get => _soldPrice; set { _soldPrice = value; OnPropertyChanged(nameof(SoldPrice)); } }
        
        private int _quantitySold = 1;
        public int QuantitySold { get => _quantitySold; set { _quantitySold = value; OnPropertyChanged(nameof(QuantitySold)); } }
        
        private decimal _profit;
        /// <summary>
        /// Profit is stored as given and not derived from the price or cost fields here.
        /// ProfitValue recomputes cents from it on every read using Math.Round's default
        /// half-to-even rule. For example, 12.345 becomes 1234.5 and rounds to 1234, while 12.355
        /// becomes 1235.5 and rounds to 1236.
        /// </summary>
        public decimal Profit { get => _profit; set { _profit = value; OnPropertyChanged(nameof(Profit)); } }
        
        private string _note = "";
        public string Note { get => _note; set { _note = value; OnPropertyChanged(nameof(Note)); } }

        private decimal _shippingRevenue;
        public decimal ShippingRevenue { get => _shippingRevenue; set { _shippingRevenue = value; OnPropertyChanged(nameof(ShippingRevenue)); } }
        
        private decimal _shippingCost;
        public decimal ShippingCost { get => _shippingCost; set { _shippingCost = value; OnPropertyChanged(nameof(ShippingCost)); } }
        
        private decimal _packagingCost;
        public decimal PackagingCost { get => _packagingCost; set { _packagingCost = value; OnPropertyChanged(nameof(PackagingCost)); } }

        // Felder für die Rechnung
        private string _customerAddress = "";
        public string CustomerAddress { get => _customerAddress; set { _customerAddress = value; OnPropertyChanged(nameof(CustomerAddress)); } }

        private string _shippingAddress = "";
        public string ShippingAddress { get => _shippingAddress; set { _shippingAddress = value; OnPropertyChanged(nameof(ShippingAddress)); } }
        
        private string _invoiceNotes = "";
        public string InvoiceNotes { get => _invoiceNotes; set { _invoiceNotes = value; OnPropertyChanged(nameof(InvoiceNotes)); } }
        
        private string _companyProfileId = "";
        public string CompanyProfileId { get => _companyProfileId; set { _companyProfileId = value; OnPropertyChanged(nameof(CompanyProfileId)); } }
        
        private string _invoiceNumber = "";
        public string InvoiceNumber { get => _invoiceNumber; set { _invoiceNumber = value; OnPropertyChanged(nameof(InvoiceNumber)); } }

        private string _invoicePath = "";
        public string InvoicePath { get => _invoicePath; set { _invoicePath = value; OnPropertyChanged(nameof(InvoicePath)); } }

        // Berechnungsmodus aus dem Verkaufsdialog und das Projekt, in dem verbucht wurde
        private int _calcMode;
        /// <summary>
        /// This is a plain integer with no range check, so any value can be set or loaded.
        /// </summary>
        public int CalcMode { get => _calcMode; set { _calcMode = value; OnPropertyChanged(nameof(CalcMode)); } }

        private string _designerGUID = "";
        public string DesignerGUID { get => _designerGUID; set { _designerGUID = value; OnPropertyChanged(nameof(DesignerGUID)); } }

        /// <summary>
        /// Profit in cents (Profit is in whole currency units), as the booking toast reads it.
        /// </summary>
        [XmlIgnore] public long ProfitValue => (long)Math.Round(Profit * 100m);

        private bool _isFlashing;
        /// <summary>
        /// Because it is XmlIgnore, IsFlashing is never written to the XML. Every loaded entry
        /// therefore starts with the default false.
        /// </summary>
        [XmlIgnore] public bool IsFlashing { get => _isFlashing; set { _isFlashing = value; OnPropertyChanged(nameof(IsFlashing)); } }
    }

    public class FeeProfile : ObservableObject
    {
        private string _platformName = "Etsy";
        public string PlatformName { get => _platformName; set { _platformName = value; OnPropertyChanged(nameof(PlatformName)); } }
        
        /// <summary>
        /// Starts as an empty, non-null collection. The property also has a setter, so the whole
        /// collection can be replaced. Code that subscribed to the old instance keeps watching that
        /// old instance.
        /// </summary>
        public ObservableCollection<FeeItem> Fees { get; set; } = new ObservableCollection<FeeItem>();
    }

    public class FeeItem : ObservableObject
    {
        private string _name = "Gebühr";
        public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }
        
        private decimal _percent;
        /// <summary>
        /// Stored without validation, so negative or very large values are accepted as set.
        /// </summary>
        public decimal Percent { get => _percent; set { _percent = value; OnPropertyChanged(nameof(Percent)); } }
        
        private decimal _fixed;
        public decimal Fixed { get => _fixed; set { _fixed = value; OnPropertyChanged(nameof(Fixed)); } }
        
        private bool _addVat = true;
        /// <summary>
        /// Defaults to true for each new item. Loaded items take the value from the XML when it is
        /// present.
        /// </summary>
        public bool AddVat { get => _addVat; set { _addVat = value; OnPropertyChanged(nameof(AddVat)); } }
        
        private bool _isDefaultSelected = true;
        /// <summary>
        /// Also defaults to true, so a newly created fee starts out selected.
        /// </summary>
        public bool IsDefaultSelected { get => _isDefaultSelected; set { _isDefaultSelected = value; OnPropertyChanged(nameof(IsDefaultSelected)); } }
    }
}
