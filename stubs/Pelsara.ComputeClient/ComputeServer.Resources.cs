// Stand-in for the Pelsara.ComputeClient package, written for this repo: projects, members,
// networks, genes, virtual disks, config options and catlet specifications of the in-memory server.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelsara.ComputeClient.Models;
using Pelsara.ConfigModel.Catlets;
using Pelsara.ConfigModel.Json;
using Pelsara.ConfigModel.Networks;
using Pelsara.ConfigModel.Yaml;
using ConfigVariableType = Pelsara.ConfigModel.Variables.VariableType;
using ModelVariableType = Pelsara.ComputeClient.Models.VariableType;

namespace Pelsara.ComputeClient;

internal sealed partial class ComputeServer
{
    // ---- projects ----

    public IEnumerable<Project> ListProjects() { lock (_lock) return _projects.Select(p => p.Model).ToList(); }

    private ProjectRec? FindProject(string name) => _projects.FirstOrDefault(p => Same(p.Name, name));

    private ProjectRec FindProjectById(string id) =>
        _projects.FirstOrDefault(p => Same(p.Id, id)) ?? throw ComputeErrors.NotFound($"Project '{id}' was not found.");

    public Operation CreateProject(string clientId, string name)
    {
        if (!Regex.IsMatch(name ?? "", "^[a-z0-9]([a-z0-9-]{0,48}[a-z0-9])?$"))
            throw ComputeErrors.BadRequest("name", "The project name must be 1 to 50 lowercase letters, digits or hyphens and may not start or end with a hyphen.");
        // A name taken when asked belongs to a project the caller cannot see: its operation is not
        // readable.
        bool taken;
        lock (_lock) taken = FindProject(name!) is not null;
        return Run(clientId, "CreateProjectCommand", $"Create project '{name}'", op =>
        {
            if (FindProject(name!) is { } other)
                throw new OperationFailedException($"Project '{other.Name}' already exists.");
            var project = new ProjectRec(name!);
            project.Members.Add(new ProjectMemberRole { Id = NewId(), MemberId = clientId, RoleId = Roles.First().Key, RoleName = Roles.First().Value });
            _projects.Add(project);
            op.Res(ResourceType.Project, project.Id);
        }, taken);
    }

    public Operation DeleteProject(string clientId, string id)
    {
        lock (_lock) FindProjectById(id);
        return Run(clientId, "DestroyProjectCommand", "Remove project", op =>
        {
            var project = FindProjectById(id);
            op.Res(ResourceType.Project, id);
            if (project.Name == "default")
                throw new OperationFailedException("The default project cannot be removed.");
            if (_catlets.Any(c => c.Model.Project?.Id == id))
                throw new OperationFailedException($"Project '{project.Name}' still contains catlets.");
            if (_specs.Any(s => s.ProjectId == id))
                throw new OperationFailedException($"Project '{project.Name}' still contains catlet specifications.");
            foreach (var disk in _disks.Where(d => d.Project?.Id == id).ToList())
            {
                _disks.Remove(disk);
                op.Res(ResourceType.Volume, disk.Id);
            }
            _projects.Remove(project);
            op.Log($"Project '{project.Name}' removed.");
        });
    }

    public VirtualNetworkConfiguration GetNetworkConfig(string projectId)
    {
        lock (_lock)
        {
            var project = FindProjectById(projectId);
            return new VirtualNetworkConfiguration(project.Network
                ?? ProjectNetworksConfigJsonSerializer.SerializeToElement(new ProjectNetworksConfig { Project = project.Name }));
        }
    }

    public Operation UpdateNetworkConfig(string clientId, string projectId, JsonElement json)
    {
        ProjectNetworksConfig config;
        try { config = ProjectNetworksConfigJsonSerializer.Deserialize(json); }
        catch (JsonException e) { throw ComputeErrors.BadRequest("configuration", $"The network configuration is invalid: {e.Message}"); }
        lock (_lock)
        {
            var project = FindProjectById(projectId);
            if (config.Project != null && !Same(config.Project, project.Name))
                throw ComputeErrors.BadRequest("configuration.project", $"The configuration is for project '{config.Project}', not '{project.Name}'.");
        }
        return Run(clientId, "UpdateProjectNetworksCommand", "Update project networks", op =>
        {
            var project = FindProjectById(projectId);
            config.Project = project.Name;
            project.Network = ProjectNetworksConfigJsonSerializer.SerializeToElement(config);
            op.Res(ResourceType.Project, projectId);
            op.Log($"Network configuration of project '{project.Name}' saved.");
        });
    }

