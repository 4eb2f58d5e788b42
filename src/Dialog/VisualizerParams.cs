/*
 * Carries settable values for a visualizer, such as usage and source sizes with quantities, mode
 * flags, a category, unit text, a yield count and an icon name, with no logic of its own.
 */
namespace MakersApp.Dialog
{
    public class VisualizerParams
    {
        public bool IsProjectMode { get; set; }
        public bool HasSourceStock { get; set; }
        public MaterialCategory Category { get; set; }
        public double UsageW { get; set; }
        public double UsageH { get; set; }
        public int UsageQty { get; set; }
        public double SourceW { get; set; }
        public double SourceH { get; set; }
        public int SourceQty { get; set; }
        /// <summary>
        /// Starts as an empty string, so reading it never gives null unless a caller sets null.
        /// </summary>
        public string Unit { get; set; } = "";
        public int YieldVal { get; set; }
        /// <summary>
        /// Keeps this preset name unless a caller sets another one.
        /// </summary>
        public string IconName { get; set; } = "ArchiveOutline";
    }
}
