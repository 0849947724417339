using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace CyteBex.Core.Detection;

/// <summary>
/// Maps a device's MAC address to the maker of its network chip - the plain-English half of
/// "what am I looking at on my network?". A first prefix (the first three octets) is handed
/// out in a block to one manufacturer, so a lookup almost always names the right company:
/// "Samsung" tells a non-technical user far more than "3c:5a:37".
///
/// The table ships as a gzip-compressed asset and is unpacked once on first use (a few
/// milliseconds). It can be refreshed without shipping an installer update - see
/// <see cref="UseUpdatedRegistryAt"/>.
/// </summary>
public static class MacVendors
{
    /// <summary>Where a more recent copy of the IEEE registry may live (see <see cref="UseUpdatedRegistryAt"/>).</summary>
    private static string? _updatedRegistryPath;

    /// <summary>
    /// ExecutionAndPublication runs BuildTable at most once, even when several threads make their
    /// first lookup together, and every caller then sees that same table. After it is built, the
    /// path set by UseUpdatedRegistryAt has no further effect.
    /// </summary>
    private static readonly Lazy<FrozenDictionary<string, string>> LazyPrefixes =
        new(BuildTable, LazyThreadSafetyMode.ExecutionAndPublication);

    private static FrozenDictionary<string, string> Prefixes => LazyPrefixes.Value;

    /// <summary>
    /// Allows the sweep path to point the engine at a user-refreshed copy of the IEEE
    /// registry (<c>oui.txt</c>): new manufacturers are then recognised without waiting for
    /// a new CyteBex release - exactly the "update manifest" model used for threat
    /// signatures. Must be called before the first vendor lookup.
    /// </summary>
    public static void UseUpdatedRegistryAt(string path)
    {
        // Once the table has been built there is no rebuild. A path passed after the first lookup
        // is ignored without any error.
        if (!LazyPrefixes.IsValueCreated)
        {
            _updatedRegistryPath = path;
        }
    }

    /// <summary>
    /// True when the MAC is locally administered - the bit modern phones, tablets and laptops
    /// set to use a private Wi-Fi address instead of the factory one. Such an address has no
    /// meaningful vendor prefix.
    /// </summary>
    public static bool IsRandomised(string macAddress)
    {
        if (string.IsNullOrWhiteSpace(macAddress))
        {
            return false;
        }

        // Only the first octet matters, so two hex digits are enough. Separators such as ':', '-'
        // and '.' are skipped, so "3c:5a:37", "3C-5A-37" and "3c5a.37" are all read the same way.
        Span<char> first = stackalloc char[2];
        var hexDigits = 0;

        foreach (var ch in macAddress)
        {
            if (!Uri.IsHexDigit(ch))
            {
                continue;
            }

            first[hexDigits++] = ch;
            if (hexDigits == 2)
            {
                // The second-lowest bit of the first octet being set means "locally administered".
                return (Convert.ToByte(new string(first), 16) & 0x02) != 0;
            }
        }

        // Input with fewer than two hex digits is treated as a factory address, and Lookup then
        // returns empty because it cannot form a six-digit prefix.
        return false;
    }

    /// <summary>
    /// Returns the manufacturer for a MAC address, or an empty string when it cannot be resolved.
    /// </summary>
    public static string Lookup(string macAddress)
    {
        if (string.IsNullOrWhiteSpace(macAddress))
        {
            return string.Empty;
        }

        // A private-address device has no meaningful vendor prefix: saying the OUI block is
        // "unknown" would be misleading, and claiming a named maker would be wrong.
        if (IsRandomised(macAddress))
        {
            // KindHint compares against this exact text, so the two strings must stay identical.
            return "Randomised MAC";
        }

        // Only the first six hex digits, the OUI, are kept. Example: "3c:5a:37:aa:bb:cc" becomes
        // "3C5A37". The loop stops at six, so the six-character buffer cannot overflow.
        Span<char> normalized = stackalloc char[6];
        var length = 0;

        foreach (var ch in macAddress)
        {
            if (!Uri.IsHexDigit(ch))
            {
                continue;
            }

            normalized[length++] = char.ToUpperInvariant(ch);
            if (length == 6)
            {
                break;
            }
        }

        // Fewer than six hex digits returns empty rather than trying a shorter prefix.
        return length == 6 && Prefixes.TryGetValue(new string(normalized), out var vendor)
            ? vendor
            : string.Empty;
    }

