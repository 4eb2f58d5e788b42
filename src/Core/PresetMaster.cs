/*
 * Describes one preset as stored in JSON, with camelCase keys for its id, category, calculation
 * method, optional icon, size variants and tags.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MakersApp.Core
{
    public class PresetMaster
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("categoryId")]
        public string CategoryId { get; set; } = "";

        /// <summary>
        /// Defaults to "Part" when the JSON omits calcMethod.
        /// </summary>
        [JsonPropertyName("calcMethod")]
        public string CalcMethod { get; set; } = "Part";

        [JsonPropertyName("icon")]
        public string? Icon { get; set; }

        [JsonPropertyName("variants")]
        public List<PresetVariant> Variants { get; set; } = new List<PresetVariant>();

        [JsonPropertyName("tags")]
        public List<string> Tags { get; set; } = new List<string>();
    }
}
