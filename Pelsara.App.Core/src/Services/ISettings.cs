/*
 * App settings with change notification through INotifyPropertyChanged: client, configuration and
 * state values, setup flags, and a Save call.
 */
using System.ComponentModel;

namespace Pelsara.App.Services;

public interface ISettings : INotifyPropertyChanged
{
    string PelsaraClientId { get; set; }
    string PreferredPelsaraConfigurationName { get; set; }
    string AppState { get; set; }
    bool HasCreatedCatlets { get; set; }
    bool AnalyticsOptOut { get; set; }
    bool SetupCompleted { get; set; }
    void Save();
}
