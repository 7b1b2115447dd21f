/*
 * Lists three import kinds: Subscription, Vless and AmneziaWg.
 */
namespace VpnClient;

public enum ImportKind
{
    Subscription,
    Vless,
    AmneziaWg,
}
