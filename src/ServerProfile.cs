/*
 * Defines the models behind a VPN client's server cards, app exclusion lists and saved settings.
 * ServerProfile and AwgProfile both implement IServerItem and expose the same display surface:
 * title, subtitle, badge, visibilities, brushes, opacity and ping text. Ping values are not stored
 * on the items; they are read from PingService by host and port each time a binding asks.
 * NotifyPing raises PropertyChanged for PingText and PingBrush so bound views read fresh values
 * after a ping result arrives. WindowsApp, DomainsDirect and ExclusionList map a snake_case JSON
 * document, and AppSettings holds user options with their defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace VpnClient
{
    /// <summary>
    /// Row model for an application entry; RemoveVisibility defaults to Collapsed, so the remove
    /// control stays hidden unless a creator sets it explicitly at init.
    /// </summary>
    public sealed class AppEntry
    {
        public string Display
        {
            get; init;
        } = "";
        public string Exe
        {
            get; init;
        } = "";
        public Visibility RemoveVisibility
        {
            get; init;
        } = Visibility.Collapsed;
    }
    /// <summary>
    /// Immutable server description; the positional parameters carry the core connection fields,
    /// and the init properties below default to VLESS over TCP with REALITY security.
    /// </summary>
    public sealed record ServerProfile(
        string Name,
        string Host,
        int Port,
        string Uuid,
        string Flow,
        string Sni,
        string PublicKey,
        string ShortId,
        string Fingerprint) : IServerItem, INotifyPropertyChanged
    {
        public bool IsFree
        {
            get; init;
        }
        public string Transport
        {
            get; init;
        } = "tcp";
        public string Security
        {
            get; init;
        } = "reality";
        public string Path
        {
            get; init;
        } = "";
        public string HostHeader
        {
            get; init;
        } = "";
        public string Mode
        {
            get; init;
        } = "";
        public string Pqv
        {
            get; init;
        } = "";
        public string Protocol
        {
            get; init;
        } = "vless";
        public string Password
        {
            get; init;
        } = "";
        public string Method
        {
            get; init;
        } = "";
        public int AlterId
        {
            get; init;
        }
        public string Alpn
        {
            get; init;
        } = "";
        public bool AllowInsecure
        {
            get; init;
        }
        public string ServiceName
        {
            get; init;
        } = "";
        public string HeaderType
        {
            get; init;
        } = "";
        public string Seed
        {
            get; init;
        } = "";
        public string Extra
        {
            get; init;
        } = "";
        public string SpiderX
        {
            get; init;
        } = "";
        public string Obfs
        {
            get; init;
        } = "";

        /// <summary>
        /// Checks run in order and the first match decides. Unknown protocol or transport, any Obfs
        /// value, AllowInsecure, or VLESS with no security all reject. hy2 then needs only a
        /// Password, so it is accepted before the REALITY check and never needs PublicKey. REALITY
        /// needs a PublicKey and VLESS. Anything else passes only with empty, none or tls security.
        /// Example: trojan over ws with Security "tls" gives true; vless with Security "reality"
        /// and an empty PublicKey gives false.
        /// </summary>
        public bool Supported
        {
            get
            {
                if (!KnownProtocols.Contains(Protocol) || !KnownTransports.Contains(Transport))
                    return false;
                if (!string.IsNullOrEmpty(Obfs))
                    return false;
                if (AllowInsecure)
                    return false;
                if (Protocol == "vless" &&
                    (string.IsNullOrEmpty(Security) || Security.Equals("none", StringComparison.OrdinalIgnoreCase)))
                    return false;
                if (Protocol == "hy2")
                    return !string.IsNullOrEmpty(Password);
                if (Security.Equals("reality", StringComparison.OrdinalIgnoreCase))
                    return !string.IsNullOrEmpty(PublicKey) && Protocol == "vless";
                return string.IsNullOrEmpty(Security) ||
                    Security.Equals("none", StringComparison.OrdinalIgnoreCase) ||
                    Security.Equals("tls", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Known protocol codes map to fixed labels; any other value is upper-cased as is.
        /// </summary>
        public string ProtocolLabel => Protocol switch
        {
            "vless" => "VLESS",
            "vmess" => "VMESS",
            "trojan" => "TROJAN",
            "ss" => "SS",
            "hy2" => "HY2",
            _ => Protocol.ToUpperInvariant()
        };

        public string Title => TitleClean.Strip(Name);

        public string Subtitle
        {
            get
            {
                if (IsFree)
                    return "";
                // Unsupported servers still show host and port, with a suffix saying they are not
                // yet supported.
                return Supported ? $"{Host}:{Port}" : $"{Host}:{Port} · пока не поддерживается";
            }
        }

        public string Badge
        {
            get
            {
                if (IsFree)
                    return "";
                // For an unsupported server the badge shows the transport instead of the protocol,
                // e.g. Transport "ws" gives "WS".
                return Supported ? ProtocolLabel : Transport.ToUpperInvariant();
            }
        }

        public Visibility SubtitleVisibility => IsFree ? Visibility.Collapsed : Visibility.Visible;
        public Visibility BadgeVisibility => IsFree ? Visibility.Collapsed : Visibility.Visible;
        public Brush FlagBrush => CardArt.Flag(Name);
        public Brush AccentBrush => CardArt.Accent(Name);
        public string PingText => PingService.Text(Host, Port);
        public Brush PingBrush => PingService.BrushFor(Host, Port);
        /// <summary>
        /// Always non-null here, unlike AwgProfile, which can return null.
        /// </summary>
        public (string Host, int Port)? PingEndpoint => (Host, Port);

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises both ping properties because each one is computed from PingService on every read,
        /// not cached on the item.
        /// </summary>
        public void NotifyPing()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingBrush)));
        }

        /// <summary>
        /// Unsupported servers render at half opacity.
        /// </summary>
        public double CardOpacity => Supported ? 1.0 : 0.5;

        public override string ToString() => IsFree ? Name : $"{Name}  ({Host}:{Port})";

        /// <summary>
        /// Both sets ignore case, so "VLESS" or "TCP" pass the membership checks in Supported.
        /// </summary>
        static readonly HashSet<string> KnownProtocols = new(StringComparer.OrdinalIgnoreCase)
        {
            "vless", "vmess", "trojan", "ss", "hy2"
        };
        static readonly HashSet<string> KnownTransports = new(StringComparer.OrdinalIgnoreCase)
        {
            "tcp", "raw", "ws", "grpc", "httpupgrade", "xhttp", "splithttp", "kcp", "mkcp", "hysteria"
        };
    }
    /// <summary>
    /// Card item for an AmneziaWG tunnel; the whole config is kept in RawConfig, and only Endpoint
    /// feeds the subtitle and ping lookup.
    /// </summary>
    public sealed class AwgProfile : IServerItem, INotifyPropertyChanged
    {
        public string Title => Name;
        public string Subtitle => Endpoint;
        public string Badge => "AmneziaWG";
        public double CardOpacity => 1.0;
        public Visibility SubtitleVisibility => Visibility.Visible;
        public Visibility BadgeVisibility => Visibility.Visible;
        public Brush FlagBrush => CardArt.Flag(Name);
        public Brush AccentBrush => CardArt.Accent(Name);

        /// <summary>
        /// Extracts only the host from Endpoint and always returns port 0. A bracketed IPv6 form
        /// like "[2001:db8::1]:51820" gives "2001:db8::1", and a missing ']' gives null. Otherwise
        /// the text before the last colon is taken, e.g. "host:51820" gives "host". A colon at
        /// index 0 or no colon keeps the whole string. An empty result, such as from "[]", gives
        /// null.
        /// </summary>
        public (string Host, int Port)? PingEndpoint
        {
            get
            {
                var endpoint = Endpoint.Trim();
                if (endpoint.Length == 0)
                    return null;
                string host;
                if (endpoint.StartsWith('['))
                {
                    int close = endpoint.IndexOf(']');
                    if (close < 0)
                        return null;
                    host = endpoint.Substring(1, close - 1);
                }
                else
                {
                    int colon = endpoint.LastIndexOf(':');
                    host = colon > 0 ? endpoint.Substring(0, colon) : endpoint;
                }
                if (host.Length <= 0)
                    return null;
                return (host, 0);
            }
        }

        public string PingText
        {
            get
            {
                // With no parsable endpoint the card shows no ping text and a gray brush instead
                // of querying PingService.
                if (PingEndpoint is not { } ep)
                    return "";
                return PingService.Text(ep.Host, ep.Port);
            }
        }

        public Brush PingBrush
        {
            get
            {
                if (PingEndpoint is not { } ep)
                    return Brushes.Gray;
                return PingService.BrushFor(ep.Host, ep.Port);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPing()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingBrush)));
        }

        /// <summary>
        /// Unlike ServerProfile.ToString, this always appends the endpoint in parentheses, even
        /// when it is empty.
        /// </summary>
        public override string ToString() => Name + "  (" + Endpoint + ")";

        public string Name
        {
            get; init;
        } = "";
        public string Endpoint
        {
            get; init;
        } = "";
        public string RawConfig
        {
            get; init;
        } = "";
        public string TunnelName
        {
            get; init;
        } = "";
    }
    /// <summary>
    /// One entry of the "windows_apps" array; the JSON names are lowercase, so each property
    /// carries an explicit JsonPropertyName.
    /// </summary>
    public sealed class WindowsApp
    {
        [JsonPropertyName("verified")]
        public bool Verified
        {
            get; set;
        }
        [JsonPropertyName("name")]
        public string Name
        {
            get; set;
        } = "";
        [JsonPropertyName("exe")]
        public string Exe
        {
            get; set;
        } = "";
    }
    /// <summary>
    /// Maps the "domains_direct" object, whose "suffix" array holds domain suffixes.
    /// </summary>
    public sealed class DomainsDirect
    {
        [JsonPropertyName("suffix")]
        public List<string> Suffix
        {
            get; set;
        } = new List<string>();
    }
    /// <summary>
    /// Root of a document shaped like {"windows_apps":[...],"domains_direct":{"suffix":[...]}}; the
    /// initializers leave empty collections when a key is absent from the JSON.
    /// </summary>
    public sealed class ExclusionList
    {
        [JsonPropertyName("windows_apps")]
        public List<WindowsApp> WindowsApps
        {
            get; set;
        } = new List<WindowsApp>();
        [JsonPropertyName("domains_direct")]
        public DomainsDirect DomainsDirect
        {
            get; set;
        } = new DomainsDirect();
    }
    /// <summary>
    /// User settings; the enum properties start at their types' default values, UseTun starts true,
    /// and both DNS fields have preset addresses.
    /// </summary>
    public sealed class AppSettings
    {
        public TunnelMode Mode
        {
            get; set;
        }
        public VpnProtocol Protocol
        {
            get; set;
        }
        public SystemProxyMode SystemProxy
        {
            get; set;
        }
        public string SubscriptionUrl
        {
            get; set;
        } = "";
        public List<string> Sources
        {
            get; set;
        } = new List<string>();
        public List<string> TgSources
        {
            get; set;
        } = new List<string>();
        /// <summary>
        /// Executable names the user adds on top of the listed WindowsApp entries.
        /// </summary>
        public List<string> CustomExcludedExe
        {
            get; set;
        } = new List<string>();
        public bool UseTun
        {
            get; set;
        } = true;
        public string VpnDns
        {
            get; set;
        } = "1.1.1.1";
        public string DirectDns
        {
            get; set;
        } = "77.88.8.8";
    }
}
