using System.Text.Json;

namespace QuaraTixPc;

public sealed class VpnConfigState
{
    public string Iid { get; set; } = "";
    public string ProKey { get; set; } = "";
    /// <summary>
    /// Location used until another is chosen.
    /// </summary>
    public string SelectedLocId { get; set; } = "us-nyc";
    public bool AutoConnect { get; set; }
    public bool KillSwitch { get; set; }
    public bool AutoStartBoot { get; set; }
    public bool SmartFailover { get; set; }
    /// <summary>
    /// Starts on, unlike the other switches, which default to off.
    /// </summary>
    public bool SyncLocationTimezone { get; set; } = true;
}
