/*
 * JSON shape for a list of placement cells, serialized by System.Text.Json under the "cells" key;
 * Cells starts as an empty list, not null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Plugin.App.Models.Placement
{
    public class PlacementContract
    {
        /// <summary>
        /// Список ячеек
        /// </summary>
        [JsonPropertyName("cells")]
        public List<PlacementCell> Cells { get; set; } = [];
    }
}
