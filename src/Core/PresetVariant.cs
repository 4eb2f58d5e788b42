/*
 * Describes one size of a preset as a metric and an imperial number, each with its display label,
 * plus a default unit name, mapped to camelCase JSON keys.
 */
using System.Text.Json.Serialization;

namespace MakersApp.Core
{
    public class PresetVariant
    {
        [JsonPropertyName("metricSize")]
        public double MetricSize { get; set; }

        [JsonPropertyName("imperialSize")]
        public double ImperialSize { get; set; }

        [JsonPropertyName("metricLabel")]
        public string MetricLabel { get; set; } = "";

        [JsonPropertyName("imperialLabel")]
        public string ImperialLabel { get; set; } = "";

        [JsonPropertyName("defaultUnit")]
        public string DefaultUnit { get; set; } = "";
    }
}
