/*
 * Runs PelsaraZeroNetworkService against a scripted executable. ZeroCli.Next sets the next output,
 * error text and exit code, the script records its arguments beside itself, and tests read them
 * back through Args. The fixture changes process-wide state (environment variables, the current
 * directory and the lock file), so one ZeroCli is shared by the collection and its tests never run
 * in parallel. The tests cover import progress parsing, failure messages, reading provider YAML
 * from the out file, and refusals when the executable or its running service is missing.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App.Services;

namespace Pelsara.Tests.AppHost;

[CollectionDefinition(nameof(ZeroCli), DisableParallelization = true)]
public class ZeroCliCollection : ICollectionFixture<ZeroCli>;

/// <summary>
/// A pelsara-zero stand-in (a shell script; "serve" idles as the running service, the FAKE_* variables set what
/// the commands print and return) named by PELSARA_ZERO_EXE, and the service's lock file (a relative name on
/// Linux) in the temporary folder made the current one.
/// </summary>
public sealed class ZeroCli : IDisposable
{
    public const string LockFile = @"C:\ProgramData\pelsara\zero\.lock";
    public readonly string Dir = Directory.CreateTempSubdirectory("pelsara-zero-").FullName;
    public readonly string Exe;
    private readonly string _oldDir = Environment.CurrentDirectory;
    private readonly Process _service;

    public ZeroCli()
    {
        Exe = Path.Combine(Dir, "pelsara-zero");
        // The script writes all its arguments to '<exe>.args'. 'networks import' copies the input
        // file to '<exe>.in' only when --json follows the path, and any other command line exits
        // 64.
        File.WriteAllText(Exe, """
            #!/bin/sh
            echo "$*" > "$0.args"
            case "$1 $2 $3" in
              "serve  ") while :; do sleep 1; done ;;
              "networks get --outFile") printf '%s' "$FAKE_OUT" > "$4" ;;
              "networks import --inFile") [ "$5" = --json ] || exit 64; cp "$4" "$0.in"; printf '%s' "$FAKE_OUT" ;;
              *) exit 64 ;;
            esac
            printf '%s' "$FAKE_ERR" >&2
            exit ${FAKE_EXIT:-0}
            """.ReplaceLineEndings("\n"));
        // On Unix the script needs its execute bit before Process.Start can run it.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        _service = Process.Start(Exe, "serve");
        Environment.CurrentDirectory = Dir;
        // The lock is written after the directory change, since on non-Windows systems its path
        // resolves against the current directory.
        Running(_service.Id);
        Environment.SetEnvironmentVariable("PELSARA_ZERO_EXE", Exe);
    }

    public void Running(int processId) => File.WriteAllText(LockFile, $$"""{"processId":{{processId}}}""");

    /// <summary>
    /// Null values remove the variables, so the script falls back to empty output, empty error and
    /// exit 0.
    /// </summary>
    public static void Next(string? output = null, string? error = null, int? exit = null)
    {
        Environment.SetEnvironmentVariable("FAKE_OUT", output);
        Environment.SetEnvironmentVariable("FAKE_ERR", error);
        Environment.SetEnvironmentVariable("FAKE_EXIT", exit?.ToString());
    }

    /// <summary>
    /// Arguments are split on single spaces as the script echoed them; index 3 is the temporary
    /// file path the service passed.
    /// </summary>
    public string[] Args => File.ReadAllText(Exe + ".args").Trim().Split(' ');

    public void Dispose()
    {
        Next();
        Environment.SetEnvironmentVariable("PELSARA_ZERO_EXE", null);
        Environment.CurrentDirectory = _oldDir;
        _service.Kill(entireProcessTree: true);
        _service.WaitForExit();
        // An IOException while deleting the folder is ignored so disposal still completes.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>
/// Collects each progress report in order, for comparing with the result's message list.
/// </summary>
sealed class Collect : IProgress<ImportMessage>
{
    public readonly List<ImportMessage> Items = [];
    public void Report(ImportMessage value) => Items.Add(value);
}

[Collection(nameof(ZeroCli))]
public class PelsaraZeroTests(ZeroCli cli)
{
    private readonly PelsaraZeroNetworkService _service = new(NullLogger<PelsaraZeroNetworkService>.Instance);

    private static string Show(IEnumerable<ImportMessage> messages) => string.Join("|", messages.Select(m => m.Kind + ":" + m.Text));

    [Fact]
    public async Task Import_hands_the_yaml_to_the_tool_and_reports_each_NDJSON_line_as_it_comes()
    {
        // The non-ASCII é checks that the file is written as UTF-8, and the trailing newline that
        // the text is passed unchanged.
        const string yaml = "networks:\n- name: café\n";
        // A blank line is skipped, and non-JSON text is reported trimmed as info. A null type
        // reads as info, a non-string message reads as empty, and the result event carries
        // exit_code 0.
        ZeroCli.Next(output: """
            {"type":"info","message":"reading"}

            not json 
            {"type":null,"message":"x"}
            {"type":"warn","message":7}
            {"type":"result","result":"2 providers","exit_code":0}
            """);
        var progress = new Collect();

        var result = await _service.ImportProviderConfig(yaml, progress, CancellationToken.None);

        Assert.Equal((true, null, 0), (result.Success, result.ErrorMessage, result.ExitCode));
        Assert.Equal("info:reading|info:not json|info:x|warn:|result:2 providers", Show(result.Messages));
        Assert.Equal(result.Messages, progress.Items);
        Assert.Equal(Encoding.UTF8.GetBytes(yaml), File.ReadAllBytes(cli.Exe + ".in")); // no byte order mark
        // Index 3 is the temporary input path; it is left out here, and the check below shows it
        // was deleted after the import.
        Assert.Equal(["networks", "import", "--inFile", "--json"], cli.Args.Where((_, i) => i != 3));
        Assert.False(File.Exists(cli.Args[3]));
    }

    /// <summary>
    /// An error event sets the message to the last error and its exit_code, 3 even though the
    /// process exits 0. Without one, a nonzero exit uses the trimmed standard error ('boom'), or,
    /// when stderr is empty, a generic text naming the exit code. A JSON line without a type is
    /// reported as info with its raw text.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"error","error":"first"}""" + "\n" + """{"type":"error","error":"bad yaml","exit_code":3}""",
        null, 0, "bad yaml", 3, "error:first|error:bad yaml")]
    [InlineData("""{"message":"no type"}""", " boom \n", 2, "boom", 2, """info:{"message":"no type"}""")]
    [InlineData(null, null, 1, "The import failed with exit code 1.", 1, "")]
    public async Task Import_fails_on_an_error_event_or_a_nonzero_exit_and_says_why(
        string? output, string? error, int exit, string message, int exitCode, string messages)
    {
        ZeroCli.Next(output, error, exit);
        // A null progress is accepted; messages are still gathered in the result.
        var result = await _service.ImportProviderConfig("networks: []", null, CancellationToken.None);
        Assert.Equal((false, message, exitCode, messages), (result.Success, result.ErrorMessage, result.ExitCode, Show(result.Messages)));
    }

    [Fact]
    public async Task Get_returns_the_yaml_the_tool_writes_to_its_out_file_or_throws_its_error()
    {
        ZeroCli.Next(output: "networks:\n- name: default\n");
        // The YAML is read from the out file the tool wrote, not from standard output, and that
        // file is deleted afterwards.
        Assert.Equal("networks:\n- name: default\n", await _service.GetProviderConfigYaml(CancellationToken.None));
        Assert.Equal(["networks", "get", "--outFile"], cli.Args[..3]);
        Assert.False(File.Exists(cli.Args[3]));

        ZeroCli.Next(error: "no config\n", exit: 3);
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.GetProviderConfigYaml(CancellationToken.None));
        // On failure the message names the command and exit code, followed by the trimmed standard
        // error.
        Assert.Equal("'pelsara-zero networks get' failed (exit 3). no config", failed.Message);
    }

    [Theory]
    [InlineData(false, false, "pelsara-zero is not installed (pelsara-zero.exe was not found).")]
    [InlineData(true, false, "The pelsara-zero service is not running.")]
    [InlineData(true, true, "The pelsara-zero service is not running.")] // a stale lock naming another process
    public async Task Commands_need_the_tool_and_its_running_service(bool exeFound, bool staleLock, string message)
    {
        // A path to a file that does not exist makes the executable count as not found.
        var exe = exeFound ? cli.Exe : Path.Combine(cli.Dir, "missing");
        Environment.SetEnvironmentVariable("PELSARA_ZERO_EXE", exe);
        // The lock file is moved aside so the service sees none, and it is restored in finally for
        // the other tests.
        File.Move(ZeroCli.LockFile, ZeroCli.LockFile + ".bak");
        // The test process's own id makes a stale lock: that process is alive but is not the
        // service, and the service still reports itself not running.
        if (staleLock) cli.Running(Environment.ProcessId);
        try
        {
            // The running flag is false in every case here, and the path is null when the
            // executable is not found.
            Assert.Equal(new PelsaraZeroAvailability(exeFound, false, exeFound ? exe : null), _service.CheckAvailability());
            var refused = await Assert.ThrowsAsync<PelsaraZeroUnavailableException>(() =>
                _service.ImportProviderConfig("networks: []", null, CancellationToken.None));
            // A missing executable is reported ahead of a service that is not running.
            Assert.Equal(message, refused.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELSARA_ZERO_EXE", cli.Exe);
            File.Move(ZeroCli.LockFile + ".bak", ZeroCli.LockFile, overwrite: true);
        }
    }
}