    /// <summary>
    /// Turns a manufacturer name into a plain-English guess at what kind of device this is.
    /// Used when a device has no name of its own (no mDNS hostname, NetBIOS name or vendor
    /// class): the maker alone already tells a non-technical homeowner a lot - "Espressif"
    /// means a cheap smart-home gadget, "Ubiquiti" means networking gear, "Apple" means an
    /// iPhone, iPad or Mac.
    ///
    /// Deliberately keyed on recognisable SUBSTRINGS rather than exact registry names: the
    /// IEEE registry is verbose ("Intel Corporate", "Hon Hai Precision Ind. Co., Ltd.",
    /// "ASUSTek COMPUTER INC.") and its exact wording can shift between releases, so an exact
    /// match would silently stop firing the moment the list changes.
    ///
    /// Returns an EMPTY string when the maker is unknown or the category is too generic to be
    /// useful on its own (billions of devices carry a plain Intel Wi-Fi chip - claiming those
    /// are "laptop or desktop" would be technically true but actively misleading). Callers
    /// treat empty as "no guess, just show the 🖥️ fallback", which is the old behaviour.
    /// </summary>
    public static string KindHint(string? vendor)
    {
        if (string.IsNullOrWhiteSpace(vendor))
        {
            return string.Empty;
        }

        // This text must match the one Lookup returns for a randomised address.
        if (vendor == "Randomised MAC")
        {
            // No registry lookup is involved, so none of the maker-keyed hints below apply -
            // but "the name is your best clue" is a genuine, specific instruction.
            return "a phone, tablet or laptop using a private address - the name is your best clue";
        }

        // Order matters: check the most specific makes first. An "Espressif" Wi-Fi module and a
        // "Tuya" one are almost never for a PC, so these win even if the broader lists below
        // would match the same string.
        if (HasAny(vendor, "Espressif", "Tuya", "Shelly", "Sonoff", "Itead", "Nanoleaf",
                   "Govee", "Signify", "LIFX"))
        {
            return "a smart-home gadget (smart plug, bulb, sensor or similar)";
        }

        if (vendor.Contains("Apple", StringComparison.OrdinalIgnoreCase))
        {
            return "an iPhone, iPad, Mac or Apple TV";
        }

        if (HasAny(vendor, "Nest Labs", "Google Nest"))
        {
            return "a Google or Nest device (Chromecast, Nest, Home speaker)";
        }

        if (vendor.Contains("Amazon", StringComparison.OrdinalIgnoreCase))
        {
            return "an Amazon device (Echo, Fire TV, Kindle)";
        }

        if (vendor.Contains("Sonos", StringComparison.OrdinalIgnoreCase))
        {
            return "a Sonos speaker";
        }

        if (vendor.Contains("Roku", StringComparison.OrdinalIgnoreCase))
        {
            return "a Roku streaming device";
        }

        if (HasAny(vendor, "Nintendo", "Sony Interactive"))
        {
            return "a games console";
        }

        if (HasAny(vendor, "Samsung", "LG Electronics", "Hisense", "TCL", "Vizio",
                   "Panasonic", "Sharp", "Skyworth"))
        {
            return "a smart TV or home appliance";
        }

        // Networking gear is checked BEFORE computer/laptop makers on purpose: Cisco, TP-Link
        // and friends also make business laptops and small PCs, but for a home scan the far
        // more useful answer is "the thing running your network".
        if (HasAny(vendor, "Ubiquiti", "Netgear", "D-Link", "Cisco", "Aruba", "Ruckus",
                   "Zyxel", "MikroTik", "Eero", "Arris", "Technicolor", "Sagemcom", "AVM"))
        {
            return "networking gear (a router, switch or access point)";
        }

        if (HasAny(vendor, "Raspberry Pi", "Arduino", "Synology", "QNAP"))
        {
            return "a small computer or home server (Raspberry Pi, NAS or similar)";
        }

        if (HasAny(vendor, "Dell", "Lenovo", "Hewlett", "ASUSTek", "Acer", "Micro-Star",
                   "Gigabyte", "Framework"))
        {
            return "a PC or laptop";
        }

        if (HasAny(vendor, "Xiaomi", "Huawei", "Honor", "OnePlus", "OPPO", "vivo",
                   "Realme", "Motorola Mobility", "Nokia"))
        {
            return "a phone or tablet";
        }

        // Generic chip makers: these appear on MANY computers as network adapters, so the
        // guess is phrased as a chip rather than asserting "laptop or desktop".
        if (HasAny(vendor, "Intel", "Realtek", "Broadcom", "Qualcomm", "MediaTek",
                   "AzureWave", "Liteon", "Lite-On", "Murata", "Foxconn", "Hon Hai",
                   "Wistron", "Compal", "Quanta", "Chicony", "Cybertan", "Texas Instruments",
                   "Nordic"))
        {
            return "the Wi-Fi chip in a laptop, phone, tablet or gadget";
        }

        return string.Empty;
    }

