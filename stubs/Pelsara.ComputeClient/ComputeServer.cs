// Stand-in for the Pelsara.ComputeClient package, written for this repo: a plain in-memory compute
// server, one per endpoint for the life of the process. Each change is kept as an Operation that
// reads Running when returned and at its first read; the next read does its work and ends it
// Completed (or Failed). Cancelling a running one ends it Cancelled without doing its work.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelsara.ComputeClient.Models;
using Pelsara.ConfigModel.Catlets;
using Pelsara.ConfigModel.Json;
using Pelsara.ConfigModel.Variables;
using ConfigVariableType = Pelsara.ConfigModel.Variables.VariableType;

namespace Pelsara.ComputeClient;

internal sealed partial class ComputeServer
{
    public static readonly ApiVersion LatestVersion = new(1, 2);
    private const string DefaultArchitecture = "hyperv/amd64";
    private static readonly ConcurrentDictionary<string, ComputeServer> Servers = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> Roles = new()
    {
        ["918d2c23-8e9a-41ae-8f0e-adaca3becbc4"] = "owner",
        ["6c526814-2466-4bc1-92fd-1728c1152f3d"] = "contributor",
        ["47982531-a6d2-41e4-ad6c-d5023deb7710"] = "reader",
    };

    public static ComputeServer For(Uri endpoint) =>
        Servers.GetOrAdd(endpoint.AbsoluteUri.TrimEnd('/'), _ => new ComputeServer(endpoint.Host));

    private readonly object _lock = new();
    private readonly string _site;
    private readonly List<ProjectRec> _projects = [];
    private readonly List<CatletRec> _catlets = [];
    private readonly List<Gene> _genes = [];
    private readonly List<VirtualDisk> _disks = [];
    private readonly List<SpecRec> _specs = [];
    private readonly Dictionary<string, OpRec> _ops = [];
    private int _addresses;

    private ComputeServer(string site)
    {
        _site = site;
        _projects.Add(new ProjectRec("default"));
    }

    private sealed class ProjectRec(string name)
    {
        public string Id { get; } = NewId();
        public string Name { get; } = name;
        public JsonElement? Network { get; set; }
        public List<ProjectMemberRole> Members { get; } = [];
        public Project Model => new() { Id = Id, Name = Name };
    }

    private sealed class CatletRec(Catlet model, CatletConfig config)
    {
        public Catlet Model { get; } = model;
        public CatletConfig Config { get; set; } = config;
        public List<string> Log { get; } = [];
    }

