/*
 * Loads all settings as strings; Update receives only the changed entries.
 */
namespace Pelsara.App.Services;

public interface ISettingsBackend
{
    IReadOnlyDictionary<string, string> Load();
    void Update(IReadOnlyDictionary<string, string> changedValues);
}
