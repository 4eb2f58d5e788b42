/*
 * Builds the material catalogue tree from the shipped JSON masters and the user's own templates.
 * It also edits the user's favourites, hidden entries and templates, which live in
 * DataService.CurrentSettings and are written with SaveSettings after every change. BuildCatalogue
 * first creates folders from each master's category path, with one child per variant. It then
 * rebuilds the own-templates subtree from the flat CustomPresets list and finally marks every node
 * from the favourite and hidden ID lists. Own-template nodes are the stored objects themselves, so
 * each build resets their Parent and Children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MakersApp.Core
{
    /// <summary>
    /// Loads the preset catalogue (Assets/presets.json, a list of PresetMaster) into a PresetItem
    /// tree and keeps favourites, hidden entries and own templates in the settings.
    /// </summary>
    public static class PresetEngineV2
    {
        public const string CatalogueUri = "avares://MakersApp/Assets/presets.json";

        public static List<PresetMaster> LoadMasters(Stream stream)
        {
            // A JSON body of null gives an empty list rather than null.
            return JsonSerializer.Deserialize<List<PresetMaster>>(stream) ?? new List<PresetMaster>();
        }

        private static List<PresetMaster> LoadShippedMasters()
        {
            // Any failure opening or parsing the asset yields an empty catalogue, so only own
            // templates appear.
            try
            {
                using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(CatalogueUri));
                return LoadMasters(stream);
            }
            catch { return new List<PresetMaster>(); }
        }

        /// <summary>
        /// Builds the catalogue levels from each master's categoryId ("Level1.Level2"); each master
        /// is a folder holding one preset per variant. Own templates follow under rootName.
        /// </summary>
        public static List<PresetItem> BuildCatalogue(string rootName, List<PresetMaster> masters = null)
        {
            masters ??= LoadShippedMasters();
            var roots = new List<PresetItem>();
            // Read once per build, so after switching units the labels change only when the
            // catalogue is rebuilt.
            bool imperial = UnitEngine.CurrentSystem == UnitEngine.UnitSystemType.Imperial;

            foreach (var master in masters)
            {
                // A CategoryId such as "Wood.Boards" yields folders "Wood" > "Boards" with IDs
                // "CAT:Wood" and "CAT:Wood/Boards"; an empty one yields null, and the master then
                // goes to the top level.
                var folder = EnsureFolder(roots, master.CategoryId.Split('.', StringSplitOptions.RemoveEmptyEntries), "CAT:", false);
                string name = master.Id.Replace("_", " ");
                var category = MaterialHeuristic.MapCalcMethodToCategory(master.CalcMethod);
                // Master nodes get children but keep IsFolder false, so EnsureFolder never merges
                // a category folder into them.
                var masterNode = new PresetItem
                {
                    ID = master.Id, Name = name, ShortName = name, Parent = folder,
                    Icon = IconFallback.GetIcon(name, master.Icon), Tags = master.Tags,
                    ParentCategoryName = folder?.ShortName
                };
                foreach (var v in master.Variants)
                {
                    // The imperial label is used only in imperial mode and only when present; an
                    // empty label names the variant after its master.
                    string label = imperial && !string.IsNullOrEmpty(v.ImperialLabel) ? v.ImperialLabel : v.MetricLabel;
                    string fullName = string.IsNullOrEmpty(label) ? name : name + " " + label;
                    masterNode.Children.Add(new PresetItem
                    {
                        ID = master.Id + "@" + v.MetricSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Name = fullName, ShortName = string.IsNullOrEmpty(label) ? name : label, DefaultName = fullName,
                        DefaultUnit = string.IsNullOrEmpty(v.DefaultUnit) ? null : v.DefaultUnit, TargetCategory = category,
                        Icon = masterNode.Icon, Tags = master.Tags, ParentCategoryName = name, Parent = masterNode
                    });
                }
                if (folder != null) folder.Children.Add(masterNode); else roots.Add(masterNode);
            }

            // Eigene Vorlagen aus den Einstellungen
            var ownRoot = new PresetItem { ID = "CUSTOM_ROOT", Name = rootName, ShortName = rootName, Icon = "FolderAccountOutline", IsFolder = true };
            roots.Add(ownRoot);
            // Folders come first and shorter paths before longer ones. A stored folder is
            // therefore already in the tree when the templates inside it are placed, and
            // EnsureFolder reuses it instead of creating a "CUSTOMDIR:" node.
            foreach (var custom in DataService.CurrentSettings.CustomPresets.OrderBy(c => c.IsFolder ? 0 : 1).ThenBy(c => c.Path.Length))
            {
                // For an empty path EnsureFolder returns ownRoot itself, so top-level templates
                // hang directly under it.
                var parent = EnsureFolder(ownRoot.Children, SplitPath(custom.Path), "CUSTOMDIR:", true, ownRoot) ?? ownRoot;
                custom.IsCustom = true;
                custom.Parent = parent;
                custom.ParentCategoryName = parent.ShortName;
                // The stored objects are reused on every build, so their old children must be
                // dropped or they would appear twice.
                custom.Children.Clear();
                if (custom.IsFolder)
                {
                    // Ein gespeicherter Ordner ersetzt den automatisch angelegten gleichen Pfades
                    var existing = parent.Children.FirstOrDefault(c => c.IsFolder && c.ShortName == custom.ShortName);
                    // Keeps one node per folder: the stored folder takes over the auto-created
                    // one's children and replaces it.
                    if (existing != null) { custom.Children.AddRange(existing.Children); parent.Children.Remove(existing); }
                }
                parent.Children.Add(custom);
            }

            ApplyUserFlags(roots);
            return roots;
        }

        private static string[] SplitPath(string path) => (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);

        private static PresetItem EnsureFolder(List<PresetItem> level, string[] segments, string idPrefix, bool custom, PresetItem parent = null)
        {
            string path = "";
            foreach (var seg in segments)
            {
                // Accumulates the path: segments ["A", "B"] give "A" and then "A/B", which become
                // part of the node IDs.
                path = path.Length == 0 ? seg : path + "/" + seg;
                var node = level.FirstOrDefault(n => n.IsFolder && n.ShortName == seg);
                if (node == null)
                {
                    // For own templates, Path is the parent path of the segment, e.g. "A" for node
                    // "B" of "A/B", matching how EnsurePathExistsAndSaveCustomPreset stores
                    // folders; catalogue folders keep an empty Path.
                    node = new PresetItem
                    {
                        ID = idPrefix + path, Name = seg, ShortName = seg, IsFolder = true, IsCustom = custom,
                        Icon = IconFallback.GetIcon(seg, null), Parent = parent, ParentCategoryName = parent?.ShortName,
                        Path = custom ? path.Contains('/') ? path.Substring(0, path.LastIndexOf('/')) : "" : ""
                    };
                    level.Add(node);
                }
                parent = node;
                level = node.Children;
            }
            // Returns the deepest folder, or the given parent unchanged when there are no
            // segments.
            return parent;
        }

        private static void ApplyUserFlags(IEnumerable<PresetItem> items)
        {
            var s = DataService.CurrentSettings;
            foreach (var item in items)
            {
                // Applied to every node, including folders and the own-templates root.
                item.IsFavorite = s.FavoritePresetIds.Contains(item.ID);
                item.IsHidden = s.HiddenPresetIds.Contains(item.ID);
                ApplyUserFlags(item.Children);
            }
        }

        /// <summary>
        /// Depth-first, with each node placed before its children.
        /// </summary>
        public static IEnumerable<PresetItem> Flatten(IEnumerable<PresetItem> items) =>
            items.SelectMany(i => new[] { i }.Concat(Flatten(i.Children)));

        public static void ToggleFavorite(PresetItem item)
        {
            item.IsFavorite = Toggle(DataService.CurrentSettings.FavoritePresetIds, item.ID);
            DataService.SaveSettings();
        }

        public static void ToggleHidden(PresetItem item)
        {
            item.IsHidden = Toggle(DataService.CurrentSettings.HiddenPresetIds, item.ID);
            DataService.SaveSettings();
        }

        /// <summary>
        /// Returns the new state: a present ID is removed (off), otherwise it is added (on), so
        /// these toggles never create duplicates.
        /// </summary>
        private static bool Toggle(List<string> list, string id)
        {
            if (list.Remove(id)) return false;
            list.Add(id);
            return true;
        }

        /// <summary>
        /// Saves an own template (or folder) under rootName/path, creating the missing folders of
        /// the path. A predefinedId overwrites that template instead of adding a new one.
        /// </summary>
        public static void EnsurePathExistsAndSaveCustomPreset(string path, string rootName, string icon, GlobalMaterial? mat, bool isFolder, string? predefinedId, string dim1, string dim2)
        {
            var list = DataService.CurrentSettings.CustomPresets;
            // Every segment equal to rootName is dropped, so callers may pass paths with or
            // without the root folder.
            var segments = SplitPath(path).Where(p => p != rootName).ToArray();
            // For a folder, the last segment is the folder itself: "Own/Wood/Boards" with rootName
            // "Own" gives Path "Wood" and name "Boards". For a template, all segments form its
            // folder path.
            string folderPath = string.Join("/", isFolder ? segments.Take(Math.Max(0, segments.Length - 1)) : segments);

            // Fehlende Ordner des Pfades anlegen
            string acc = "";
            foreach (var seg in isFolder ? segments.Take(Math.Max(0, segments.Length - 1)) : segments)
            {
                // Matches by name and parent path, the same pair BuildCatalogue uses to place
                // folders, so each folder is stored once.
                if (!list.Any(c => c.IsFolder && c.ShortName == seg && c.Path == acc))
                    list.Add(new PresetItem { ID = "CUSTOM_" + Guid.NewGuid().ToString("N"), Name = seg, ShortName = seg, IsFolder = true, Icon = "FolderOutline", Path = acc });
                acc = acc.Length == 0 ? seg : acc + "/" + seg;
            }

            // A null or unknown predefinedId finds nothing, and a new template is added.
            var preset = list.FirstOrDefault(c => c.ID == predefinedId);
            if (preset == null)
            {
                preset = new PresetItem { ID = "CUSTOM_" + Guid.NewGuid().ToString("N") };
                list.Add(preset);
            }
            preset.IsFolder = isFolder;
            preset.Icon = icon;
            preset.Path = folderPath;
            if (isFolder)
            {
                // With no segments left, the folder is named after the root.
                preset.Name = preset.ShortName = segments.LastOrDefault() ?? rootName;
            }
            else if (mat != null)
            {
                // Copies the material's values into the template; with a null material these keep
                // their previous values.
                preset.Name = preset.ShortName = preset.DefaultName = mat.Name;
                preset.TargetCategory = mat.Category;
                preset.DefaultUnit = mat.Unit;
                preset.ContentInput = mat.ContentInput;
                preset.PackagePrice = mat.PackagePrice;
                preset.UsageDim1 = dim1;
                preset.UsageDim2 = dim2;
            }
            DataService.SaveSettings();
        }

        /// <summary>Deletes an own template; a folder takes its contents with it.</summary>
        public static void DeleteCustomPreset(PresetItem item)
        {
            var list = DataService.CurrentSettings.CustomPresets;
            // Full path of the item itself, e.g. Path "Wood" and name "Boards" give "Wood/Boards".
            string full = string.IsNullOrEmpty(item.Path) ? item.ShortName : item.Path + "/" + item.ShortName;
            // The added "/" protects siblings that share a prefix: deleting "Wood/Boards" removes
            // entries under "Wood/Boards/Thin" but not those in "Wood/BoardsX".
            list.RemoveAll(c => c.ID == item.ID || (item.IsFolder && (c.Path == full || c.Path.StartsWith(full + "/"))));
            DataService.SaveSettings();
        }
    }
}
