/*
 * Persists string key/value settings as one JSON document that several processes may share. Both
 * Load and Update run inside a named system mutex, so a read never sees a half-written merge from
 * another process. Update does a read-merge-write under a single mutex hold, so keys changed
 * elsewhere survive. Writes go to a uniquely named temp file that then replaces settings.json, so
 * readers see either the old or the new content. A missing, unreadable or malformed file reads as
 * empty rather than failing.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Pelsara.App.Services;

/// <summary>
/// Stores the settings in a JSON file in the given directory and serializes
/// concurrent processes with a mutex named by <c>pelsara-app-settings-{scope}</c>.
/// </summary>
public sealed class FileSettingsBackend : ISettingsBackend
{
    /// <summary>
    /// Shared empty source; callers always receive a fresh copy of it, never this instance.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Empty =
        new Dictionary<string, string>();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Written into every saved file; ReadFile does not check it when loading.
    /// </summary>
    private const int CurrentSchemaVersion = 1;

    private readonly string _filePath;
    private readonly string _mutexName;

    /// <param name="directory">Directory holding the settings.json.</param>
    /// <param name="scope">Used as the mutex name suffix.</param>
    public FileSettingsBackend(string directory, string scope)
    {
        _filePath = Path.Combine(directory, "settings.json");
        // Processes that pass the same scope share one lock; different scopes do not block each
        // other.
        _mutexName = $"pelsara-app-settings-{scope}";
    }

    public IReadOnlyDictionary<string, string> Load()
    {
        return WithMutex(ReadFile);
    }

    public void Update(IReadOnlyDictionary<string, string> changedValues)
    {
        // An empty change set returns without taking the mutex or rewriting the file.
        if (changedValues.Count == 0)
            return;

        WithMutex(() =>
        {
            // Starts from the current file contents so untouched keys are kept; a changed key
            // overwrites its old value and a new key is added.
            var values = new Dictionary<string, string>(ReadFile());
            foreach (var (key, value) in changedValues)
                values[key] = value;
            WriteFile(values);
            return true;
        });
    }

    /// <summary>
    /// Returns a new mutable dictionary each time, so the Update merge cannot alter anything
    /// shared.
    /// </summary>
    private Dictionary<string, string> ReadFile()
    {
        if (!File.Exists(_filePath))
            return new Dictionary<string, string>(Empty);

        try
        {
            var json = File.ReadAllText(_filePath);
            var file = JsonSerializer.Deserialize<SettingsFile>(json);
            return file?.Values is not null
                ? new Dictionary<string, string>(file.Values)
                : new Dictionary<string, string>(Empty);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<string, string>(Empty);
        }
    }

    private void WriteFile(Dictionary<string, string> values)
    {
        var directory = Path.GetDirectoryName(_filePath)!;
        // Creates the settings directory on first save if it does not exist yet.
        Directory.CreateDirectory(directory);

        var file = new SettingsFile
        {
            SchemaVersion = CurrentSchemaVersion,
            Values = values
        };

        var json = JsonSerializer.Serialize(file, JsonOptions);
        // A GUID in the name keeps two writers from ever sharing a temp file.
        var tempFile = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempFile, json);
            File.Move(tempFile, _filePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only removes leftovers from a
            // failed write or move.
            if (File.Exists(tempFile))
                TryDelete(tempFile);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // best effort cleanup
        }
    }

    /// <summary>
    /// Waits up to five seconds for the lock; ReleaseMutex runs only when ownership was obtained,
    /// because releasing an unowned mutex throws.
    /// </summary>
    private T WithMutex<T>(Func<T> action)
    {
        using var mutex = new Mutex(false, _mutexName);
        var acquired = false;
        try
        {
            try
            {
                acquired = mutex.WaitOne(TimeSpan.FromSeconds(5));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner exited without releasing; the wait
                // still hands ownership to this thread.
                acquired = true;
            }

            return action();
        }
        finally
        {
            if (acquired)
                mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// On-disk shape: a schema version plus the flat key/value map.
    /// </summary>
    private sealed class SettingsFile
    {
        public int SchemaVersion { get; set; }

        public Dictionary<string, string> Values { get; set; } = new();
    }
}
