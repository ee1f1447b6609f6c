/*
 * Checks how AgentIdentity loads and saves its file in a temporary directory, and the reconnect
 * backoff in RemoteOptions. RedirectTo points identity storage at the test's own folder. Dispose
 * undoes that redirection before deleting the folder. xUnit builds a fresh instance for each test,
 * so every test starts with an empty directory.
 */
using HetznerBackup.Core.Remote;

namespace HetznerBackup.Tests.Core;

public sealed class AgentIdentityTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("hbkp-agent-").FullName;
    private readonly IDisposable _redirection;

    public AgentIdentityTests() => _redirection = AgentIdentity.RedirectTo(_directory);

    private string IdentityFile => Path.Combine(_directory, "agent.json");

    public void Dispose()
    {
        // The redirection is undone before the folder is deleted, so nothing still points at a
        // removed path.
        _redirection.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void FreshInstallWithNoServerGetsAnInstallIdThatIsSaved()
    {
        var identity = AgentIdentity.LoadOrCreate();

        Assert.NotEqual(Guid.Empty, identity.InstallId);
        Assert.Null(identity.EffectiveServerUrl);
        Assert.Contains(identity.InstallId.ToString(), File.ReadAllText(IdentityFile));
    }

    [Fact]
    public void ConfiguredServerGetsAnInstallIdThatIsSavedAndKept()
    {
        // The file has a server URL but no install id. Loading must create an id and save it. The
        // second load must return an equal identity, which shows the saved id is reused rather
        // than regenerated.
        File.WriteAllText(IdentityFile, """{ "serverUrl": "wss://manage.example.test/agent", "customerName": "Acme" }""");

        var first = AgentIdentity.LoadOrCreate();
        var second = AgentIdentity.LoadOrCreate();

        Assert.NotNull(first);
        Assert.NotEqual(Guid.Empty, first.InstallId);
        Assert.Equal(first, second);
        Assert.Equal("wss://manage.example.test/agent", second.EffectiveServerUrl);
        Assert.Contains(first.InstallId.ToString(), File.ReadAllText(IdentityFile));
    }

    [Theory]
    [InlineData("http://manage.example.test/agent")]
    [InlineData("ws://manage.example.test/agent")]
    public void UnacceptableServerUrlIsDropped(string url)
    {
        // The $$ raw string keeps single braces as literal JSON and interpolates only {{url}}.
        File.WriteAllText(IdentityFile, $$"""{ "serverUrl": "{{url}}" }""");

        var identity = AgentIdentity.LoadOrCreate();

        // An http or ws address is not used, and it is gone from the file once the identity is
        // saved.
        Assert.Null(identity?.EffectiveServerUrl);
        Assert.DoesNotContain(url, File.ReadAllText(IdentityFile));
    }
}

public class RemoteOptionsTests
{
    [Theory]
    [InlineData(1, 1.0)]
    [InlineData(3, 4.0)]
    [InlineData(7, 60.0)]
    [InlineData(int.MaxValue, 60.0)]
    public void BackoffDoublesUpToTheCapWithinTheJitter(int attempt, double baseSeconds)
    {
        // The backoff has random jitter, so it is sampled 200 times and every sample must stay
        // within ±20% of the base. The base doubles from 1 s to 4 s by attempt 3. Attempt 7 would
        // be 64 s, so it is capped at 60 s. int.MaxValue must also land on the cap.
        for (var i = 0; i < 200; i++)
        {
            var seconds = RemoteOptions.Default.BackoffFor(attempt).TotalSeconds;
            Assert.InRange(seconds, baseSeconds * 0.8, baseSeconds * 1.2);
        }
    }

    [Fact]
    public void BackoffNeverDropsBelowATenthOfASecond()
    {
        var options = RemoteOptions.Default with { InitialBackoff = TimeSpan.FromMilliseconds(1) };
        // A 1 ms start comes back as exactly 0.1 s. Because the result is exact, the floor is
        // applied after the jitter.
        Assert.Equal(TimeSpan.FromSeconds(0.1), options.BackoffFor(1));
    }
}
