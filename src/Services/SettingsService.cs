/*
 * Persists the last opened file path as a one-entry JSON object in settings.json, inside a
 * per-user application data folder named after the running Avalonia application. The constructor
 * creates that folder, so later reads and writes need no directory checks.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace PrineRio.Services
{
    public class SettingsService : ISettingsService
    {
        private readonly string _settingsPath;
        private const string SETTINGS_FILE = "settings.json";


        /// <summary>
        /// Application.Current must already exist here; a null Name falls back to a fixed folder
        /// name.
        /// </summary>
        public SettingsService()
        {
            var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            Application.Current.Name ?? "NordeLix PST Password Remover");

            Directory.CreateDirectory(appDataPath);
            _settingsPath = Path.Combine(appDataPath, SETTINGS_FILE);
        }
        public async Task<string> GetLastOpenedFilePathAsync()
        {
            if (!File.Exists(_settingsPath))
                return string.Empty;

            var json = await File.ReadAllTextAsync(_settingsPath);
            var settings = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // A file holding JSON null, or lacking the key, yields an empty string, as a missing
            // file does.
            return settings?.GetValueOrDefault("LastOpenedFile") ?? string.Empty;
        }
        public async Task SaveLastOpenedFilePathAsync(string filePath)
        {
            var settings = new Dictionary<string, string>
            {
                { "LastOpenedFile", filePath }
            };

            var json = JsonSerializer.Serialize(settings);
            // The whole file is replaced, so any other keys stored earlier are lost.
            await File.WriteAllTextAsync(_settingsPath, json);
        }
    }
}
