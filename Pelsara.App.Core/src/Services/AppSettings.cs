/*
 * Keeps settings as string key/value pairs in memory, loaded once from the backend in the
 * constructor, and exposes them as typed properties that route through the string and bool helpers
 * under one lock. A write that changes a value updates both the in-memory map and a pending map,
 * then raises PropertyChanged after the lock is released. A write that changes nothing does
 * neither. Save copies the pending map, sends it to the backend outside the lock, and then drops
 * only the entries that still hold the saved value.
 */
using System.ComponentModel;

namespace Pelsara.App.Services;

/// <summary>
/// <see cref="ISettings"/> binding backed by an <see cref="ISettingsBackend"/>.
/// Every value is read once on construction; changes are written back to the backend only when
/// <see cref="Save"/> is called.
/// </summary>
public sealed class AppSettings : ISettings
{
    private readonly ISettingsBackend _backend;

    /// <summary>
    /// Current value of every setting, keyed by property name; a missing key reads as "" for
    /// strings and false for bools.
    /// </summary>
    private readonly Dictionary<string, string> _values;
    /// <summary>
    /// Guards both _values and _pending, which are always changed together.
    /// </summary>
    private readonly object _gate = new();

    // Values changed since the last save, flushed in one update by Save().
    private readonly Dictionary<string, string> _pending = new();

    public AppSettings(ISettingsBackend backend)
    {
        _backend = backend;
        _values = new Dictionary<string, string>(backend.Load());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string PelsaraClientId
    {
        get => GetString(nameof(PelsaraClientId));
        set => SetString(nameof(PelsaraClientId), value);
    }

    public string PreferredPelsaraConfigurationName
    {
        get => GetString(nameof(PreferredPelsaraConfigurationName));
        set => SetString(nameof(PreferredPelsaraConfigurationName), value);
    }

    public string AppState
    {
        get => GetString(nameof(AppState));
        set => SetString(nameof(AppState), value);
    }

    public bool HasCreatedCatlets
    {
        get => GetBool(nameof(HasCreatedCatlets));
        set => SetBool(nameof(HasCreatedCatlets), value);
    }

    public bool AnalyticsOptOut
    {
        get => GetBool(nameof(AnalyticsOptOut));
        set => SetBool(nameof(AnalyticsOptOut), value);
    }

    public bool SetupCompleted
    {
        get => GetBool(nameof(SetupCompleted));
        set => SetBool(nameof(SetupCompleted), value);
    }

    /// <summary>Writes the pending changes to the backend. Does nothing when there are none.</summary>
    public void Save()
    {
        Dictionary<string, string> snapshot;
        lock (_gate)
        {
            if (_pending.Count == 0) return;
            snapshot = new Dictionary<string, string>(_pending);
        }

        // Runs outside the lock so setters are not blocked during backend I/O; if Update throws,
        // _pending is left untouched and the same changes go out on the next Save.
        _backend.Update(snapshot);

        lock (_gate)
        {
            // Example: AppState "A" is being saved when a setter changes it to "B"; pending now
            // holds "B", not "A", so it stays for the next Save.
            foreach (var (key, value) in snapshot)
                // Only clear entries not changed again while the save was running.
                if (_pending.TryGetValue(key, out var pending) && pending == value)
                    _pending.Remove(key);
        }
    }

    private string GetString(string key)
    {
        lock (_gate)
        {
            return _values.TryGetValue(key, out var value) ? value : "";
        }
    }

    private void SetString(string key, string? value)
    {
        // A null value is stored as "", so it reads back as "".
        var normalized = value ?? "";

        lock (_gate)
        {
            // Skips no-op writes so they neither queue a save nor raise PropertyChanged.
            if (_values.TryGetValue(key, out var current) && current == normalized)
                return;

            _values[key] = normalized;
            _pending[key] = normalized;
        }

        // Raised after the lock is released, so handlers run without holding _gate.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
    }

    private bool GetBool(string key)
    {
        lock (_gate)
        {
            // A value that does not parse as a boolean reads as false; bool.TryParse ignores case,
            // so "true" and "TRUE" both read as true.
            return _values.TryGetValue(key, out var value) && bool.TryParse(value, out var parsed) && parsed;
        }
    }

    private void SetBool(string key, bool value)
    {
        var normalized = value ? "True" : "False";

        lock (_gate)
        {
            // Compares parsed values, not strings: a stored "true" counts as equal to true, and an
            // unparseable stored value counts as false, so setting false leaves it as it is.
            if (GetBoolUnlocked(key) == value)
                return;

            _values[key] = normalized;
            _pending[key] = normalized;
        }

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
    }

    /// <summary>
    /// Same parse as GetBool but without locking; the caller must already hold _gate.
    /// </summary>
    private bool GetBoolUnlocked(string key)
    {
        return _values.TryGetValue(key, out var value) && bool.TryParse(value, out var parsed) && parsed;
    }
}
