using System.Text.Json;

namespace RegistryForgeUltimate;

/// <summary>
/// Keeps the settings as settings.json in the data directory, which also holds baselines, evidence
/// and backups.
/// </summary>
public static class SettingsStore
{
 public static string DataDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RegistryForge Ultimate");
 private static string File=>Path.Combine(DataDirectory,"settings.json");
 public static ForgeSettings Load()=>System.IO.File.Exists(File)?JsonSerializer.Deserialize<ForgeSettings>(System.IO.File.ReadAllText(File))??new():new();
 public static void Save(ForgeSettings settings){Directory.CreateDirectory(DataDirectory);System.IO.File.WriteAllText(File,JsonSerializer.Serialize(settings));}
}
