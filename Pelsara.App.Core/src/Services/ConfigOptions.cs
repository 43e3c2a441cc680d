/*
 * Plain option types listing environments, each with a name and site, plus datastore names.
 */
using System.Collections.Generic;

namespace Pelsara.App.Services;

public sealed record ConfigOptions(List<EnvironmentOptionInfo> Environments, List<string> Datastores);

public class EnvironmentOptionInfo
{
    public required string Name { get; set; }

    public required string Site { get; set; }
}
