/*
 * Persists PosSettings as indented JSON at a shared path. Load returns a new default PosSettings
 * when the file is absent, unreadable or deserializes to null. Save creates the directory and then
 * overwrites the file. Both hold the static FileLock around the file access itself.
 */
using System.Text.Json;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Shared;

namespace LordeVio.Infrastructure.Settings
{
    public sealed class JsonSettingsStore : ISettingsStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        private static string SettingsPath => PosPaths.SettingsPath;
        // Shared by every instance, so a Load never reads the file while a Save rewrites it.
        private static readonly object FileLock = new();

        public PosSettings Load()
        {
            if (!File.Exists(SettingsPath))
                return new PosSettings();

            try
            {
                string json;
                lock (FileLock) json = File.ReadAllText(SettingsPath);
                return JsonSerializer.Deserialize<PosSettings>(json, JsonOptions) ?? new PosSettings();
            }
            catch
            {
                return new PosSettings();
            }
        }

        public void Save(PosSettings settings)
        {
            // CreateDirectory does nothing when the directory already exists, so calling it on
            // every Save is harmless.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            lock (FileLock) File.WriteAllText(SettingsPath, json);
        }
    }
}
