/*
 * Checks small rules the services depend on, using table-driven xUnit theories and facts. These
 * cover parsing and rebuilding connection keys, turning a 400 response body into one user message,
 * applying variable values with type and requirement checks, reading a saved restart state only
 * once, and how services behave with no current client. Each test calls a static helper or a
 * freshly built service directly. Only the last test needs an AppHarness, for its reader, monitor,
 * environment and messenger.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Pelsara.App;
using Pelsara.App.Extensions;
using Pelsara.App.Services;
using Pelsara.ConfigModel.Variables;

namespace Pelsara.Tests.AppCore;

/// <summary>The rules the jobs rest on: connection keys, 400 messages, variable values, restart state.</summary>
public class RulesTests
{
    /// <summary>
    /// The key splits at the first semicolon, so 'default;a;b' gives configuration 'default' and
    /// client 'a;b'. An empty part on either side, or no semicolon at all, fails and leaves both
    /// outputs empty.
    /// </summary>
    [Theory]
    [InlineData("zero;ab", true, "zero", "ab")]
    [InlineData("default;a;b", true, "default", "a;b")]
    [InlineData(";ab", false, "", "")]
    [InlineData("zero;", false, "", "")]
    [InlineData("zero", false, "", "")]
    public void Connection_keys_parse_into_configuration_and_client(string key, bool ok, string configuration, string client)
    {
        // Comparing one tuple checks the return value and both out values together, so a failed
        // parse must also leave the outputs as empty strings.
        Assert.Equal((ok, configuration, client), (ConnectionScope.TryParse(key, out var c, out var id), c, id));
        // For keys that parse, Key must rebuild exactly the input, so parsing and formatting
        // round-trip.
        if (ok) Assert.Equal(key, ConnectionScope.Key(c, id));
    }

    /// <summary>
    /// Expected whenever a 400 body holds none of the fields the parser reads, including a JSON
    /// array, non-JSON text and a null body.
    /// </summary>
    private const string Generic = "The request was rejected (400 Bad Request). Please review your configuration and try again.";

    /// <summary>
    /// Reading order shown by the cases: a non-400 status gives null. Next come the string values
    /// under errors, whether single or in arrays, with blank and non-string items dropped and the
    /// rest joined by a space ('x y'). Then detail or message, then title, each skipped when blank,
    /// and otherwise the generic text.
    /// </summary>
    [Theory]
    [InlineData(404, """{"detail":"gone"}""", null)]
    [InlineData(400, """{"errors":{"a":["x","  "],"b":"y","c":[1]},"detail":"d"}""", "x y")]
    [InlineData(400, """{"errors":{"a":[1]},"detail":"d","title":"t"}""", "d")]
    [InlineData(400, """{"message":"m","title":"t"}""", "m")]
    [InlineData(400, """{"detail":" ","title":"t"}""", "t")]
    [InlineData(400, """["x"]""", Generic)]
    [InlineData(400, "not json", Generic)]
    [InlineData(400, null, Generic)]
    public void Bad_request_bodies_give_the_users_message(int status, string? body, string? expected)
    {
        Assert.Equal(expected, RequestFailedExceptionExtensions.ParseBadRequestMessage(status, body));
    }

    /// <summary>
    /// Number accepts a signed decimal such as -1.5, and Boolean accepts 'true' but not 'yes'. A
    /// required String that is only whitespace is refused, while an empty optional String passes.
    /// </summary>
    [Theory]
    [InlineData(VariableType.Number, true, "-1.5", null)]
    [InlineData(VariableType.Number, false, "many", "'many' is not a valid number value.")]
    [InlineData(VariableType.Boolean, false, "true", null)]
    [InlineData(VariableType.Boolean, false, "yes", "'yes' is not a valid boolean value.")]
    [InlineData(VariableType.String, true, "  ", "a value is required.")]
    [InlineData(VariableType.String, false, "", null)]
    public void Variable_values_are_checked_by_type_and_requirement(VariableType type, bool required, string value, string? error)
    {
        // Value starts as 'old' so the check below proves the supplied value replaced it, even
        // when validation then throws.
        var variable = new VariableConfig { Name = "v", Type = type, Required = required, Value = "old" };
        // Record.Exception captures any exception, so one call lets the test check both the
        // applied value and the error detail.
        var thrown = Record.Exception(() => CatletVariableValidation.ApplyAndValidate([variable],
            new Dictionary<string, string> { ["V"] = value }));
        Assert.Equal(value, variable.Value); // names match ignoring case
        Assert.Equal(error, (thrown as VariableValidationException)?.Detail);
        // Pairs the checks so that an unexpected exception type, whose Detail reads as null, still
        // fails when no error was expected.
        Assert.Equal(error is null, thrown is null);
    }

    /// <summary>
    /// An empty Name on a required variable throws even though the supplied dictionary has an entry
    /// under the empty key.
    /// </summary>
    [Fact]
    public void An_unnamed_required_variable_is_refused()
    {
        Assert.Throws<VariableValidationException>(() => CatletVariableValidation.ApplyAndValidate(
            [new VariableConfig { Required = true }], new Dictionary<string, string> { [""] = "x" }));
    }

    [Fact]
    public void The_restart_state_is_read_once()
    {
        // Saves the state as it travels across a restart: JSON bytes encoded as Base64, with the
        // inner State held as a JsonElement.
        var saved = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
            new StartupAppState { Path = "catlets", State = JsonSerializer.SerializeToElement(new[] { 1, 2 }) }));
        var state = JsonSerializer.Deserialize<StartupAppState>(Convert.FromBase64String(saved))!;
        Assert.Equal("catlets", state.Path);
        // Consume gives the held State as the requested type the first time and null afterwards,
        // and also null on a state that never held one.
        Assert.Equal([1, 2], state.Consume<int[]>()!);
        Assert.Null(state.Consume<int[]>());
        Assert.Null(new StartupAppState().Consume<string>());
    }

    [Fact]
    public async Task Without_a_connection_writes_refuse_and_reads_stay_empty()
    {
        // No connection is made, so RefreshClients leaves CurrentClient null and every service
        // below works without a client.
        using var h = new AppHarness();
        await h.Reader.RefreshClients(CancellationToken.None);
        Assert.Null(h.Reader.CurrentClient);
        var catlets = new CatletOperationService(h.Reader, h.Monitor, NullLogger<CatletOperationService>.Instance, h.Env);
        var specs = new CatletSpecificationOperationService(h.Reader, h.Monitor, NullLogger<CatletSpecificationOperationService>.Instance, h.Env);
        var identity = new IdentityClientOperationService(h.Reader, NullLogger.Instance, h.Env);
        // Writes on catlets, specifications and identity clients throw InvalidOperationException
        // when no client is current.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catlets.StartCatlet("x"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => specs.DeleteAsync("x", false, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => identity.RotateKey("x", CancellationToken.None));
        var versions = new ComputeApiVersionService(h.Reader, NullLogger<ComputeApiVersionService>.Instance, h.Env, h.Messenger);
        // Without a client the version lookup answers 1.0 instead of failing. The specification
        // reader built on it lists nothing and reports SpecsSupported as false.
        Assert.Equal(new ComputeApiVersion(1, 0), await versions.GetVersionAsync());
        var reader = new CatletSpecificationReaderService(h.Reader, versions, NullLogger<CatletSpecificationReaderService>.Instance, h.Env);
        Assert.Empty(await reader.ListSpecificationsAsync(CancellationToken.None));
        Assert.False(reader.SpecsSupported);
        // Endpoints come back as two empty strings rather than null.
        Assert.Equal(new ConnectionEndpoints("", ""), identity.GetCurrentEndpoints());
    }
}
