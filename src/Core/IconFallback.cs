/*
 * Maps a material or part name to an icon identifier string. A usable existing icon wins.
 * Otherwise the lowercased name is tested against keyword groups for wood, metal, plastics,
 * printing, fasteners, electronics and consumables. The first substring match returns, so the
 * order of the checks decides the result. Names that match nothing get "FolderOutline".
 */
using System.Linq;

namespace MakersApp.Core
{
    public static class IconFallback
    {
        /// <summary>
        /// currentIcon counts as usable only if it has more than two characters, all letters or
        /// digits. Icons with hyphens, spaces or underscores, and null or short values, fall
        /// through to matching on the name.
        /// </summary>
        public static string GetIcon(string name, string currentIcon)
        {
            // 1. Valide existierende Icons beibehalten
            if (!string.IsNullOrWhiteSpace(currentIcon) && currentIcon.Length > 2 && currentIcon.All(c => char.IsLetterOrDigit(c)))
            {
                // "GlassWindow" passes the check above but is swapped for "SquareOutline", the
                // same icon the glass and acrylic keywords produce further down.
                if (currentIcon == "GlassWindow") return "SquareOutline";
                return currentIcon;
            }

            // Reached only when currentIcon was not usable. With no name as well, no keyword
            // matching is possible.
            if (string.IsNullOrWhiteSpace(name)) return "HelpCircleOutline";
            
            // Every keyword below is lowercase, so lowercasing here makes matching
            // case-insensitive, e.g. "MDF-Platte" hits "mdf".
            string n = name.ToLowerInvariant();

            // 2. Holzarten & Holzwerkstoffe
            if (n.Contains("sperrholz") || n.Contains("multiplex") || n.Contains("plywood")) return "Layers";
            // Specific wood types come before the generic "holz" check, so "Sperrholz 4mm" gets
            // "Layers", not "PineTree".
            if (n.Contains("faser") || n.Contains("mdf") || n.Contains("hdf")) return "TextureBox";
            if (n.Contains("span") || n.Contains("osb") || n.Contains("particle")) return "Texture";
            if (n.Contains("massiv") || n.Contains("solid") || n.Contains("balken")) return "PineTree";
            if (n.Contains("holz") || n.Contains("wood")) return "PineTree";

            // 3. Metalle & Metallwerkstoffe
            if (n.Contains("profil") || n.Contains("extrusion") || n.Contains("t-slot")) return "ViewColumn";
            if (n.Contains("blech") || n.Contains("sheet")) return "RectangleOutline";
            // Must stay above the "stahl" check, because "edelstahl" contains "stahl" and would
            // otherwise get "Anvil".
            if (n.Contains("edelstahl") || n.Contains("stainless")) return "ShieldHalfFull";
            if (n.Contains("stahl") || n.Contains("steel") || n.Contains("metall")) return "Anvil";
            if (n.Contains("messing") || n.Contains("kupfer") || n.Contains("brass") || n.Contains("copper") || n.Contains("buntmetall")) return "Gold";

            // 4. Kunststoffe & Verbundwerkstoffe
            if (n.Contains("acryl") || n.Contains("polycarbonat") || n.Contains("plexiglas") || n.Contains("glas") || (n.Contains("pc") && !n.Contains("pcb"))) return "SquareOutline";
            if (n.Contains("dibond") || n.Contains("verbund") || n.Contains("composite")) return "LayersTriple";
            if (n.Contains("pom") || n.Contains("ptfe") || n.Contains("hdpe") || n.Contains("engineering")) return "HexagonMultiple";
            if (n.Contains("kunststoff") || n.Contains("plastic")) return "HexagonOutline";

            // 5. Additive Fertigung, Befestigung, Elektronik, Kabel & Energie
            if (n.Contains("filament") || (n.Contains("pla") && !n.Contains("plat")) || n.Contains("abs") || n.Contains("asa") || n.Contains("tpu")) return "Printer3dNozzle"; 
            // PETG counts as filament unless the name also says plate or sheet. The "pla" test
            // above likewise skips names containing "plat", so "Platine" is not treated as PLA.
            if (n.Contains("petg") && !n.Contains("platte") && !n.Contains("sheet")) return "Printer3dNozzle"; 
            if (n.Contains("resin") || n.Contains("harz")) return "BottleTonic";
            // Placed after the filament and resin checks, so "3D Resin" yields "BottleTonic", not
            // "Printer3d".
            if (n.Contains("3d")) return "Printer3d";
            
            if (n.Contains("schraube") || n.Contains("screw")) return "ScrewMachineFlatTop";
            // Screws are tested first, so "Schraube mit Mutter" gets the screw icon. "nut" matches
            // anywhere inside a word.
            if (n.Contains("mutter") || n.Contains("nut")) return "Nut";
            if (n.Contains("scheibe") || n.Contains("washer")) return "CircleOutline";
            if (n.Contains("gewinde") || n.Contains("einsatz") || n.Contains("insert") || n.Contains("heatset")) return "ScrewLag"; 
            if (n.Contains("magnet") || n.Contains("neodym")) return "Magnet";
            if (n.Contains("lager") || n.Contains("bearing")) return "CircleDouble";

            if (n.Contains("kabel") || n.Contains("wire") || n.Contains("litze") || n.Contains("awg")) return "CableData";
            // The plastics group skips "pc" names containing "pcb", which lets PCB names reach
            // this check.
            if (n.Contains("platine") || n.Contains("pcb") || n.Contains("perfboard") || n.Contains("europlatine")) return "ExpansionCard"; 
            if (n.Contains("microcontroller") || n.Contains("mcu") || n.Contains("arduino") || n.Contains("esp") || n.Contains("pico")) return "Chip";
            if (n.Contains("led") || n.Contains("ws2812") || n.Contains("cob")) return "LedOn";
            if (n.Contains("akku") || n.Contains("batterie") || n.Contains("zelle") || n.Contains("power")) return "BatteryHigh";

            // 6. Verbrauchsmaterialien
            if (n.Contains("epoxy") || n.Contains("kleber") || n.Contains("leim") || n.Contains("glue") || System.Text.RegularExpressions.Regex.IsMatch(n, @"\bca\b") || n.Contains("cyanacrylat")) return "Eyedropper"; 
            // The regex above matches "ca" only as a whole word, so "ca kleber" gets "Eyedropper"
            // but "carbon" does not.
            if (n.Contains("öl") || n.Contains("oil") || n.Contains("finish")) return "FormatPaint"; 
            if (n.Contains("spray") || n.Contains("lack") || n.Contains("paint")) return "SprayBottle";
            if (n.Contains("reiniger") || n.Contains("cleaner") || n.Contains("ipa") || n.Contains("aceton")) return "Spray"; 
            
            if (n.Contains("folie") || n.Contains("vinyl") || n.Contains("tape") || n.Contains("transfer")) return "PaperRoll"; 
            // A name matching none of the groups falls through to "FolderOutline".
            if (n.Contains("schaum") || n.Contains("foam") || n.Contains("eva") || n.Contains("xps")) return "ViewGallery"; 

            // 7. Fallback
            return "FolderOutline"; 
        }
    }
}
