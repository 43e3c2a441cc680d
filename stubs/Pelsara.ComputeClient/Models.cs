// Stand-in for the Pelsara.ComputeClient package (its Models), written for this repo.
using System.Text.Json;

namespace Pelsara.ComputeClient.Models;

public enum OperationStatus { Queued, Running, Completed, Failed, Cancelled }
public enum OperationTaskStatus { Queued, Running, Completed, Failed, Cancelled }
public enum ResourceType { Catlet, Volume, CatletSpecification, Project, Gene }
public enum CatletStatus { Stopped, Running, Pending, Error }
public enum CatletProvisioningStatus { InProgress, Done, Failed }
public enum CatletStopMode { Shutdown, Hard }
public enum GeneType { Catlet, Volume, Fodder }
public enum DiskStatus { Ok, Error }
public enum VariableType { String, Boolean, Number }

public class Operation
{
    public string Id { get; set; } = "";
    public OperationStatus Status { get; set; }
    public string? StatusMessage { get; set; }
    public OperationResult? Result { get; set; }
    public IList<OperationTask> Tasks { get; set; } = [];
    public IList<OperationResource>? Resources { get; set; }
    public IList<OperationLogEntry>? LogEntries { get; set; }
    public string? RequestedBy { get; set; }
    public DateTimeOffset? Created { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
}

public class OperationTask
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? DisplayName { get; set; }
    public int Progress { get; set; }
    public OperationTaskStatus Status { get; set; }
    public string? ParentTaskId { get; set; }
}

public record OperationResource(ResourceType ResourceType, string ResourceId);
public record OperationLogEntry(string Id, string Message, DateTimeOffset Timestamp);

public abstract class OperationResult;
public class CatletConfigOperationResult(JsonElement configuration) : OperationResult { public JsonElement Configuration { get; } = configuration; }
public class ProvisioningLogOperationResult : OperationResult { public string? RenderedLog { get; set; } }
public class GuestServicesStatusOperationResult : OperationResult
{
    public string? GuestServicesVersion { get; set; }
    public string? GuestServicesStatus { get; set; }
}

public class Project
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class ProjectMemberRole
{
    public string Id { get; set; } = "";
    public string MemberId { get; set; } = "";
    public string RoleId { get; set; } = "";
    public string RoleName { get; set; } = "";
}

public class Catlet
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? VmId { get; set; }
    public CatletStatus Status { get; set; }
    public CatletProvisioningStatus? ProvisioningStatus { get; set; }
    public string? Environment { get; set; }
    public Project? Project { get; set; }
    public IList<CatletNetwork> Networks { get; set; } = [];
}

public class CatletNetwork
{
    public string Name { get; set; } = "";
    public string Provider { get; set; } = "";
    public IList<string> IpV4Addresses { get; set; } = [];
    public FloatingNetworkPort FloatingPort { get; set; } = new();
}

public class FloatingNetworkPort { public IList<string> IpV4Addresses { get; set; } = []; }

public record CatletConfiguration(JsonElement Configuration);
public record VirtualNetworkConfiguration(JsonElement Configuration);
public record ApiVersion(int Major, int Minor);
public record ApiVersionResponse(ApiVersion LatestVersion);
public record EnvironmentInfo(string Name, string Site);
public record DatastoreInfo(string Name);

public class Gene
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string GeneSet { get; set; } = "";
    public GeneType GeneType { get; set; }
    public string Architecture { get; set; } = "";
    public long Size { get; set; }
    public string Hash { get; set; } = "";
}

public class VirtualDisk
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Location { get; set; } = "";
    public string DataStore { get; set; } = "";
    public string Environment { get; set; } = "";
    public Project? Project { get; set; }
    public long? SizeBytes { get; set; }
    public DiskStatus Status { get; set; }
    public VirtualDiskGeneInfo? Gene { get; set; }
    public string? ParentId { get; set; }
    public IList<VirtualDiskAttachedCatlet>? AttachedCatlets { get; set; }
}

public record VirtualDiskGeneInfo(string GeneSet, string Name, string Architecture, string Hash);
public record VirtualDiskAttachedCatlet(string CatletId);

