using System.Text.Json;
using QuaraTixPc;
using QuaraTixService;
using Xunit;

namespace QuaraTix.Tests;

/// <summary>
/// Starts the service stand-in in-process once, and points the controller at it.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    private static readonly string[] Args = { "--urls", "http://127.0.0.1:5081" };

    public StandIn Service { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("QUARATIX_API_URL", "http://127.0.0.1:5081");
        Service = await StandIn.StartAsync(Args);
    }

    public Task DisposeAsync() => Service.StopAsync();

    public async Task RestartAsync() => Service = await StandIn.StartAsync(Args);
}

public sealed class ControllerTests : IClassFixture<ServiceFixture>, IDisposable
{
    private readonly ServiceFixture _fixture;
    private readonly string _dataHome = Directory.CreateTempSubdirectory("quaratix-").FullName;
    private readonly List<string> _statuses = new();
    private readonly QuaraTixController _vpn;

    public ControllerTests(ServiceFixture fixture)
    {
        _fixture = fixture;
        // %LOCALAPPDATA% on this machine: each test gets a config of its own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        _vpn = new QuaraTixController();
        _vpn.OnStatusChanged += _statuses.Add;
    }

    public void Dispose()
    {
        _vpn.Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    private static void AssertError(string json) => Assert.False(Parse(json).GetProperty("ok").GetBoolean(), json);

    [Fact]
    public async Task ServersAndVisitorIpComeFromTheService()
    {
        var servers = Parse(await _vpn.FetchServersJsonAsync());
        Assert.True(servers.GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { "auto", "us-nyc", "uk-lon", "np", "ph", "ae" },
            servers.GetProperty("servers").EnumerateArray().Select(s => s.GetProperty("id").GetString()));
        Assert.Equal("us-nyc", servers.GetProperty("selected").GetString());
        Assert.Empty(servers.GetProperty("custom").EnumerateArray());

        var ip = Parse(await _vpn.FetchVisitorIpJsonAsync());
        Assert.Equal("127.0.0.1", ip.GetProperty("ip").GetString());
        Assert.False(ip.GetProperty("connected").GetBoolean());
    }

    [Fact]
    public async Task ConnectSwitchesAndDisconnectsTheExit()
    {
        var connected = Parse(await _vpn.ConnectAsync("uk-lon"));
        Assert.Equal("127.0.0.4", connected.GetProperty("ip").GetString());
        Assert.Equal("GB", connected.GetProperty("country").GetString());
        Assert.True(_vpn.IsConnected);

        var switched = Parse(await _vpn.ConnectAsync("np"));
        Assert.Equal("np", switched.GetProperty("locId").GetString());
        Assert.Equal("np", _vpn.ActiveLocId);
        var ip = Parse(await _vpn.FetchVisitorIpJsonAsync());
        Assert.Equal("127.0.0.5", ip.GetProperty("ip").GetString());
        Assert.True(ip.GetProperty("connected").GetBoolean());

        var disconnected = Parse(await _vpn.DisconnectAsync());
        Assert.Equal("127.0.0.1", disconnected.GetProperty("ip").GetString());
        Assert.False(_vpn.IsConnected);
        Assert.Equal("", _vpn.ActiveLocId);

        using var reloaded = new QuaraTixController();
        Assert.Equal("np", reloaded.Config.SelectedLocId);
        Assert.Equal(_vpn.Config.Iid, reloaded.Config.Iid);
    }

    [Fact]
    public async Task ConnectFailsForAnUnknownOrSilentLocationUnlessSmartFailoverFindsAnother()
    {
        AssertError(await _vpn.ConnectAsync("mars"));

        _vpn.Config.CustomProxies.Add(new CustomProxy { Id = "dead", Host = "127.0.0.1", Port = 1 });
        AssertError(await _vpn.ConnectAsync("dead"));
        Assert.False(_vpn.IsConnected);

        _vpn.UpdateSettings(false, false, false, smartFailover: true, false);
        var result = Parse(await _vpn.ConnectAsync("dead"));
        Assert.Equal("auto", result.GetProperty("locId").GetString());
        Assert.Equal("DE", _vpn.CurrentExitCountry);
    }

    [Fact]
    public void SettingsAreSaved()
    {
        _vpn.UpdateSettings(autoConnect: true, autoStartBoot: false, killSwitch: true, smartFailover: true, syncLoc: false);

        using var reloaded = new QuaraTixController();
        Assert.True(reloaded.Config.AutoConnect);
        Assert.True(reloaded.Config.KillSwitch);
        Assert.True(reloaded.Config.SmartFailover);
        Assert.False(reloaded.Config.SyncLocationTimezone);
    }

    [Fact]
    public async Task WatchdogLocksTheKillSwitchWhileTheExitIsDownAndUnlocksWhenItAnswers()
    {
        _vpn.UpdateSettings(false, false, killSwitch: true, false, true);
        await _vpn.ConnectAsync("ph");

        await _fixture.Service.StopAsync();
        try
        {
            await _vpn.WatchdogTickAsync();
            await _vpn.WatchdogTickAsync();
            Assert.True(_vpn.IsKillSwitchLocked);
            Assert.True(_vpn.IsConnected);
        }
        finally
        {
            await _fixture.RestartAsync();
        }

        await _vpn.WatchdogTickAsync();
        Assert.False(_vpn.IsKillSwitchLocked);
        Assert.Equal(new[] { "killswitch_locked", "killswitch_unlocked" }, _statuses);
    }

    [Fact]
    public async Task WatchdogDisconnectsWhenNoServerAnswersWithoutKillSwitch()
    {
        _vpn.UpdateSettings(false, false, false, smartFailover: true, true);
        await _vpn.ConnectAsync("ae");

        await _fixture.Service.StopAsync();
        try { await _vpn.WatchdogTickAsync(); }
        finally { await _fixture.RestartAsync(); }

        Assert.False(_vpn.IsConnected);
        Assert.Equal(new[] { "disconnected" }, _statuses);
    }

    [Fact]
    public async Task ProKeyIsRefusedByTheServiceAndAStoredOneIsRevoked()
    {
        AssertError(await _vpn.RedeemProKeyAsync("  "));
        AssertError(await _vpn.RedeemProKeyAsync("QTX-1234"));
        Assert.Equal("", _vpn.Config.ProKey);
        AssertError(await _vpn.GetCodeDevicesJsonAsync());
        AssertError(await _vpn.RemoveCodeDeviceAsync(_vpn.Config.Iid));

        // A key stored earlier is checked by the watchdog; the service refuses it.
        _vpn.Config.ProKey = "QTX-1234";
        AssertError(await _vpn.GetCodeDevicesJsonAsync());
        bool revoked = false;
        _vpn.OnProPlanRevoked += () => revoked = true;
        await _vpn.WatchdogTickAsync();
        Assert.True(revoked);
        using var reloaded = new QuaraTixController();
        Assert.Equal("", reloaded.Config.ProKey);
    }

    [Fact]
    public async Task CustomProxyIsCheckedStoredConnectedAndDeleted()
    {
        AssertError(await _vpn.AddCustomProxyAsync("ftp", "", "127.0.0.6", 3128, "", ""));
        AssertError(await _vpn.AddCustomProxyAsync("http", "", " ", 3128, "", ""));
        AssertError(await _vpn.AddCustomProxyAsync("http", "", "127.0.0.6", 65536, "", ""));
        AssertError(await _vpn.AddCustomProxyAsync("http", "", "127.0.0.1", 1, "", ""));
        Assert.Empty(_vpn.Config.CustomProxies);

        var added = Parse(await _vpn.AddCustomProxyAsync("http", "", "127.0.0.6", 3128, "", ""));
        Assert.Equal("PH", added.GetProperty("country").GetString());
        string id = added.GetProperty("id").GetString()!;
        var custom = Parse(await _vpn.FetchServersJsonAsync()).GetProperty("custom")[0];
        Assert.Equal(id, custom.GetProperty("id").GetString());
        Assert.Equal("127.0.0.6:3128", custom.GetProperty("label").GetString());

        Assert.Equal("127.0.0.6", Parse(await _vpn.ConnectAsync(id)).GetProperty("ip").GetString());
        Assert.True(Parse(await _vpn.DeleteCustomProxyAsync(id)).GetProperty("ok").GetBoolean());
        Assert.False(_vpn.IsConnected);
        using var reloaded = new QuaraTixController();
        Assert.Empty(reloaded.Config.CustomProxies);
        AssertError(await _vpn.DeleteCustomProxyAsync(id));
    }

    [Fact]
    public async Task DisposeEndsTheTunnel()
    {
        await _vpn.ConnectAsync("auto");
        _vpn.Dispose();
        _vpn.Dispose();
        Assert.False(_vpn.IsConnected);
    }
}
