/*
 * Record pairing the previous and new ClientWithConfiguration values; its empty body adds no
 * members.
 */
using Pelsara.App.ViewModels.ViewData.PelsaraData;

namespace Pelsara.App.Messages;

public record CurrentPelsaraClientChanged(ClientWithConfiguration OldClient, ClientWithConfiguration NewClient)
{

}
