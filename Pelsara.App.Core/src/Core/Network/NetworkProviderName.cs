/*
 * Wraps a network provider name string and, on construction, runs a character check and a 1 to 50
 * length check through ValidOrThrow.
 */
using Pelsara.ConfigModel;
using LanguageExt;

namespace Pelsara.App.Core.Network;

public class NetworkProviderName : PelsaraName<NetworkProviderName>
{
    public NetworkProviderName(string value)
        : base(value) =>
        ValidOrThrow(Validations<NetworkProviderName>.ValidateCharacters(value, true, false, false, false) | Validations<NetworkProviderName>.ValidateLength(value, 1, 50));
}
