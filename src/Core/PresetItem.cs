using System.Collections.Generic;
using System.Xml.Serialization;

namespace MakersApp.Core
{
    /// <summary>
    /// One node of the material catalogue: a folder (has Children), a preset, an inventory item
    /// (ID "STOCKITEM"), the free entry (ID "CUSTOM_BASE"), an own template (IsCustom) or the add tile
    /// (IsAddButton). Own templates are stored in the settings with their folder path.
    /// </summary>
    public class PresetItem : ObservableObject
    {
        public string ID { get; set; } = "";
        public string Name { get; set; } = "";
        public string ShortName { get; set; } = "";
        public string DefaultName { get; set; }
        public string DefaultUnit { get; set; }
        public MaterialCategory TargetCategory { get; set; } = MaterialCategory.Template;
        public string Icon { get; set; } = "FolderOutline";

        // Gespeicherte Werte eigener Vorlagen
        public string UsageDim1 { get; set; } = "";
        public string UsageDim2 { get; set; } = "";
        public string ContentInput { get; set; } = "";
        public decimal PackagePrice { get; set; }

        /// <summary>Folder path of an own template below the own-templates root, "/"-separated.</summary>
        public string Path { get; set; } = "";
        public bool IsFolder { get; set; }

        [XmlIgnore] public List<PresetItem> Children { get; set; } = new List<PresetItem>();
        [XmlIgnore] public PresetItem Parent { get; set; }
        [XmlIgnore] public string ParentCategoryName { get; set; }
        [XmlIgnore] public List<string> Tags { get; set; } = new List<string>();
        [XmlIgnore] public string InputType { get; set; }
        [XmlIgnore] public bool IsAddButton { get; set; }
        [XmlIgnore] public bool IsCustom { get; set; }
        [XmlIgnore] public bool IsCustomMaterial => IsCustom && !IsFolder;

        private bool _isHidden;
        [XmlIgnore] public bool IsHidden { get => _isHidden; set { _isHidden = value; OnPropertyChanged(); } }

        private bool _isFavorite;
        [XmlIgnore] public bool IsFavorite { get => _isFavorite; set { _isFavorite = value; OnPropertyChanged(); } }
    }
}