    public IEnumerable<ProjectMemberRole> ListMembers(string projectId)
    {
        lock (_lock) return FindProjectById(projectId).Members.Select(Copy).ToList();
    }

    public Operation AddMember(string clientId, string projectId, string memberId, string roleId)
    {
        if (string.IsNullOrWhiteSpace(memberId)) throw ComputeErrors.BadRequest("memberId", "The member id is required.");
        if (!Roles.TryGetValue(roleId, out var roleName)) throw ComputeErrors.BadRequest("roleId", $"The role '{roleId}' does not exist.");
        lock (_lock) FindProjectById(projectId);
        return Run(clientId, "AddProjectMemberCommand", "Add project member", op =>
        {
            var project = FindProjectById(projectId);
            op.Res(ResourceType.Project, projectId);
            if (project.Members.Any(m => m.MemberId == memberId && m.RoleId == roleId))
                throw new OperationFailedException($"'{memberId}' already has the role {roleName} in project '{project.Name}'.");
            project.Members.Add(new ProjectMemberRole { Id = NewId(), MemberId = memberId, RoleId = roleId, RoleName = roleName });
            op.Log($"'{memberId}' added to project '{project.Name}' as {roleName}.");
        });
    }

    public Operation RemoveMember(string clientId, string projectId, string assignmentId)
    {
        lock (_lock)
            if (FindProjectById(projectId).Members.All(m => m.Id != assignmentId))
                throw ComputeErrors.NotFound($"Member assignment '{assignmentId}' was not found.");
        return Run(clientId, "RemoveProjectMemberCommand", "Remove project member", op =>
        {
            var project = FindProjectById(projectId);
            var member = project.Members.First(m => m.Id == assignmentId);
            project.Members.Remove(member);
            op.Res(ResourceType.Project, projectId);
            op.Log($"'{member.MemberId}' ({member.RoleName}) removed from project '{project.Name}'.");
        });
    }

    // ---- genes ----

    public IEnumerable<Gene> ListGenes() { lock (_lock) return _genes.Select(Copy).ToList(); }

    private static string GeneSetOf(string parent)
    {
        var geneSet = parent.Trim().ToLowerInvariant();
        return geneSet.Count(c => c == '/') == 1 ? geneSet + "/latest" : geneSet;
    }

    private static string Hash(string content) =>
        "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    /// <summary>Adds the parent's catlet and volume genes (as a pull would) and returns the gene's disk.</summary>
    private VirtualDisk PullGeneSet(OpRec op, string parent)
    {
        var geneSet = GeneSetOf(parent);
        foreach (var (type, name) in new[] { (GeneType.Catlet, "catlet"), (GeneType.Volume, "sda") })
        {
            if (_genes.Any(g => g.GeneSet == geneSet && g.Name == name)) continue;
            var content = $"{geneSet}/{name}:{DefaultArchitecture}";
            var gene = new Gene { Id = NewId(), GeneSet = geneSet, Name = name, GeneType = type, Architecture = DefaultArchitecture, Size = content.Length, Hash = Hash(content) };
            _genes.Add(gene);
            op.Res(ResourceType.Gene, gene.Id);
            op.Log($"Gene {geneSet}/{name} ({type}) pulled.");
        }
        var volume = _genes.First(g => g.GeneSet == geneSet && g.Name == "sda");
        var disk = _disks.FirstOrDefault(d => d.Gene?.Hash == volume.Hash);
        if (disk is null)
        {
            disk = new VirtualDisk
            {
                Id = NewId(), Name = volume.Name, Location = geneSet, DataStore = "default", Environment = "default",
                SizeBytes = volume.Size, Gene = new VirtualDiskGeneInfo(geneSet, volume.Name, volume.Architecture, volume.Hash),
            };
            _disks.Add(disk);
        }
        return disk;
    }

    private bool GeneInUse(Gene gene) =>
        _catlets.Any(c => c.Config.Parent is { } p && GeneSetOf(p) == gene.GeneSet)
        || _disks.Any(d => d.ParentId != null && _disks.Any(g => g.Id == d.ParentId && g.Gene?.Hash == gene.Hash));

    private void RemoveGene(OpRec op, Gene gene)
    {
        _genes.Remove(gene);
        _disks.RemoveAll(d => d.Gene?.Hash == gene.Hash);
        op.Res(ResourceType.Gene, gene.Id);
        op.Log($"Gene {gene.GeneSet}/{gene.Name} removed.");
    }

