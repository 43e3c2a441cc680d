/*
 * Wraps a bridge name string and, on construction, runs a character check and a 3 to 15 length
 * check through ValidOrThrow.
 */
using Pelsara.ConfigModel;
using LanguageExt;

namespace Pelsara.App.Core.Network;

public class BridgeName : PelsaraName<BridgeName>
{
    public BridgeName(string value)
        : base(value) =>
        ValidOrThrow(Validations<BridgeName>.ValidateCharacters(value, true, false, false, false) | Validations<BridgeName>.ValidateLength(value, 3, 15));
}
