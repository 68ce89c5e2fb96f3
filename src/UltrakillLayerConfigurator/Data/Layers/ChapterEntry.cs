/*
 * Shapes the layer JSON that LoadLayers reads: a root chapters array of chapters, each holding
 * layers, and each layer holding missions plus an optional secret mission. Field initializers give
 * the values used when a key is absent, because Newtonsoft sets only the members present in the
 * JSON; a missing secret_mission leaves SecretMission null. Colors are kept as four-float arrays
 * and become Unity Colors through ToColor.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

namespace UltrakillLayerConfigurator.Data.Layers;

public class ChapterDatabase
{
    [JsonProperty("chapters")]
    public List<ChapterEntry> Chapters { get; set; } = new();
    /// <summary>
    /// Reads the components as red, green, blue and alpha; an array with fewer than four elements
    /// throws IndexOutOfRangeException, and any extra elements are ignored.
    /// </summary>
    public static Color ToColor(float[] colors)
    {
        return new(colors[0], colors[1], colors[2], colors[3]);
    }
}

public class ChapterEntry
{
    [JsonProperty("name")]
    public string Name { get; set; }
    [JsonProperty("name_when_disabled")]
    public string DisabledName { get; set; }
    [JsonProperty("required_levels")]
    public int RequiredLevels { get; set; }
    [JsonProperty("default_color")]
    public float[] DefaultColor = [1f, 1f, 1f, 1f];
    [JsonProperty("prank_color")]
    public float[] PrankColor = [1f, 0.686f, 0f, 1f];
    [JsonProperty("hide_when_off")]
    public bool HideWhenOff = false;
    [JsonProperty("prime_levels")]
    public bool PrimeLevels = false;
    [JsonProperty("force_off")]
    public bool ForceOff = false;
    [JsonProperty("layers")]
    public List<LayerEntry> Layers { get; set; } = new();
}

public class LayerEntry
{
    [JsonProperty("name")]
    public string Name { get; set; }
    [JsonProperty("layer_number")]
    public int LayerNumber { get; set; }
    [JsonProperty("default_color")]
    public float[] DefaultColor = [0.0f, 0.0f, 0.0f, 0.35f];
    [JsonProperty("prank_color")]
    public float[] PrankColor = [1f, 0.686f, 0f, 1f];
    [JsonProperty("missions")]
    public List<MissionEntry> Missions { get; set; } = new();
    [JsonProperty("secret_mission")]
    public MissionEntry SecretMission { get; set; }
}

public class MissionEntry
{
    [JsonProperty("level_number")]
    public int LevelNumber { get; set; }
    [JsonProperty("leaderboard_level")]
    public string LeaderboardLevel { get; set; }
    /// <summary>
    /// Mission names default to empty strings, while chapter and layer names stay null when their
    /// key is absent.
    /// </summary>
    [JsonProperty("name")]
    public string Name = "";
    [JsonProperty("name_when_disabled")]
    public string DisabledName = "";
    [JsonProperty("unlocked_thumbnail_path")]
    public string UnlockedThumbnailPath = "";
    [JsonProperty("locked_thumbnail_path")]
    public string LockedThumbnailPath = "";
    [JsonProperty("default_color")]
    public float[] DefaultColor = [0.0f, 0.0f, 0.0f, 0.35f];
    [JsonProperty("prank_color")]
    public float[] PrankColor = [1f, 0.686f, 0f, 1f];
    [JsonProperty("force_off")]
    public bool ForceOff = false;
}
