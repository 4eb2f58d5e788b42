/*
 * Turns a free-text material name into a category and a default unit, first through keyword keys
 * from a JSON mapping and then through built-in keyword rules. Initialize fills the shared static
 * dictionary, either from heuristics.json or from a three-entry fallback, and Analyze reads it, so
 * Analyze should run after Initialize or only the keyword rules apply. For a mapping hit, the
 * category comes from words in the entry's target node path. Every result passes through
 * ApplyUnitSystem, which swaps metric unit labels for imperial ones when UnitEngine is set to
 * Imperial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using MakersApp.Core;

namespace MakersApp
{
    /// <summary>
    /// Shape of heuristics.json: a top-level "search_mappings" object whose property names are the
    /// keys Analyze looks for in the lowercased input.
    /// </summary>
    public class HeuristicsRoot
    {
        [JsonPropertyName("search_mappings")]
        public Dictionary<string, HeuristicResult> SearchMappings { get; set; } = new Dictionary<string, HeuristicResult>();
    }

    public class HeuristicResult
    {
        [JsonPropertyName("targetNode")]
        public string TargetNode { get; set; } = string.Empty;

        /// <summary>
        /// Filled by Analyze from TargetNode; never read from or written to JSON.
        /// </summary>
        [JsonIgnore]
        public MaterialCategory Category { get; set; }

        [JsonIgnore]
        public string TargetPath { get; set; } = string.Empty;

        [JsonIgnore]
        public string DefaultUnit { get; set; } = "Stk";
    }

    public static class MaterialHeuristic
    {
        /// <summary>
        /// Replaced as a whole by Initialize or LoadFallback, and its entries are also changed in
        /// place by Analyze. Keys only match when lowercase, because they are compared ordinally
        /// against lowercased input.
        /// </summary>
        private static Dictionary<string, HeuristicResult> _items = new Dictionary<string, HeuristicResult>();

        /// <summary>
        /// Resolved against the application's base directory, not the current working directory.
        /// </summary>
        private static readonly string _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "heuristics.json");

        public static void Initialize()
        {
            if (File.Exists(_filePath))
            {
                // A read or parse exception switches to the fallback set. A file that parses to
                // null, or that has no mapping object, leaves _items as it was, which is empty if
                // nothing was loaded before.
                try
                {
                    var json = File.ReadAllText(_filePath);
                    var root = JsonSerializer.Deserialize<HeuristicsRoot>(json);
                    if (root != null && root.SearchMappings != null)
                    {
                        _items = root.SearchMappings;
                    }
                }
                catch { LoadFallback(); }
            }
            else
            {
                LoadFallback();
            }
        }

        private static void LoadFallback()
        {
            // Entries set only TargetNode; Analyze derives category and unit later. For example,
            // the "mdf" node contains "Plattenwerkstoffe", so it becomes Plate with "mm".
            _items = new Dictionary<string, HeuristicResult>
            {
                ["mdf"] = new HeuristicResult { TargetNode = "Holz & Plattenwerkstoffe.Faserplatten.MDF Roh" },
                ["acryl"] = new HeuristicResult { TargetNode = "Technische Kunststoffe.Acryl & Polycarbonat.Acrylglas GS Plexiglas" },
                ["aluprofil"] = new HeuristicResult { TargetNode = "Metalle.Aluminium Profile.Konstruktionsprofil Nut 8 I-Typ" }
            };
        }

        public static HeuristicResult Analyze(string inputName)
        {
            // Callers must handle a null result both here and when nothing matches at the end.
            if (string.IsNullOrWhiteSpace(inputName)) return null!;

            var lowerInput = inputName.ToLowerInvariant();

            if (_items.Count > 0)
            {
                // Keeps every key found anywhere in the input and takes the longest. For
                // "aluprofil 20x20", a key "aluprofil" would beat a key "alu". Keys of equal
                // length keep their dictionary order because OrderByDescending is stable.
                var bestKvp = _items
                    .Where(kvp => lowerInput.Contains(kvp.Key))
                    .OrderByDescending(kvp => kvp.Key.Length)
                    .FirstOrDefault();

                // With no match, FirstOrDefault returns a default pair whose Key is null.
                if (bestKvp.Key != null)
                {
                    // res is the instance stored in the dictionary, so its Category and
                    // DefaultUnit are overwritten on every hit. DefaultUnit is always reset to a
                    // metric literal before translation, so repeated calls never translate a unit
                    // twice.
                    var res = bestKvp.Value;
                    string pathStr = res.TargetNode ?? "";
                    
                    // Konvertierung des Schlüssel-Strings in die Enum-Kategorie
                    if (!string.IsNullOrEmpty(pathStr))
                    {
                        // Wir parsen die Hierarchie grob um die Kategorie festzulegen
                        if (pathStr.Contains("Plattenwerkstoffe") || pathStr.Contains("Bleche") || pathStr.Contains("Acryl") || 
                            pathStr.Contains("Hartschaum") || pathStr.Contains("Kunststoffe") || pathStr.Contains("Buntmetalle") || 
                            pathStr.Contains("Folien") || pathStr.Contains("Schaumstoffe") || pathStr.Contains("Massivholz & Leimholz"))
                        {
                            // The first block is tested first, so "Technische Kunststoffe.Acryl &
                            // Polycarbonat…" lands here through "Kunststoffe" or "Acryl". A path
                            // with "Kanthölzer" under a matched group counts as Profile. All tests
                            // are case-sensitive.
                            res.Category = pathStr.Contains("Kanthölzer") ? MaterialCategory.Profile : MaterialCategory.Plate;
                            res.DefaultUnit = "mm";
                            return ApplyUnitSystem(res);
                        }
                        else if (pathStr.Contains("Profile") || pathStr.Contains("Stahl & Edelstahl"))
                        {
                            // Example: "Metalle.Aluminium Profile.Konstruktionsprofil Nut 8 I-Typ"
                            // contains no first-block word ("Metalle" is not "Buntmetalle") but
                            // does contain "Profile", and it has no "Blech", so it becomes Profile
                            // with "mm".
                            res.Category = pathStr.Contains("Blech") ? MaterialCategory.Plate : MaterialCategory.Profile;
                            res.DefaultUnit = "mm";
                            return ApplyUnitSystem(res);
                        }
                        else if (pathStr.Contains("Filament") || pathStr.Contains("Harz") || pathStr.Contains("Kleber") || 
                                 pathStr.Contains("Oberflächenfinish") || pathStr.Contains("Reinigung"))
                        {
                            res.Category = MaterialCategory.Fluid;
                            // Filament and glue paths are weighed in grams; resin, finish and
                            // cleaning paths are measured in millilitres.
                            res.DefaultUnit = pathStr.Contains("Filament") || pathStr.Contains("Kleber") ? "g" : "ml";
                            return ApplyUnitSystem(res);
                        }
                        else
                        {
                            // Any node path that names none of the group words becomes a piece
                            // part.
                            res.Category = MaterialCategory.Part;
                            res.DefaultUnit = "Stk";
                            return ApplyUnitSystem(res);
                        }
                    }
                    else
                    {
                        // A mapping hit with an empty or null TargetNode also becomes a piece
                        // part.
                        res.Category = MaterialCategory.Part;
                        res.DefaultUnit = "Stk";
                        return ApplyUnitSystem(res);
                    }
                }
            }

            // Plain substring tests, so short tokens also fire inside longer words; "pla" counts
            // only outside "plat…" so "Sperrholzplatte" or "Platine" is no filament. The order of
            // these blocks decides the category whenever several tokens match.
            if (lowerInput.Contains("filament") || (lowerInput.Contains("pla") && !lowerInput.Contains("plat")) || lowerInput.Contains("petg") || lowerInput.Contains("abs") || lowerInput.Contains("asa") || lowerInput.Contains("tpu") || lowerInput.Contains("nylon") || lowerInput.Contains("pacf") || lowerInput.Contains("flex"))
                return ApplyUnitSystem(new HeuristicResult { Category = MaterialCategory.Fluid, DefaultUnit = "g" });

            // Reached only when no earlier block matched. For example, "ABS Spray" already
            // returned from the filament block with "g" because of "abs".
            if (lowerInput.Contains("resin") || lowerInput.Contains("harz") || lowerInput.Contains("öl") || lowerInput.Contains("oil") || lowerInput.Contains("spray") || lowerInput.Contains("reiniger") || lowerInput.Contains("aceton") || lowerInput.Contains("ipa") || lowerInput.Contains("farbe") || lowerInput.Contains("isopropanol") || lowerInput.Contains("firnis") || lowerInput.Contains("lack") || lowerInput.Contains("entfetter"))
                return ApplyUnitSystem(new HeuristicResult { Category = MaterialCategory.Fluid, DefaultUnit = "ml" });

            // "ca" counts only as a word of its own, so "Polycarbonat" is no glue.
            if (lowerInput.Contains("kleber") || lowerInput.Contains("leim") || lowerInput.Contains("glue") || System.Text.RegularExpressions.Regex.IsMatch(lowerInput, @"\bca\b") || lowerInput.Contains("cyanacrylat") || lowerInput.Contains("epoxy") || lowerInput.Contains("pva"))
                return ApplyUnitSystem(new HeuristicResult { Category = MaterialCategory.Fluid, DefaultUnit = "g" });

            // Metal names are Plate only without a profile word, so "Aluprofil" or "Stahlrohr"
            // becomes Profile.
            bool profileShape = lowerInput.Contains("profil") || lowerInput.Contains("stange") || lowerInput.Contains("rohr") || lowerInput.Contains("balken") || lowerInput.Contains("leiste") || lowerInput.Contains("kabel") || lowerInput.Contains("litze") || lowerInput.Contains("wire") || lowerInput.Contains("strip") || lowerInput.Contains("band") || lowerInput.Contains("kantholz") || lowerInput.Contains("winkel");
            // Unguarded plate words still win over a profile word. "Acrylstange" hits "acryl" here
            // and becomes Plate even though "stange" set profileShape.
            if (lowerInput.Contains("platte") || lowerInput.Contains("blech") || lowerInput.Contains("sperrholz") || lowerInput.Contains("mdf") || lowerInput.Contains("osb") || lowerInput.Contains("acryl") || lowerInput.Contains("plexiglas") || lowerInput.Contains("polycarbonat") || lowerInput.Contains("glas") || lowerInput.Contains("board") || lowerInput.Contains("mpx") || lowerInput.Contains("multiplex") || lowerInput.Contains("birke") || lowerInput.Contains("pappel") || lowerInput.Contains("siebdruck") || lowerInput.Contains("hdf") || lowerInput.Contains("spanplatte") || (!profileShape && (lowerInput.Contains("alu") || lowerInput.Contains("stahl") || lowerInput.Contains("v2a") || lowerInput.Contains("messing") || lowerInput.Contains("kupfer"))) || lowerInput.Contains("makrolon") || lowerInput.Contains("pom") || lowerInput.Contains("delrin") || lowerInput.Contains("teflon") || lowerInput.Contains("ptfe") || lowerInput.Contains("forex") || lowerInput.Contains("dibond") || lowerInput.Contains("folie") || lowerInput.Contains("vinyl") || lowerInput.Contains("schaum") || lowerInput.Contains("eva") || lowerInput.Contains("styrodur") || lowerInput.Contains("xps"))
                return ApplyUnitSystem(new HeuristicResult { Category = MaterialCategory.Plate, DefaultUnit = "mm" });

            if (profileShape)
                return ApplyUnitSystem(new HeuristicResult { Category = MaterialCategory.Profile, DefaultUnit = "mm" });

            // Short tokens such as "din" and "iso" also match inside longer words. This block runs
            // last, so any earlier category takes precedence.
            if (lowerInput.Contains("schraube") || lowerInput.Contains("mutter") || lowerInput.Contains("scheibe") || lowerInput.Contains("magnet") || lowerInput.Contains("lager") || lowerInput.Contains("einsatz") || lowerInput.Contains("insert") || lowerInput.Contains("platine") || lowerInput.Contains("pcb") || lowerInput.Contains("zelle") || lowerInput.Contains("akku") || lowerInput.Contains("din") || lowerInput.Contains("iso") || lowerInput.Contains("spax") || lowerInput.Contains("ruthex") || lowerInput.Contains("rampa") || lowerInput.Contains("neodym"))
                return ApplyUnitSystem(new HeuristicResult { Category = MaterialCategory.Part, DefaultUnit = "Stk" });

            return null!;
        }

        /// <summary>
        /// Changes DefaultUnit on the given object in place and passes null through.
        /// </summary>
        private static HeuristicResult ApplyUnitSystem(HeuristicResult? result)
        {
            if (result != null)
            {
                result.DefaultUnit = TranslateUnitForSystem(result.DefaultUnit);
            }
            return result!;
        }

        private static string TranslateUnitForSystem(string metricUnit)
        {
            // UnitEngine.CurrentSystem is read on each call, so a switch of unit system affects
            // later results but not results already returned.
            if (UnitEngine.CurrentSystem != UnitEngine.UnitSystemType.Imperial)
            {
                return metricUnit;
            }

            // Only the label changes; no quantity is converted. "Stk" and any unit not listed come
            // back unchanged, for example "mm" becomes "in" and "Stk" stays "Stk".
            return metricUnit switch
            {
                "mm" => "in",
                "cm" => "in",
                "m" => "ft",
                "g" => "oz",
                "kg" => "lbs",
                "ml" => "fl oz",
                "l" => "gal",
                _ => metricUnit
            };
        }

        /// <summary>
        /// A null or unknown method maps to Part. "Volume" and "Weight" both map to Fluid.
        /// </summary>
        internal static MaterialCategory MapCalcMethodToCategory(string? calcMethod)
        {
            return calcMethod switch
            {
                "Area" => MaterialCategory.Plate,
                "Length" => MaterialCategory.Profile,
                "Volume" => MaterialCategory.Fluid,
                "Weight" => MaterialCategory.Fluid,
                "Piece" => MaterialCategory.Part,
                _ => MaterialCategory.Part
            };
        }

        /// <summary>
        /// Gives German container labels for each category; any other value falls back to "Stk".
        /// </summary>
        private static string MapCategoryToUnit(MaterialCategory category)
        {
            return category switch
            {
                MaterialCategory.Plate => "Platte(n)",
                MaterialCategory.Profile => "Stange(n)",
                MaterialCategory.Fluid => "Gebinde",
                MaterialCategory.Part => "Stk",
                _ => "Stk"
            };
        }

        /// <summary>
        /// Walks a preset tree along a dot-separated path of ShortNames, ignoring case, and records
        /// each matched name in pathAccumulator. For "Metalle.Aluminium Profile", it matches
        /// "Metalle" at this level, then recurses into its children with "Aluminium Profile".
        /// </summary>
        private static PresetItem FindPresetByPathString(List<PresetItem> currentLevel, string remainingPath, List<string> pathAccumulator)
        {
            if (currentLevel == null || currentLevel.Count == 0 || string.IsNullOrEmpty(remainingPath)) return null!;

            foreach (var item in currentLevel)
            {
                bool isMatch = false;
                string nextRemaining = "";
                bool isExact = false;

                // A prefix counts only when the path ends there or continues with a dot.
                // "Metalle.X" therefore does not match a ShortName "Metall", because the next
                // character is 'e'.
                if (remainingPath.StartsWith(item.ShortName, StringComparison.OrdinalIgnoreCase))
                {
                    if (remainingPath.Length == item.ShortName.Length)
                    {
                        isMatch = true;
                        isExact = true;
                    }
                    else if (remainingPath[item.ShortName.Length] == '.')
                    {
                        isMatch = true;
                        nextRemaining = remainingPath.Substring(item.ShortName.Length + 1);
                    }
                }
                else if (!remainingPath.Contains('.') && item.ShortName.Contains(remainingPath, StringComparison.OrdinalIgnoreCase))
                {
                    isMatch = true;
                    isExact = true;
                }

                if (isMatch)
                {
                    pathAccumulator.Add(item.ShortName);

                    if (isExact)
                    {
                        // The first matching sibling in list order wins.
                        return item;
                    }

                    var result = FindPresetByPathString(item.Children, nextRemaining, pathAccumulator);
                    if (result != null)
                    {
                        return result;
                    }

                    // Backtracking removes the name again, so after a null return pathAccumulator
                    // is back to the state it was passed in.
                    pathAccumulator.RemoveAt(pathAccumulator.Count - 1);
                }
            }
            return null!;
        }

        private static string FormatName(string rawName)
        {
            // Only underscores change; every other character stays as given.
            return rawName.Replace("_", " ");
        }
    }
}