public class CatletSpecification
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public Project? Project { get; set; }
    public CatletSpecificationVersionInfo? Latest { get; set; }
    public IList<CatletSpecificationDeployment> Deployments { get; set; } = [];
}

public record CatletSpecificationDeployment(string? CatletId, string? Environment);

public class CatletSpecificationVersionInfo
{
    public string Id { get; set; } = "";
    public string SpecificationId { get; set; } = "";
    public string? Comment { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public class CatletSpecificationVersion : CatletSpecificationVersionInfo
{
    public CatletSpecificationConfig? Configuration { get; set; }
    public IList<CatletSpecificationVersionVariant>? Variants { get; set; }
}

public class CatletSpecificationConfig(string contentType, string content)
{
    public string? ContentType { get; set; } = contentType;
    public string? Content { get; set; } = content;
}

public class CatletSpecificationVersionVariant
{
    public string? Architecture { get; set; }
    public IList<CatletSpecificationVersionVariantGene>? PinnedGenes { get; set; }
    public IList<CatletVariable>? Variables { get; set; }
}

public record CatletSpecificationVersionVariantGene(GeneType GeneType, string? GeneSet, string? Name, string? Architecture, string? Hash);

public class CatletVariable
{
    public string? Name { get; set; }
    public VariableType? Type { get; set; }
    public string Value { get; set; } = "";
    public bool? Secret { get; set; }
    public bool? Required { get; set; }
}

public class NewCatletRequest(JsonElement configuration) { public JsonElement Configuration { get; } = configuration; public Guid? CorrelationId { get; set; } }
public class UpdateCatletRequestBody(JsonElement configuration) { public JsonElement Configuration { get; } = configuration; public Guid? CorrelationId { get; set; } }
public class PopulateCatletConfigVariablesRequest(JsonElement configuration) { public JsonElement Configuration { get; } = configuration; public Guid? CorrelationId { get; set; } }

public class ExpandNewCatletConfigRequest(JsonElement configuration)
{
    public JsonElement Configuration { get; } = configuration;
    public Guid? CorrelationId { get; set; }
    public bool? ShowSecrets { get; set; }
}

public class StopCatletRequestBody(CatletStopMode stopMode) { public CatletStopMode StopMode { get; } = stopMode; }

public class NewCatletSpecificationRequest(Guid projectId, CatletSpecificationConfig configuration)
{
    public Guid ProjectId { get; } = projectId;
    public CatletSpecificationConfig Configuration { get; } = configuration;
    public Guid? CorrelationId { get; set; }
    public string? Comment { get; set; }
    public IList<string>? Architectures { get; set; }
}

public class ValidateSpecificationRequest(CatletSpecificationConfig configuration)
{
    public CatletSpecificationConfig Configuration { get; } = configuration;
    public Guid? CorrelationId { get; set; }
    public IList<string>? Architectures { get; set; }
}

public class UpdateCatletSpecificationRequestBody(CatletSpecificationConfig configuration)
{
    public CatletSpecificationConfig Configuration { get; } = configuration;
    public Guid? CorrelationId { get; set; }
    public string? Comment { get; set; }
    public IList<string>? Architectures { get; set; }
}

public class DeleteCatletSpecificationRequestBody { public bool? DeleteCatlet { get; set; } }

public class DeployCatletSpecificationRequestBody(IDictionary<string, string> variables)
{
    public IDictionary<string, string> Variables { get; } = variables;
    public string? Architecture { get; set; }
    public string? Environment { get; set; }
    public bool? Redeploy { get; set; }
}

public class NewProjectRequest(string name) { public string Name { get; } = name; }
public class NewProjectMemberBody(string memberId, string roleId) { public string MemberId { get; } = memberId; public string RoleId { get; } = roleId; public Guid? CorrelationId { get; set; } }
public class UpdateProjectNetworksRequestBody(JsonElement configuration) { public JsonElement Configuration { get; } = configuration; public Guid? CorrelationId { get; set; } }

public class NewVirtualDiskRequest(Guid projectId, string name, string location, int size)
{
    public Guid ProjectId { get; } = projectId;
    public string Name { get; } = name;
    public string Location { get; } = location;
    public int Size { get; } = size;
    public string? Environment { get; set; }
    public string? Store { get; set; }
    public Guid? CorrelationId { get; set; }
}
