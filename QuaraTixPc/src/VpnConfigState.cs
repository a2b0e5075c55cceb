/*
 * Holds VPN settings and user-defined proxies as mutable properties with defaults; nothing here
 * loads, saves or checks them.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace QuaraTixPc;

public sealed class VpnConfigState
{
    public string Iid { get; set; } = "";
    public string ProKey { get; set; } = "";
    public string SelectedLocId { get; set; } = "us-nyc";
    public bool AutoConnect { get; set; }
    public bool KillSwitch { get; set; }
    public bool AutoStartBoot { get; set; }
    public bool SmartFailover { get; set; }
    public bool SyncLocationTimezone { get; set; } = true;
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add proxies at once.
    /// </summary>
    public List<CustomProxy> CustomProxies { get; set; } = new();
}

/// <summary>
/// A proxy of the user's own, connected to like a location of the server list.
/// </summary>
public sealed class CustomProxy
{
    public string Id { get; set; } = "";
    public string Scheme { get; set; } = "http";
    public string Label { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// Defaults to 0 until set.
    /// </summary>
    public int Port { get; set; }
    public string User { get; set; } = "";
    public string Pass { get; set; } = "";
}