    /// <summary>
    /// Case-insensitive substring match, and the first needle found wins, so "INTEL CORPORATE"
    /// matches "Intel".
    /// </summary>
    private static bool HasAny(string value, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (value.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static FrozenDictionary<string, string> BuildTable()
    {
        // Keys are compared case-insensitively, so "3c5a37" and "3C5A37" are the same entry.
        // Friendly names run after the registry so they overwrite its wording.
        var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        LoadRegistry(table);
        ApplyFriendlyNames(table);

        // ToFrozenDictionary takes its own comparer, so case-insensitivity has to be passed again
        // here. Otherwise the frozen table would use the default comparer.
        return table.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads the full IEEE registry: a refreshed copy on disk if one has been written, the
    /// bundled copy otherwise.
    /// </summary>
    private static void LoadRegistry(Dictionary<string, string> table)
    {
        try
        {
            var updatedPath = _updatedRegistryPath;
            if (updatedPath is not null && File.Exists(updatedPath))
            {
                using var updated = File.OpenRead(updatedPath);
                ReadLines(updated, table);
                // A refreshed file is accepted only with more than 1000 entries. A smaller or
                // truncated file is thrown away and the bundled copy is used instead.
                if (table.Count > 1000)
                {
                    return;
                }

                // Clearing stops a partial refreshed load from mixing with the bundled entries
                // that are loaded next.
                table.Clear();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure partway through the file can leave some entries behind, so those are
            // cleared before falling back to the bundled copy.
            table.Clear();
        }

        try
        {
            // The name must match the embedded resource exactly. If the resource is missing, the
            // table stays empty and only the friendly names below get filled in.
            using var packed = typeof(MacVendors).Assembly.GetManifestResourceStream(
                "CyteBex.Core.Data.oui.tsv.gz");
            if (packed is null)
            {
                return;
            }

            using var unpacked = new GZipStream(packed, CompressionMode.Decompress);
            ReadLines(unpacked, table);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException)
        {
            // Leave the table empty; ApplyFriendlyNames below still fills in the common makers.
        }
    }

    private static void ReadLines(Stream stream, Dictionary<string, string> table)
    {
        using var reader = new StreamReader(stream);
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            // Expected line shape: six hex digits, a tab, then the vendor name. Example:
            // "3C5A37\tSamsung" stores "3C5A37" → "Samsung". IEEE's own oui.txt gives the same as
            // "3C5A37     (base 16)\t\tSamsung". Other lines are skipped. A later duplicate prefix
            // overwrites an earlier one.
            if (line.Length > 7 && line[6] == '\t')
            {
                table[line[..6]] = line[7..];
            }
            else if (line.IndexOf("(base 16)", StringComparison.Ordinal) is var at and > 6)
            {
                table[line[..6]] = line[(at + 9)..].Trim();
            }
        }
    }

    /// <summary>
    /// The maker names people recognise, for the prefixes they actually meet. Applied
    /// last, so they always win: "Apple" rather than the registry's "Apple, Inc.".
    /// </summary>
    private static void ApplyFriendlyNames(Dictionary<string, string> table)
    {
        // These vendor strings are what KindHint receives, so renaming one here changes which hint
        // fires for that prefix.
        Add(table, "Apple", "A4C361", "A45E60", "F0DBF8", "3C0754", "DC2B2A",
            "B88D12", "001CB3", "001D4F", "001E52", "3C15C2", "4C8D79", "8C2DAA",
            "F0F61C", "2C1F23", "006171");
        Add(table, "Samsung", "001632", "002D09", "08ECA9", "1077B1", "2CAE2B",
            "34249E", "380A94", "3C5A37");
        Add(table, "Huawei", "00259E", "001E10", "047975", "041E64", "283571", "48DB50");
        Add(table, "Xiaomi", "0C1DAF", "28E31F", "58441E", "640980", "AC4E91", "9C99A0");
        Add(table, "TP-Link", "1C61B4", "50C7BF", "64700E", "9C5316", "C006C3", "D46E5C");
        Add(table, "Netgear", "002722", "083E8E", "20E52A", "4408C7", "6038E0", "A021B7");
        Add(table, "Cisco", "000142", "000164", "001164", "001662", "884482", "00505F");
        Add(table, "D-Link", "001195", "001CF0", "1C7EE5", "28107B", "34363B", "5CFB3A");
        Add(table, "Ubiquiti", "006037", "0418D6", "44D9E7", "68727B", "788A20", "DC9FDB", "F09FC2", "FCECDA");
        Add(table, "Raspberry Pi", "B827EB", "DCA632", "E45F01");
        Add(table, "Intel", "001B21", "001BFF", "002170", "7085C2", "8C70C4", "A4C3F0");
        Add(table, "Dell", "001143", "001A4B", "5C260A", "F04DA2", "18A99B", "BCEE7B");
        Add(table, "Lenovo", "001C25", "10020F", "2893FE", "606720", "70721E", "98E743");
        Add(table, "Google", "3C5AB4", "547B97", "AC4EBD", "A4770D", "F88FCA", "DA86BC");
        Add(table, "Amazon", "0C4735", "40B4CD", "44650D", "68CA5B", "74C246", "A002DC");
        Add(table, "OnePlus", "CC2D83");
        Add(table, "OPPO", "8C8D28", "989C57");
        Add(table, "LG", "001E75", "001FE3", "8C3AE3", "E8F2E2");
        Add(table, "Motorola", "001A91", "00127F", "384B76", "787B8A", "D4F46F");
        Add(table, "Sony", "001A80", "0024BE", "E4CE8F");
        Add(table, "Microsoft", "00155D", "0017FA", "0050F2", "28187B", "60457F", "7C1E52");
        Add(table, "Espressif", "18FE34", "240AC4", "2CF432", "30AEA4", "3C71BF", "48E72A",
            "5CCF7F", "60019F", "7C9EBD", "84F3EB", "989F33", "A02060", "B4E62D", "CC50E3");
    }

    private static void Add(Dictionary<string, string> table, string vendor, params string[] prefixes)
    {
        foreach (var prefix in prefixes)
        {
            // If a prefix appears more than once, the last write wins, both within this call and
            // across the calls above.
            table[prefix] = vendor;
        }
    }
}
