/*
 * Builds a fixed, read-only catalogue of threat-intelligence feed definitions and lets callers
 * look one up by identifier. Each entry comes from the private Feed factory, which turns the URL
 * string into a Uri and the hour count into a TimeSpan refresh interval. The FeedKind value on
 * each entry tells whatever downloads the feed which text format to parse: plain IP lists, domain
 * or URL lists, hash lists, scored lists, and CSV layouts. ById searches the same list that All
 * exposes.
 */
namespace CyteBex.Core.Detection;

// The public threat-intelligence feeds CyteBex can subscribe to, each with its download URL, parser kind and refresh interval.
public static class ThreatFeeds
{
    /// <summary>
    /// The catalogue is built once, when the class is first used, and keeps the order written here.
    /// Because each Feed call constructs a Uri, one malformed URL string here would throw during
    /// type initialisation, so every later use of ThreatFeeds would fail. Refresh intervals in the
    /// shown entries range from 1 to 24 hours. For example, the 12 passed for the first entry
    /// becomes a 12-hour TimeSpan. Ids must stay unique, because ById returns only the first match.
    /// </summary>
    public static IReadOnlyList<Model.FeedDefinition> All { get; } =
    [
        // ---- IP and URL reputation ----
        Feed("spamhaus_drop", "Spamhaus DROP — Rogue Netblocks", "https://www.spamhaus.org/drop/drop.txt", Model.FeedKind.IpList, 12, "Hijacked and rogue IP netblocks — the gold standard, effectively zero false positives"),
        Feed("firehol_l1", "FireHOL Level 1 — Aggregated Blocklist", "https://raw.githubusercontent.com/firehol/blocklist-ipsets/master/firehol_level1.netset", Model.FeedKind.IpList, 24, "Aggregates 20+ reputable IP blocklists — low false-positive rate"),
        Feed("firehol_l2", "FireHOL Level 2 — Broader Blocklist", "https://raw.githubusercontent.com/firehol/blocklist-ipsets/master/firehol_level2.netset", Model.FeedKind.IpList, 24, "Aggregates 40+ sources — broader coverage"),
        Feed("blocklist_de", "Blocklist.de — Real-Time Attack IPs", "https://lists.blocklist.de/lists/all.txt", Model.FeedKind.IpList, 1, "IPs reported by 500+ fail2ban honeypot servers worldwide"),
        Feed("emerging_threats", "Emerging Threats — Compromised IPs", "https://rules.emergingthreats.net/blockrules/compromised-ips.txt", Model.FeedKind.IpList, 8, "IPs confirmed compromised or actively malicious"),
        Feed("openphish", "OpenPhish — Active Phishing URLs", "https://openphish.com/feed.txt", Model.FeedKind.DomainList, 6, "Actively confirmed phishing URLs"),
        Feed("urlhaus", "URLhaus — Active Malware-Hosting URLs", "https://urlhaus.abuse.ch/downloads/text/", Model.FeedKind.DomainList, 4, "URLs actively distributing malware payloads (abuse.ch)"),

        // ---- IP reputation: extended feed set ----
        Feed("binary_defense", "Binary Defense — IP Banlist", "https://www.binarydefense.com/banlist.txt", Model.FeedKind.IpList, 8, "Commercial-grade IP banlist maintained since 2012"),
        Feed("feodo_tracker", "Feodo Tracker — Botnet C2 IPs", "https://feodotracker.abuse.ch/downloads/ipblocklist.txt", Model.FeedKind.IpList, 4, "Active botnet command-and-control server IPs from abuse.ch"),
        Feed("dshield_top", "SANS DShield — Top Attacking IPs", "https://feeds.dshield.org/top10-2.txt", Model.FeedKind.DShield, 8, "SANS Internet Storm Center top attacker IPs"),
        Feed("c2_intel", "C2IntelFeeds — Active C2 Server IPs", "https://raw.githubusercontent.com/drb-ra/C2IntelFeeds/master/feeds/IPC2s.csv", Model.FeedKind.C2IntelCsv, 8, "Actively tracked command-and-control server IPs"),
        Feed("tor_exits", "Tor Project — Exit Node List", "https://check.torproject.org/torbulkexitlist", Model.FeedKind.IpList, 24, "Tor exit nodes, commonly used to anonymise C2 traffic"),

        // ---- IP reputation + file hashes ----
        Feed("ipsum_bl", "IPsum — Scored IP Blacklist", "https://raw.githubusercontent.com/stamparm/ipsum/master/ipsum.txt", Model.FeedKind.IpSum, 24, "Aggregated IP blacklist with occurrence score — entries scored 3 or above"),
        Feed("malwarebazaar_hashes", "MalwareBazaar — Recent Malware SHA256", "https://bazaar.abuse.ch/export/txt/sha256/recent/", Model.FeedKind.HashList, 8, "SHA256 hashes of recently submitted malware samples (abuse.ch)"),

        // ---- SSL/TLS fingerprints ----
        Feed("sslbl_fingerprints", "SSLBL — Malicious SSL Certificates", "https://sslbl.abuse.ch/blacklist/sslblacklist.csv", Model.FeedKind.SslFingerprintCsv, 12, "SHA1 fingerprints of certificates used by malware and botnets (abuse.ch)"),
        Feed("sslbl_ja3", "SSLBL — JA3 TLS Client Fingerprints", "https://sslbl.abuse.ch/blacklist/ja3_fingerprints.csv", Model.FeedKind.Ja3Csv, 12, "JA3 client fingerprints used by malware — identifies encrypted C2"),
    ];

    /// <summary>
    /// Does a linear scan in list order and compares with string ==, which is ordinal and
    /// case-sensitive. It returns null when nothing matches, including for a null or differently
    /// cased id. With duplicate ids, the earlier entry wins.
    /// </summary>
    public static Model.FeedDefinition? ById(string id) => All.FirstOrDefault(f => f.Id == id);

    /// <summary>
    /// Stores the refresh interval as TimeSpan.FromHours(hours), so passing 4 yields four hours. A
    /// zero or negative count would be accepted unchanged. new Uri(url) requires an absolute URI
    /// string and throws otherwise.
    /// </summary>
    private static Model.FeedDefinition Feed(
        string id, string name, string url, Model.FeedKind kind, int hours, string description) => new()
        {
            Id = id,
            Name = name,
            Url = new Uri(url),
            Kind = kind,
            Description = description,
            RefreshInterval = TimeSpan.FromHours(hours),
        };
}
