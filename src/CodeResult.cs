/*
 * Enumerates five result values, Ok through Unavailable, for callers to switch on.
 */
using System.Net.NetworkInformation;

namespace VpnClient;

public enum CodeResult { Ok, Invalid, TooMany, Network, Unavailable }
