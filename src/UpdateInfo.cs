namespace VpnClient;

/// <summary>
/// When built by ParseLatest, Sha256 is 64 lowercase hex characters and Notes is at most 600
/// characters.
/// </summary>
public sealed record UpdateInfo(string Version, string Url, string Sha256, string Notes, bool Mandatory);
