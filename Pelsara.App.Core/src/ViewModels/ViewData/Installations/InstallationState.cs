/*
 * Immutable installation snapshot whose helpers return modified copies through with-expressions,
 * so callers must keep the returned value.
 */
using System.Linq;

namespace Pelsara.App.ViewModels.ViewData.Installations;


public record InstallationState(
    InstallationStep Step,
    InstallationMessage[] Messages,
    double Progress)
{
    public InstallationState AddMessage(
        string message, InstallationMessageType type = InstallationMessageType.Progress)
    {
        // The key is the text's hash code, which .NET randomizes per process, so identical texts
        // share a key only within one run.
        return this with
        {
            Messages = Messages.Append(new InstallationMessage()
            {
                Message = message,
                Type = type,
                Key = message.GetHashCode().ToString(),
            }).ToArray(),
        };
    }

    public InstallationState SetStep(InstallationStep step)
    {
        return this with {
            Step = step        
        };
    }

    public bool HasError => Messages.Any(m => m.Type == InstallationMessageType.Error);
}