    public Operation DeleteGene(string clientId, string id)
    {
        lock (_lock)
            if (_genes.All(g => g.Id != id)) throw ComputeErrors.NotFound($"Gene '{id}' was not found.");
        return Run(clientId, "RemoveGeneCommand", "Remove gene", op =>
        {
            var gene = _genes.First(g => g.Id == id);
            if (GeneInUse(gene))
                throw new OperationFailedException($"Gene {gene.GeneSet}/{gene.Name} is in use.");
            RemoveGene(op, gene);
        });
    }

    public Operation CleanupGenes(string clientId) =>
        Run(clientId, "RemoveUnusedGenesCommand", "Remove unused genes", op =>
        {
            var unused = _genes.Where(g => !GeneInUse(g)).ToList();
            foreach (var gene in unused) RemoveGene(op, gene);
            op.Log($"{unused.Count} unused gene(s) removed.");
        });

    // ---- config options ----

    public IEnumerable<EnvironmentInfo> ListEnvironments()
    {
        lock (_lock)
            return new[] { "default" }.Concat(_catlets.Select(c => c.Model.Environment ?? "default")).Concat(_disks.Select(d => d.Environment))
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(e => new EnvironmentInfo(e, _site)).ToList();
    }

    public IEnumerable<DatastoreInfo> ListDatastores()
    {
        lock (_lock)
            return new[] { "default" }.Concat(_catlets.Select(c => c.Config.Store ?? "default")).Concat(_disks.Select(d => d.DataStore))
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(s => new DatastoreInfo(s)).ToList();
    }

    // ---- virtual disks ----

    public IEnumerable<VirtualDisk> ListDisks() { lock (_lock) return _disks.Select(Copy).ToList(); }

    public VirtualDisk GetDisk(string id)
    {
        lock (_lock)
            return Copy(_disks.FirstOrDefault(d => d.Id == id) ?? throw ComputeErrors.NotFound($"Virtual disk '{id}' was not found."));
    }