    private sealed class SpecRec(string id, string name, string projectId)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string ProjectId { get; } = projectId;
        public List<CatletSpecificationVersion> Versions { get; } = [];
        public List<CatletSpecificationDeployment> Deployments { get; } = [];
    }

    private sealed class OpRec(string clientId, string task, string display)
    {
        public string Id { get; } = NewId();
        public string TaskId { get; } = NewId();
        public string Task { get; } = task;
        public string Display { get; } = display;
        public string ClientId { get; } = clientId;
        public DateTimeOffset Created { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? Ended { get; set; }
        public OperationStatus Status { get; set; } = OperationStatus.Completed;
        /// <summary>The work still to do; null once the operation has ended.</summary>
        public Action<OpRec>? Work { get; set; }
        public int Reads { get; set; }
        public string? Message { get; set; }
        public OperationResult? Result { get; set; }
        public bool Hidden { get; set; }
        public List<OperationResource> Resources { get; } = [];
        public List<OperationLogEntry> Logs { get; } = [];
        public void Log(string message) => Logs.Add(new(NewId(), message, DateTimeOffset.UtcNow));
        public void Res(ResourceType type, string id) => Resources.Add(new(type, id));
    }

    private static string NewId() => Guid.NewGuid().ToString();
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    // ---- operations ----

    private Operation Run(string clientId, string task, string display, Action<OpRec> work, bool hidden = false,
        OperationResource? resource = null)
    {
        lock (_lock)
        {
            var op = new OpRec(clientId, task, display) { Work = work, Hidden = hidden };
            if (resource is not null) op.Resources.Add(resource);
            op.Log($"{display} started.");
            _ops[op.Id] = op;
            return Snapshot(op, null, "tasks,resources,logs");
        }
    }

    /// <summary>
    /// Does a running operation's work and ends it: Completed, or Failed with the reason, also when
    /// what it works on went away after it was asked for.
    /// </summary>
    private static void Finish(OpRec op)
    {
        var work = op.Work!;
        op.Work = null;
        try
        {
            work(op);
            op.Log($"{op.Display} completed.");
        }
        catch (Exception e) when (e is OperationFailedException or Azure.RequestFailedException)
        {
            op.Status = OperationStatus.Failed;
            op.Message = e.Message;
            op.Log(e.Message);
        }
        op.Ended = DateTimeOffset.UtcNow;
    }

    private static Operation Snapshot(OpRec op, DateTimeOffset? logTimestamp, string? expand)
    {
        var running = op.Work is not null;
        var parts = (expand ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        bool Has(string part) => parts.Contains(part, StringComparer.OrdinalIgnoreCase);
        var status = running ? (op.Hidden ? OperationStatus.Queued : OperationStatus.Running) : op.Status;
        return new Operation
        {
            Id = op.Id, Status = status, RequestedBy = op.ClientId, Created = op.Created, StartedAt = op.Created,
            StatusMessage = running ? null : op.Message,
            Result = running ? null : op.Result,
            EndedAt = running ? null : op.Ended,
            Tasks = !Has("tasks") ? [] :
            [
                new OperationTask
                {
                    Id = op.TaskId, Name = op.Task, DisplayName = op.Display, ParentTaskId = op.Id,
                    Progress = running ? 0 : 100, Status = Enum.Parse<OperationTaskStatus>(status.ToString()),
                },
            ],
            Resources = Has("resources") ? op.Resources.ToList() : null,
            LogEntries = !Has("logs") ? null
                : running ? op.Logs.Take(1).ToList()
                : op.Logs.Where(l => logTimestamp is null || l.Timestamp > logTimestamp).ToList(),
        };
    }

    public Operation GetOperation(string id, DateTimeOffset? logTimestamp, string? expand)
    {
        lock (_lock)
        {
            var op = Find(id);
            // The first read still finds the operation running; the next one ends it.
            if (op.Work is not null && op.Reads++ > 0)
                Finish(op);
            return Snapshot(op, logTimestamp, expand);
        }
    }

    public bool CancelOperation(string id)
    {
        lock (_lock)
        {
            var op = Find(id);
            if (op.Work is null)
                throw ComputeErrors.BadRequest("operationId", $"The operation has already ended ({op.Status}).");
            op.Work = null;
            op.Status = OperationStatus.Cancelled;
            op.Message = "The operation was cancelled.";
            op.Log($"{op.Display} cancelled.");
            op.Ended = DateTimeOffset.UtcNow;
            return true;
        }
    }

    private OpRec Find(string id) =>
        _ops.TryGetValue(id, out var op) && !op.Hidden ? op : throw ComputeErrors.NotFound($"Operation '{id}' was not found.");

    // ---- catlets ----

    public IEnumerable<Catlet> ListCatlets() { lock (_lock) return _catlets.Select(c => Copy(c.Model)).ToList(); }

    public CatletConfiguration GetCatletConfig(string id)
    {
        lock (_lock) return new CatletConfiguration(FindCatlet(id).Config.SerializeToElement());
    }

    private CatletRec FindCatlet(string id) =>
        _catlets.FirstOrDefault(c => c.Model.Id == id) ?? throw ComputeErrors.NotFound($"Catlet '{id}' was not found.");

    private static CatletConfig ReadConfig(JsonElement json, bool nameRequired)
    {
        CatletConfig config;
        try { config = CatletConfigJsonSerializer.Deserialize(json); }
        catch (JsonException e) { throw ComputeErrors.BadRequest("configuration", $"The catlet configuration is invalid: {e.Message}"); }
        if (nameRequired && string.IsNullOrWhiteSpace(config.Name))
            throw ComputeErrors.BadRequest("configuration.name", "The catlet name is required.");
        return config;
    }

    public Operation CreateCatlet(string clientId, JsonElement json)
    {
        var config = ReadConfig(json, true);
        return Run(clientId, "CreateCatletCommand", $"Create catlet '{config.Name}'", op => Deploy(op, config));
    }

    public Operation UpdateCatlet(string clientId, string id, JsonElement json)
    {
        var config = ReadConfig(json, false);
        lock (_lock) FindCatlet(id);
        return Run(clientId, "UpdateCatletCommand", "Update catlet", op =>
        {
            var rec = FindCatlet(id);
            var name = string.IsNullOrWhiteSpace(config.Name) ? rec.Model.Name : config.Name;
            if (!Same(name, rec.Model.Name) && NameTaken(name, rec.Model.Project!.Name, rec.Model.Environment))
                throw new OperationFailedException($"A catlet named '{name}' already exists in project '{rec.Model.Project.Name}'.");
            config.Name = rec.Model.Name = name;
            config.Project = rec.Config.Project;
            config.Environment = rec.Config.Environment;
            config.Variables ??= rec.Config.Variables;
            config.Fodder ??= rec.Config.Fodder;
            rec.Config = config;
            op.Res(ResourceType.Catlet, id);
            Record(op, rec, $"Catlet '{name}' updated.");
        });
    }

    public Operation StartCatlet(string clientId, string id)
    {
        lock (_lock) FindCatlet(id);
        return Run(clientId, "StartCatletCommand", "Start catlet", op =>
        {
            var rec = FindCatlet(id);
            op.Res(ResourceType.Catlet, id);
            if (rec.Model.Status == CatletStatus.Running) { Record(op, rec, $"Catlet '{rec.Model.Name}' is already running."); return; }
            StartUp(rec);
            Record(op, rec, $"Catlet '{rec.Model.Name}' started.");
        });
    }

    public Operation StopCatlet(string clientId, string id, CatletStopMode mode)
    {
        lock (_lock) FindCatlet(id);
        return Run(clientId, "StopCatletCommand", "Stop catlet", op =>
        {
            var rec = FindCatlet(id);
            op.Res(ResourceType.Catlet, id);
            if (rec.Model.Status == CatletStatus.Stopped) { Record(op, rec, $"Catlet '{rec.Model.Name}' is already stopped."); return; }
            rec.Model.Status = CatletStatus.Stopped;
            foreach (var n in rec.Model.Networks) n.IpV4Addresses = [];
            Record(op, rec, mode == CatletStopMode.Hard ? $"Catlet '{rec.Model.Name}' turned off." : $"Catlet '{rec.Model.Name}' shut down.");
        });
    }

    public Operation DeleteCatlet(string clientId, string id)
    {
        lock (_lock) FindCatlet(id);
        return Run(clientId, "DestroyCatletCommand", "Remove catlet", op => RemoveCatlet(op, FindCatlet(id)));
    }

    public Operation PopulateVariables(string clientId, JsonElement json)
    {
        var config = ReadConfig(json, false);
        return Run(clientId, "PopulateCatletConfigVariablesCommand", "Populate catlet variables", op =>
        {
            config.Variables = CollectVariables(config);
            op.Log($"{config.Variables.Length} variable(s) found.");
            op.Result = new CatletConfigOperationResult(config.SerializeToElement());
        });
    }

    public Operation ExpandConfig(string clientId, JsonElement json, bool showSecrets)
    {
        var config = ReadConfig(json, true);
        return Run(clientId, "ExpandNewCatletConfigCommand", "Expand catlet configuration", op =>
        {
            config.Project ??= "default";
            if (FindProject(config.Project) is null)
                throw new OperationFailedException($"Project '{config.Project}' does not exist.");
            config.Environment ??= "default";
            config.Store ??= "default";
            config.Location ??= config.Name;
            config.Cpu ??= new CatletCpuConfig { Count = 1 };
            config.Memory ??= new CatletMemoryConfig { Startup = 1024 };
            config.Variables = CollectVariables(config);
            CheckVariables(config.Variables);
            if (!showSecrets)
                foreach (var v in config.Variables.Where(v => v.Secret == true)) v.Value = null;
            op.Result = new CatletConfigOperationResult(config.SerializeToElement());
        });
    }

    public Operation ProvisioningLog(string clientId, string id)
    {
        lock (_lock) FindCatlet(id);
        return Run(clientId, "GetCatletProvisioningLogCommand", "Read provisioning log", op =>
        {
            var rec = FindCatlet(id);
            op.Res(ResourceType.Catlet, id);
            op.Result = new ProvisioningLogOperationResult { RenderedLog = string.Join(Environment.NewLine, rec.Log) };
        });
    }

    public Operation GuestServices(string clientId, string id)
    {
        lock (_lock) FindCatlet(id);
        return Run(clientId, "GetCatletGuestServicesCommand", "Read guest services status", op =>
        {
            var rec = FindCatlet(id);
            op.Res(ResourceType.Catlet, id);
            op.Result = new GuestServicesStatusOperationResult
            {
                GuestServicesStatus = rec.Model.Status == CatletStatus.Running ? "Available" : "Unavailable",
            };
        });
    }

    private static VariableConfig[] CollectVariables(CatletConfig config)
    {
        var all = (config.Variables ?? []).Concat((config.Fodder ?? []).SelectMany(FodderVariables));
        return all.Where(v => !string.IsNullOrWhiteSpace(v.Name))
            .GroupBy(v => v.Name!, StringComparer.OrdinalIgnoreCase)
            .Select(g => { var v = g.First().Clone(); v.Type ??= ConfigVariableType.String; return v; })
            .ToArray();
    }

    private static VariableConfig[] FodderVariables(FodderConfig fodder) =>
        fodder.Extra?.TryGetValue("variables", out var json) == true && json.ValueKind == JsonValueKind.Array
            ? CatletConfigJsonSerializer.Deserialize($"{{\"variables\":{json.GetRawText()}}}").Variables ?? []
            : [];

    private static void CheckVariables(IEnumerable<VariableConfig> variables)
    {
        foreach (var v in variables)
        {
            if (string.IsNullOrEmpty(v.Value))
            {
                if (v.Required == true) throw new OperationFailedException($"The variable '{v.Name}' requires a value.");
                continue;
            }
            var pattern = v.Type switch { ConfigVariableType.Boolean => VariableValueRegex.Boolean, ConfigVariableType.Number => VariableValueRegex.Number, _ => null };
            if (pattern != null && !Regex.IsMatch(v.Value, pattern, RegexOptions.IgnoreCase))
                throw new OperationFailedException($"The value of variable '{v.Name}' is not a valid {v.Type}.");
        }
    }

    private bool NameTaken(string name, string project, string? environment) =>
        _catlets.Any(c => Same(c.Model.Name, name) && Same(c.Model.Project?.Name, project) && Same(c.Model.Environment, environment));

    private CatletRec Deploy(OpRec op, CatletConfig config)
    {
        var project = FindProject(config.Project ?? "default")
                      ?? throw new OperationFailedException($"Project '{config.Project}' does not exist.");
        var environment = config.Environment ?? "default";
        var name = config.Name!;
        if (NameTaken(name, project.Name, environment))
            throw new OperationFailedException($"A catlet named '{name}' already exists in project '{project.Name}'.");
        CheckVariables(config.Variables ?? []);

        var stored = config.Clone();
        stored.Project = project.Name;
        stored.Environment = environment;
        var catlet = new Catlet
        {
            Id = NewId(), Name = name, VmId = NewId(), Environment = environment, Project = project.Model,
            ProvisioningStatus = CatletProvisioningStatus.Done,
            Networks = [new CatletNetwork { Name = "default", Provider = "default" }],
        };
        var rec = new CatletRec(catlet, stored);
        _catlets.Add(rec);
        op.Res(ResourceType.Catlet, catlet.Id);
        Record(op, rec, $"Catlet '{name}' created in project '{project.Name}' ({environment}).");

        var parentDisk = string.IsNullOrWhiteSpace(config.Parent) ? null : PullGeneSet(op, config.Parent);
        var disk = new VirtualDisk
        {
            Id = NewId(), Name = "sda", Location = config.Location ?? name, DataStore = config.Store ?? "default",
            Environment = environment, Project = project.Model, ParentId = parentDisk?.Id, SizeBytes = parentDisk?.SizeBytes,
            AttachedCatlets = [new VirtualDiskAttachedCatlet(catlet.Id)],
        };
        _disks.Add(disk);
        op.Res(ResourceType.Volume, disk.Id);
        StartUp(rec);
        Record(op, rec, $"Catlet '{name}' started.");
        return rec;
    }

    private void StartUp(CatletRec rec)
    {
        rec.Model.Status = CatletStatus.Running;
        foreach (var n in rec.Model.Networks)
        {
            var i = _addresses++;
            n.IpV4Addresses = [$"10.0.{i / 250}.{i % 250 + 2}"];
        }
    }

    private static void Record(OpRec op, CatletRec rec, string message)
    {
        op.Log(message);
        rec.Log.Add($"{DateTimeOffset.UtcNow:u} {message}");
    }

    private void RemoveCatlet(OpRec op, CatletRec rec)
    {
        var id = rec.Model.Id;
        _catlets.Remove(rec);
        foreach (var disk in _disks.Where(d => d.AttachedCatlets?.Any(a => a.CatletId == id) == true).ToList())
        {
            disk.AttachedCatlets = disk.AttachedCatlets!.Where(a => a.CatletId != id).ToList();
            if (disk.AttachedCatlets.Count > 0 || _disks.Any(d => d.ParentId == disk.Id)) continue;
            _disks.Remove(disk);
            op.Res(ResourceType.Volume, disk.Id);
        }
        foreach (var spec in _specs) spec.Deployments.RemoveAll(d => d.CatletId == id);
        op.Res(ResourceType.Catlet, id);
        op.Log($"Catlet '{rec.Model.Name}' removed.");
    }
}
