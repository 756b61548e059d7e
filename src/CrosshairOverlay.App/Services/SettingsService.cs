/*
 * Stores CrosshairSettings as camelCase JSON in a CrosshairOverlay folder under the user's
 * application data directory, with a backup copy kept beside it. The constructor fixes both paths
 * and creates the folder. Load reads the main file and, on parse or IO failures, falls back first
 * to the backup and then to CreateDefault. Save copies the current file to the backup before
 * writing new JSON through a temporary file. Colors travel through the nested converter as hex
 * strings and enums as camelCase strings, and permission failures reach callers as
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CrosshairOverlay.App.Models;

namespace CrosshairOverlay.App.Services
{
    public sealed class SettingsService
    {
        private readonly string _settingsPath;
        /// <summary>
        /// Written only by Save, as a copy of the previous settings file, and read only by
        /// TryLoadBackup.
        /// </summary>
        private readonly string _backupPath;
        /// <summary>
        /// Optional; every log call is null-conditional, so the service behaves the same without a
        /// logger apart from the missing log entries.
        /// </summary>
        private readonly ErrorLoggingService? _logger;

        public SettingsService(ErrorLoggingService? logger = null)
        {
            _logger = logger;
            var settingsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CrosshairOverlay");

            // CreateDirectory does nothing if the folder exists. Any failure aborts construction,
            // so an instance never holds paths into a folder that could not be created.
            try
            {
                Directory.CreateDirectory(settingsDir);
            }
            catch (Exception ex)
            {
                _logger?.LogError("SettingsService.ctor", ex);
                throw new InvalidOperationException($"Failed to create settings directory: {settingsDir}", ex);
            }

            _settingsPath = Path.Combine(settingsDir, "settings.json");
            _backupPath = Path.Combine(settingsDir, "settings.json.backup");
        }

        public CrosshairSettings Load()
        {
            // A missing main file returns defaults directly; the backup is not consulted in this
            // case.
            if (!File.Exists(_settingsPath))
            {
                _logger?.LogInfo("SettingsService.Load", "Settings file not found, using defaults");
                return CrosshairSettings.CreateDefault();
            }

            try
            {
                var json = File.ReadAllText(_settingsPath);
                
                // An empty or whitespace file also returns defaults without trying the backup,
                // because this check runs before Deserialize could raise the JsonException that
                // would lead to it.
                if (string.IsNullOrWhiteSpace(json))
                {
                    _logger?.LogWarning("SettingsService.Load", "Settings file is empty, using defaults");
                    return CrosshairSettings.CreateDefault();
                }

                // Must match Save's options apart from indentation. Property matching is
                // case-sensitive by default, so without the camelCase policy the names Save writes
                // would not bind.
                var options = new JsonSerializerOptions
                {
                    Converters =
                    {
                        new ColorConverter(),
                        new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
                    },
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };

                var settings = JsonSerializer.Deserialize<CrosshairSettings>(json, options);

                // Deserialize yields null when the file holds the JSON literal null.
                if (settings == null)
                {
                    _logger?.LogWarning("SettingsService.Load", "Failed to deserialize settings, using defaults");
                    return CrosshairSettings.CreateDefault();
                }

                _logger?.LogInfo("SettingsService.Load", "Settings loaded successfully");
                return settings;
            }
            catch (JsonException jsonEx)
            {
                // Malformed JSON tries the backup, then defaults, so a corrupt main file never
                // stops startup.
                _logger?.LogError("SettingsService.Load (JSON Parse)", jsonEx);
                
                // Try to load backup
                var backup = TryLoadBackup();
                if (backup != null)
                    return backup;

                return CrosshairSettings.CreateDefault();
            }
            catch (UnauthorizedAccessException accessEx)
            {
                _logger?.LogError("SettingsService.Load (Permissions)", accessEx);
                // Permission errors are rethrown rather than answered with defaults, and no backup
                // is tried, so callers of Load must handle InvalidOperationException.
                throw new InvalidOperationException($"Access denied to settings file. Please run as administrator or check file permissions.", accessEx);
            }
            catch (IOException ioEx)
            {
                _logger?.LogError("SettingsService.Load (IO)", ioEx);
                // Other IO failures, such as a locked file, take the same backup-then-defaults
                // path as a parse error.
                var backup = TryLoadBackup();
                if (backup != null)
                    return backup;
                    
                return CrosshairSettings.CreateDefault();
            }
            catch (Exception ex)
            {
                _logger?.LogError("SettingsService.Load (Unexpected)", ex);
                var backup = TryLoadBackup();
                if (backup != null)
                    return backup;
                    
                return CrosshairSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Returns null when the backup is absent, unreadable or the literal null. It logs its own
        /// exceptions instead of throwing, so the catch blocks in Load can call it without a nested
        /// handler.
        /// </summary>
        private CrosshairSettings? TryLoadBackup()
        {
            try
            {
                if (File.Exists(_backupPath))
                {
                    _logger?.LogInfo("SettingsService.TryLoadBackup", "Attempting to load from backup");
                    var json = File.ReadAllText(_backupPath);
                    var options = new JsonSerializerOptions
                    {
                        Converters =
                        {
                            new ColorConverter(),
                            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
                        },
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    };
                    
                    var backup = JsonSerializer.Deserialize<CrosshairSettings>(json, options);
                    if (backup != null)
                    {
                        _logger?.LogInfo("SettingsService.TryLoadBackup", "Successfully loaded from backup");
                    }
                    return backup;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("SettingsService.TryLoadBackup", ex);
            }
            
            return null;
        }

        public void Save(CrosshairSettings settings)
        {
            if (settings == null)
            {
                _logger?.LogWarning("SettingsService.Save", "Attempted to save null settings");
                // Thrown before the try block, so it is not logged as unexpected and no file is
                // touched.
                throw new ArgumentNullException(nameof(settings));
            }

            try
            {
                // Create backup before overwriting
                if (File.Exists(_settingsPath))
                {
                    try
                    {
                        // The copy preserves the last saved state before it is overwritten, which
                        // lets Load recover if the new file later fails to parse. A failed copy is
                        // only logged.
                        File.Copy(_settingsPath, _backupPath, overwrite: true);
                    }
                    catch (Exception backupEx)
                    {
                        _logger?.LogWarning("SettingsService.Save", $"Failed to create backup: {backupEx.Message}");
                        // Continue anyway - backup failure shouldn't prevent saving
                    }
                }

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters =
                    {
                        new ColorConverter(),
                        new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
                    },
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };

                var json = JsonSerializer.Serialize(settings, options);

                // Write to temp file first, then move to avoid corruption on crash
                var tempPath = _settingsPath + ".tmp";
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, _settingsPath, overwrite: true);

                _logger?.LogInfo("SettingsService.Save", "Settings saved successfully");
            }
            catch (UnauthorizedAccessException accessEx)
            {
                _logger?.LogError("SettingsService.Save (Permissions)", accessEx);
                throw new InvalidOperationException($"Access denied to settings file. Please run as administrator or check file permissions.", accessEx);
            }
            catch (IOException ioEx)
            {
                _logger?.LogError("SettingsService.Save (IO)", ioEx);
                // IO failures on save are wrapped with a user-facing message. Other unexpected
                // exceptions are rethrown unchanged below.
                throw new InvalidOperationException($"Failed to save settings. The file may be in use or the disk may be full.", ioEx);
            }
            catch (Exception ex)
            {
                _logger?.LogError("SettingsService.Save (Unexpected)", ex);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        // Custom converter for WPF Color
        private sealed class ColorConverter : JsonConverter<System.Windows.Media.Color>
        {
            public override System.Windows.Media.Color Read(
                ref Utf8JsonReader reader,
                Type typeToConvert,
                JsonSerializerOptions options)
            {
                // A JSON null becomes "#00FF00". ConvertFromString returns object, hence the cast.
                var hex = reader.GetString() ?? "#00FF00";
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            }

            public override void Write(
                Utf8JsonWriter writer,
                System.Windows.Media.Color value,
                JsonSerializerOptions options)
            {
                // Only R, G and B are written, so alpha is not stored. For example, A=128, R=255,
                // G=0, B=0 is written as "#FF0000" and reads back with A=255.
                var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
                writer.WriteStringValue(hex);
            }
        }
    }
}