    public Operation CreateDisk(string clientId, NewVirtualDiskRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) throw ComputeErrors.BadRequest("name", "The disk name is required.");
        if (request.Size <= 0) throw ComputeErrors.BadRequest("size", "The disk size must be at least 1 GB.");
        return Run(clientId, "CreateVirtualDiskCommand", $"Create virtual disk '{request.Name}'", op =>
        {
            var project = _projects.FirstOrDefault(p => Same(p.Id, request.ProjectId.ToString()))
                          ?? throw new OperationFailedException($"Project '{request.ProjectId}' does not exist.");
            var location = string.IsNullOrWhiteSpace(request.Location) ? request.Name : request.Location;
            var store = request.Store ?? "default";
            var environment = request.Environment ?? "default";
            if (_disks.Any(d => Same(d.Name, request.Name) && Same(d.Location, location) && Same(d.DataStore, store) && Same(d.Environment, environment)))
                throw new OperationFailedException($"A disk named '{request.Name}' already exists at '{location}'.");
            var disk = new VirtualDisk
            {
                Id = NewId(), Name = request.Name, Location = location, DataStore = store, Environment = environment,
                Project = project.Model, SizeBytes = request.Size * 1024L * 1024 * 1024, AttachedCatlets = [],
            };
            _disks.Add(disk);
            op.Res(ResourceType.Volume, disk.Id);
            op.Log($"Virtual disk '{disk.Name}' ({request.Size} GB) created in project '{project.Name}'.");
        });
    }

    public Operation DeleteDisk(string clientId, string id)
    {
        GetDisk(id);
        return Run(clientId, "DestroyVirtualDiskCommand", "Remove virtual disk", op =>
        {
            var disk = _disks.First(d => d.Id == id);
            op.Res(ResourceType.Volume, id);
            if (disk.Gene != null) throw new OperationFailedException($"Disk '{disk.Name}' belongs to a gene and is read-only.");
            if (disk.AttachedCatlets?.Count > 0) throw new OperationFailedException($"Disk '{disk.Name}' is attached to a catlet.");
            if (_disks.Any(d => d.ParentId == id)) throw new OperationFailedException($"Disk '{disk.Name}' is the parent of another disk.");
            _disks.Remove(disk);
            op.Log($"Virtual disk '{disk.Name}' removed.");
        });
    }

    // ---- catlet specifications ----

    private CatletSpecification SpecModel(SpecRec spec)
    {
        var latest = spec.Versions.LastOrDefault();
        return new CatletSpecification
        {
            Id = spec.Id, Name = spec.Name,
            Project = _projects.FirstOrDefault(p => p.Id == spec.ProjectId)?.Model,
            Latest = latest is null ? null : Info(latest),
            Deployments = spec.Deployments.ToList(),
        };
    }

    private static CatletSpecificationVersionInfo Info(CatletSpecificationVersion v) =>
        new() { Id = v.Id, SpecificationId = v.SpecificationId, Comment = v.Comment, CreatedAt = v.CreatedAt };

    private SpecRec FindSpec(string id) =>
        _specs.FirstOrDefault(s => s.Id == id) ?? throw ComputeErrors.NotFound($"Catlet specification '{id}' was not found.");

    public IEnumerable<CatletSpecification> ListSpecs() { lock (_lock) return _specs.Select(SpecModel).ToList(); }
    public CatletSpecification GetSpec(string id) { lock (_lock) return SpecModel(FindSpec(id)); }
    public IEnumerable<CatletSpecificationVersionInfo> ListSpecVersions(string id) { lock (_lock) return FindSpec(id).Versions.Select(Info).ToList(); }

    public CatletSpecificationVersion GetSpecVersion(string id, string versionId)
    {
        lock (_lock)
            return Copy(FindSpec(id).Versions.FirstOrDefault(v => v.Id == versionId)
                        ?? throw ComputeErrors.NotFound($"Version '{versionId}' of catlet specification '{id}' was not found."));
    }

    /// <summary>Reads the catlet configuration of a specification; the error text when it cannot.</summary>
    private static (CatletConfig? Config, string? Error) ParseSpec(CatletSpecificationConfig spec, IList<string>? architectures)
    {
        try
        {
            var content = spec.Content ?? "";
            var config = (spec.ContentType ?? "").Contains("json", StringComparison.OrdinalIgnoreCase)
                ? CatletConfigJsonSerializer.Deserialize(content)
                : CatletConfigYamlSerializer.Deserialize(content);
            if (config is null) return (null, "The specification is empty.");
            var bad = (architectures ?? []).FirstOrDefault(a => !Regex.IsMatch(a, "^[a-z0-9]+/[a-z0-9]+$"));
            return bad is null ? (config, null) : (null, $"The architecture '{bad}' is not valid.");
        }
        catch (Exception e) { return (null, $"The specification could not be read: {e.Message}"); }
    }

    private static CatletConfig ParseOrReject(CatletSpecificationConfig spec, IList<string>? architectures)
    {
        var (config, error) = ParseSpec(spec, architectures);
        return config ?? throw ComputeErrors.BadRequest("configuration", error!);
    }

    private static CatletSpecificationVersion NewVersion(string specId, CatletSpecificationConfig spec, CatletConfig config, IList<string>? architectures, string? comment)
    {
        var geneSet = string.IsNullOrWhiteSpace(config.Parent) ? null : GeneSetOf(config.Parent);
        var variables = CollectVariables(config).Select(v => new CatletVariable
        {
            Name = v.Name, Value = v.Value ?? "", Secret = v.Secret, Required = v.Required,
            Type = v.Type switch { ConfigVariableType.Boolean => ModelVariableType.Boolean, ConfigVariableType.Number => ModelVariableType.Number, _ => ModelVariableType.String },
        }).ToList();
        return new CatletSpecificationVersion
        {
            Id = NewId(), SpecificationId = specId, Comment = comment, CreatedAt = DateTimeOffset.UtcNow,
            Configuration = new CatletSpecificationConfig(spec.ContentType ?? "application/yaml", spec.Content ?? ""),
            Variants = (architectures is { Count: > 0 } ? architectures : [DefaultArchitecture]).Select(a => new CatletSpecificationVersionVariant
            {
                Architecture = a, Variables = variables,
                PinnedGenes = geneSet is null ? [] :
                [
                    new(GeneType.Catlet, geneSet, "catlet", a, Hash($"{geneSet}/catlet:{a}")),
                    new(GeneType.Volume, geneSet, "sda", a, Hash($"{geneSet}/sda:{a}")),
                ],
            }).ToList(),
        };
    }

    public Operation ValidateSpec(string clientId, ValidateSpecificationRequest request) =>
        Run(clientId, "ValidateCatletSpecificationCommand", "Validate catlet specification", op =>
        {
            var (config, error) = ParseSpec(request.Configuration, request.Architectures);
            if (config is null) throw new OperationFailedException(error!);
            if (config.Project != null && FindProject(config.Project) is null)
                throw new OperationFailedException($"Project '{config.Project}' does not exist.");
            op.Log($"The specification of catlet '{config.Name}' is valid.");
        });

    public Operation CreateSpec(string clientId, NewCatletSpecificationRequest request)
    {
        var config = ParseOrReject(request.Configuration, request.Architectures);
        // The id is chosen when asked, so the returned operation names the specification from the start.
        var specId = NewId();
        return Run(clientId, "CreateCatletSpecificationCommand", "Create catlet specification", op =>
        {
            var project = _projects.FirstOrDefault(p => Same(p.Id, request.ProjectId.ToString()))
                          ?? throw new OperationFailedException($"Project '{request.ProjectId}' does not exist.");
            var baseName = string.IsNullOrWhiteSpace(config.Name) ? "catlet" : config.Name;
            var name = baseName;
            for (var i = 2; _specs.Any(s => s.ProjectId == project.Id && Same(s.Name, name)); i++) name = $"{baseName}-{i}";
            var spec = new SpecRec(specId, name, project.Id);
            spec.Versions.Add(NewVersion(spec.Id, request.Configuration, config, request.Architectures, request.Comment));
            _specs.Add(spec);
            op.Log($"Catlet specification '{name}' created in project '{project.Name}'.");
        }, resource: new(ResourceType.CatletSpecification, specId));
    }

    public Operation UpdateSpec(string clientId, string id, UpdateCatletSpecificationRequestBody request)
    {
        lock (_lock) FindSpec(id);
        var config = ParseOrReject(request.Configuration, request.Architectures);
        return Run(clientId, "UpdateCatletSpecificationCommand", "Update catlet specification", op =>
        {
            var spec = FindSpec(id);
            spec.Versions.Add(NewVersion(id, request.Configuration, config, request.Architectures, request.Comment));
            op.Res(ResourceType.CatletSpecification, id);
            op.Log($"Version {spec.Versions.Count} of catlet specification '{spec.Name}' added.");
        });
    }

    public Operation DeleteSpec(string clientId, string id, bool deleteCatlets)
    {
        lock (_lock) FindSpec(id);
        return Run(clientId, "DestroyCatletSpecificationCommand", "Remove catlet specification", op =>
        {
            var spec = FindSpec(id);
            if (deleteCatlets)
                foreach (var deployment in spec.Deployments.ToList())
                    if (_catlets.FirstOrDefault(c => c.Model.Id == deployment.CatletId) is { } rec) RemoveCatlet(op, rec);
            _specs.Remove(spec);
            op.Res(ResourceType.CatletSpecification, id);
            op.Log($"Catlet specification '{spec.Name}' removed.");
        });
    }

    public Operation DeploySpec(string clientId, string id, string versionId, DeployCatletSpecificationRequestBody request)
    {
        GetSpecVersion(id, versionId);
        return Run(clientId, "DeployCatletSpecificationCommand", "Deploy catlet specification", op =>
        {
            var spec = FindSpec(id);
            var version = spec.Versions.First(v => v.Id == versionId);
            op.Res(ResourceType.CatletSpecification, id);
            var variants = version.Variants ?? [];
            var architecture = request.Architecture ?? variants.FirstOrDefault()?.Architecture;
            if (variants.All(v => v.Architecture != architecture))
                throw new OperationFailedException($"The specification has no variant for architecture '{architecture}'.");
            var environment = request.Environment ?? "default";
            var existing = spec.Deployments.FirstOrDefault(d => Same(d.Environment, environment));
            if (existing != null && request.Redeploy != true)
                throw new OperationFailedException($"The specification is already deployed to environment '{environment}'.");

            var config = ParseSpec(version.Configuration!, null).Config!;
            config.Name = string.IsNullOrWhiteSpace(config.Name) ? spec.Name : config.Name;
            config.Project = _projects.First(p => p.Id == spec.ProjectId).Name;
            config.Environment = environment;
            config.Variables = CollectVariables(config);
            foreach (var v in config.Variables)
                if (request.Variables.TryGetValue(v.Name!, out var value)) v.Value = value;
            CheckVariables(config.Variables);

            if (existing != null)
            {
                if (_catlets.FirstOrDefault(c => c.Model.Id == existing.CatletId) is { } old) RemoveCatlet(op, old);
                spec.Deployments.Remove(existing);
            }
            var rec = Deploy(op, config);
            spec.Deployments.Add(new CatletSpecificationDeployment(rec.Model.Id, environment));
            op.Log($"Catlet specification '{spec.Name}' deployed to environment '{environment}' ({architecture}).");
        });
    }
}
