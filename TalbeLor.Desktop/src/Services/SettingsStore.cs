using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalbeLor.Storage;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// This person's choices, kept as settings.json in the data folder. A missing or damaged file
/// gives the defaults instead of stopping the start.
/// </summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static Settings? _current;

    /// <summary>What the settings file holds; every property has the value a first start uses.</summary>
    public sealed class Settings
    {
        /// <summary>The name of one of the palettes in Themes.</summary>
        public string Theme { get; set; } = "DarkGray";
        /// <summary>A two-letter language code; null follows the system.</summary>
        public string? Language { get; set; }
        /// <summary>The folder the last album was created in or opened from.</summary>
        public string? LastFolder { get; set; }
        /// <summary>"mm", "cm" or "in" in the custom size dialog.</summary>
        public string SizeUnit { get; set; } = "mm";
        public int AutoSaveMinutes { get; set; } = 5;
        /// <summary>The decode width of photos on screen, in pixels.</summary>
        public int PreviewQuality { get; set; } = 1600;
        /// <summary>"One", "Strip" or "All".</summary>
        public string CollageView { get; set; } = "Strip";
        public int AllColumns { get; set; } = 4;
        public bool LeftPanelFolded { get; set; }
        public bool StartRecentExpanded { get; set; } = true;
        /// <summary>The names of the inspector sections folded shut.</summary>
        public List<string> FoldedPanelSections { get; set; } = new();
        public bool SnapToGrid { get; set; }
        public bool ShowGuides { get; set; } = true;
        public double GalleryThumbnailSize { get; set; } = 120;
        public bool GalleryActualShape { get; set; }

        /// <summary>Photo file names on the photos: the switch, where they show, and how strongly.</summary>
        public bool ShowFileNames { get; set; } = true;
        public bool FileNamesInAdvanced { get; set; } = true;
        public bool FileNamesInFast { get; set; } = true;
        public bool FileNamesInProofing { get; set; }
        public double FileNameOpacity { get; set; } = 1.0;

        /// <summary>The file names' opacity on the proofs sent to a client; 0 leaves them off.</summary>
        [JsonIgnore]
        public double ProofFileNameOpacity => ShowFileNames && FileNamesInProofing ? FileNameOpacity : 0;

        /// <summary>The main window's normal placement; null until it has been saved once.</summary>
        public double? MainWindowX { get; set; }
        public double? MainWindowY { get; set; }
        public double? MainWindowWidth { get; set; }
        public double? MainWindowHeight { get; set; }
        public bool MainWindowMaximized { get; set; }

        /// <summary>The last choices of the social-media export.</summary>
        public string? SocialLayout { get; set; }
        public bool SocialSigned { get; set; }
        public string? SocialCorner { get; set; }
        public string? SocialStudio { get; set; }
    }

    public static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");

    /// <summary>The settings in force, read from the file on first use.</summary>
    public static Settings Current => _current ??= Read();

    /// <summary>Reads the file again, dropping unsaved changes.</summary>
    public static void Load() => _current = Read();

    public static void Save()
    {
        try
        {
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Json));
        }
        catch (Exception ex)
        {
            // A failed save is logged; the choices stay in force for this run.
            Log.Error("settings could not be saved", ex);
        }
    }

    private static Settings Read()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new Settings();
        }
        catch (Exception ex)
        {
            Log.Error("settings could not be read", ex);
        }
        return new Settings();
    }
}
