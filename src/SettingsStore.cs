using System.Text.Json;

namespace RegistryForgeUltimate;

/// <summary>
/// Keeps the settings as settings.json in the data directory, which also holds baselines, evidence
/// and backups.
/// </summary>
public static class SettingsStore
{
 public static string DataDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RegistryForge Ultimate");
 private static string SettingsFile=>Path.Combine(DataDirectory,"settings.json");
 public static ForgeSettings Load()=>File.Exists(SettingsFile)?JsonSerializer.Deserialize<ForgeSettings>(File.ReadAllText(SettingsFile))??new():new();
 public static void Save(ForgeSettings settings){Directory.CreateDirectory(DataDirectory);File.WriteAllText(SettingsFile,JsonSerializer.Serialize(settings));}
}
