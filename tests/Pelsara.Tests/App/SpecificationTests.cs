/*
 * Takes a catlet specification through its whole life against a connected AppHarness. It is
 * created in the harness's single project, listed, validated with good and bad YAML, updated to a
 * second version, deployed with a variable value, and deleted. Each write returns an operation
 * that the harness waits on, and the next read follows only after that operation has completed.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Services;
using Pelsara.ComputeClient.Models;

namespace Pelsara.Tests.AppCore;

public class SpecificationTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// greeting is marked required, and the deployment below supplies it.
    /// </summary>
    private const string Yaml = """
        name: api
        parent: acme/ubuntu/1.0
        variables:
        - name: greeting
          required: true
        """;

    [Fact]
    public async Task A_specification_is_created_listed_validated_versioned_deployed_and_deleted()
    {
        using var h = new AppHarness();
        await h.Connect();
        var versions = new ComputeApiVersionService(h.Reader, NullLogger<ComputeApiVersionService>.Instance, h.Env, h.Messenger);
        var reader = new CatletSpecificationReaderService(h.Reader, versions, NullLogger<CatletSpecificationReaderService>.Instance, h.Env);
        var specs = new CatletSpecificationOperationService(h.Reader, h.Monitor, NullLogger<CatletSpecificationOperationService>.Instance, h.Env);
        // GetProjects must find exactly one project on the connected harness; Single throws
        // otherwise.
        var project = (await new ProjectManagementService(NullLogger.Instance).GetProjects(h.Factory(), Ct)).Single();

        var create = await specs.CreateAsync(Guid.Parse(project.Id), Yaml, "application/yaml", null, "first", Ct);
        Assert.True((await h.Completed(create.Id)).Success);
        var spec = Assert.Single(await reader.ListSpecificationsAsync(Ct));
        Assert.True(reader.SpecsSupported);
        Assert.Equal("api", spec.Name);
        // The create operation's resources name the new specification by the same id the reader
        // lists.
        Assert.Equal(spec.Id, Assert.Single(create.Resources!, r => r.ResourceType == ResourceType.CatletSpecification).ResourceId);

        // ValidateAsync returns an operation that may be null, and Finish waits on it. A parse
        // error such as 'name: [api' ends as Failed rather than throwing.
        Assert.Equal(OperationStatus.Completed, (await h.Finish((await specs.ValidateAsync(Yaml, "application/yaml", null, Ct))!)).Status);
        var invalid = await h.Finish((await specs.ValidateAsync("name: [api", "application/yaml", null, Ct))!);
        Assert.Equal(OperationStatus.Failed, invalid.Status);

        // Replace renames the specification to api2. The update passes a target list and a
        // comment, and becomes the second entry in the version history.
        var update = await specs.UpdateAsync(spec.Id, Yaml.Replace("api", "api2"), "application/yaml", ["hyperv/amd64"], "second", Ct);
        Assert.True((await h.Completed(update.Id)).Success);
        var history = await reader.ListVersionsAsync(spec.Id, Ct);
        Assert.Equal(2, history.Count);
        // The last history entry is the one carrying the update's comment and content.
        var latest = await reader.GetVersionAsync(spec.Id, history[^1].Id, Ct);
        Assert.Equal("second", latest?.Comment);
        Assert.Contains("api2", latest!.Configuration!.Content);

        // The configuration name is passed as ' Default ', padded and in mixed case, and the
        // deployment still succeeds.
        var deploy = await specs.DeployAsync(spec.Id, latest.Id, "", " Default ", false,
            new Dictionary<string, string> { ["greeting"] = "hello" }, Ct);
        var deployed = await h.Completed(deploy.Id);
        Assert.True(deployed.Success);
        Assert.Equal(spec.Id, deployed.Operation.SpecificationId);
        // The specification now lists exactly one deployment.
        Assert.Single((await reader.GetSpecificationAsync(spec.Id, Ct))!.Deployments!);

        var delete = await specs.DeleteAsync(spec.Id, true, Ct);
        Assert.True((await h.Completed(delete.Id)).Success);
        Assert.Empty(await reader.ListSpecificationsAsync(Ct));
        // After deletion the list is empty, and a lookup by id gives null rather than throwing.
        Assert.Null(await reader.GetSpecificationAsync(spec.Id, Ct));
    }
}
