/*
 * Record with two flags; Remote is false when the caller omits it.
 */
namespace Pelsara.App.Messages;

public record InstallationModeMessage(bool ActiveInstallation, bool Remote = false);
