/*
 * Sets the Windows guest's active time zone from a host IANA zone id, and controls whether Windows
 * treats the hardware clock as UTC. Apply first resolves the id through WindowsId, which looks in
 * a case-insensitive dictionary built once from the static table and then tries the .NET IANA
 * converter. It then reads the current dynamic zone and stops if the key name already matches with
 * dynamic daylight time on. Otherwise it walks the system's built-in dynamic zone definitions by
 * index, applies the first whose key name matches, and clears the TimeZoneInfo cache.
 * SetRealTimeIsUniversal works on its own, on one registry value, and both public methods report
 * their outcome only through Log.Write.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VmctlAgent;

// Maps the host's IANA zone id (America/New_York, Europe/Berlin, ...) to the
// Windows time zone key name and activates the matching built-in dynamic zone
// definition. Ids missing from the table fall back to
// TimeZoneInfo.TryConvertIanaIdToWindowsId. Daylight saving is always left
// enabled in the applied definition.
internal static class TimeZoneSync
{
    /// <summary>
    /// Managed mirror of the Win32 DYNAMIC_TIME_ZONE_INFORMATION record, passed by reference to the
    /// three imports below. Field order, the Unicode char set and the fixed array lengths must
    /// match the native layout exactly, or the key name and the trailing flag would be read from
    /// the wrong offsets. Fixed-size buffers need the unsafe context and are read through a pinned
    /// pointer in KeyName.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct DYNAMIC_TIME_ZONE_INFORMATION
    {
        /// <summary>
        /// Minutes, with UTC equal to local time plus bias; it is copied from the enumerated
        /// definition and never computed here.
        /// </summary>
        public int Bias;
        public fixed char StandardName[32];
        /// <summary>
        /// Native.SYSTEMTIME must have the native SYSTEMTIME layout, or every field after it lands
        /// at the wrong offset.
        /// </summary>
        public Native.SYSTEMTIME StandardDate;
        public int StandardBias;
        public fixed char DaylightName[32];
        public Native.SYSTEMTIME DaylightDate;
        public int DaylightBias;
        /// <summary>
        /// The length of 128 chars matches the native key-name buffer, and KeyName copies exactly
        /// this many.
        /// </summary>
        public fixed char TimeZoneKeyName[128];
        /// <summary>
        /// A one-byte native BOOLEAN, hence byte rather than bool. A value of 0 means the dynamic
        /// daylight rules are in effect, which Apply both checks for and forces.
        /// </summary>
        public byte DynamicDaylightTimeDisabled;
    }

    // advapi32: enumerate dynamic zone definitions (the built-in zones)
    [DllImport("advapi32.dll")]
    private static extern uint EnumDynamicTimeZoneInformation(uint dwIndex,
        out DYNAMIC_TIME_ZONE_INFORMATION lpTimeZoneInformation);

    /// <summary>
    /// SetLastError lets Apply report the Win32 error through Marshal.GetLastWin32Error when this
    /// returns false.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDynamicTimeZoneInformation(
        ref DYNAMIC_TIME_ZONE_INFORMATION lpTimeZoneInformation);

    /// <summary>
    /// Returns TIME_ZONE_ID_INVALID, which equals uint.MaxValue, on failure. Apply treats that as
    /// not current and goes on to set the zone.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetDynamicTimeZoneInformation(
        out DYNAMIC_TIME_ZONE_INFORMATION ptimeZoneInformation);

    // Windows zone key name → IANA ids that map to it.
    private static readonly (string Win, string[] Iana)[] Table =
    {
        ("Dateline Standard Time", new[] { "Etc/GMT+12" }),
        ("UTC-11", new[] { "Etc/GMT+11", "Pacific/Pago_Pago", "Pacific/Niue", "Pacific/Midway" }),
        ("Aleutian Standard Time", new[] { "America/Adak" }),
        ("Hawaiian Standard Time", new[] { "Pacific/Honolulu", "Pacific/Tahiti" }),
        ("Marquesas Standard Time", new[] { "Pacific/Marquesas" }),
        ("Alaskan Standard Time", new[] { "America/Anchorage", "America/Juneau", "America/Nome", "America/Sitka", "America/Yakutat" }),
        ("UTC-09", new[] { "Etc/GMT+9", "Pacific/Gambier" }),
        ("Pacific Standard Time (Mexico)", new[] { "America/Tijuana", "America/Santa_Isabel" }),
        ("UTC-08", new[] { "Etc/GMT+8", "Pacific/Pitcairn" }),
        ("Pacific Standard Time", new[] { "America/Los_Angeles", "America/Vancouver", "PST8PDT", "US/Pacific" }),
        ("US Mountain Standard Time", new[] { "America/Phoenix", "America/Creston", "America/Hermosillo" }),
        ("Mountain Standard Time (Mexico)", new[] { "America/Mazatlan", "America/Chihuahua" }),
        ("Mountain Standard Time", new[] { "America/Denver", "America/Edmonton", "America/Boise", "MST7MDT", "US/Mountain" }),
        ("Yukon Standard Time", new[] { "America/Whitehorse", "America/Dawson" }),
        ("Central America Standard Time", new[] { "America/Guatemala", "America/Costa_Rica", "America/El_Salvador", "America/Managua", "America/Tegucigalpa", "America/Belize" }),
        ("Central Standard Time", new[] { "America/Chicago", "America/Winnipeg", "America/Indiana/Knox", "America/Menominee", "CST6CDT", "US/Central" }),
        ("Easter Island Standard Time", new[] { "Pacific/Easter" }),
        ("Central Standard Time (Mexico)", new[] { "America/Mexico_City", "America/Monterrey", "America/Merida", "America/Bahia_Banderas" }),
        ("Canada Central Standard Time", new[] { "America/Regina", "America/Swift_Current" }),
        ("SA Pacific Standard Time", new[] { "America/Bogota", "America/Lima", "America/Guayaquil", "America/Panama", "America/Jamaica", "America/Rio_Branco", "America/Cayman" }),
        ("Eastern Standard Time (Mexico)", new[] { "America/Cancun" }),
        ("Eastern Standard Time", new[] { "America/New_York", "America/Toronto", "America/Detroit", "America/Nassau", "America/Montreal", "EST5EDT", "US/Eastern" }),
        ("Haiti Standard Time", new[] { "America/Port-au-Prince" }),
        ("Cuba Standard Time", new[] { "America/Havana" }),
        ("US Eastern Standard Time", new[] { "America/Indianapolis", "America/Indiana/Indianapolis" }),
        ("Turks And Caicos Standard Time", new[] { "America/Grand_Turk" }),
        ("Paraguay Standard Time", new[] { "America/Asuncion" }),
        ("Atlantic Standard Time", new[] { "America/Halifax", "Atlantic/Bermuda", "America/Thule", "America/Glace_Bay", "America/Moncton" }),
        ("Venezuela Standard Time", new[] { "America/Caracas" }),
        ("Central Brazilian Standard Time", new[] { "America/Cuiaba", "America/Campo_Grande" }),
        ("SA Western Standard Time", new[] { "America/La_Paz", "America/Manaus", "America/Santo_Domingo", "America/Puerto_Rico", "America/Barbados", "America/Port_of_Spain", "America/Guyana" }),
        ("Pacific SA Standard Time", new[] { "America/Santiago" }),
        ("Newfoundland Standard Time", new[] { "America/St_Johns" }),
        ("Tocantins Standard Time", new[] { "America/Araguaina" }),
        ("E. South America Standard Time", new[] { "America/Sao_Paulo" }),
        ("SA Eastern Standard Time", new[] { "America/Cayenne", "America/Paramaribo", "America/Fortaleza", "America/Belem", "America/Recife", "Atlantic/Stanley" }),
        ("Argentina Standard Time", new[] { "America/Buenos_Aires", "America/Argentina/Buenos_Aires", "America/Argentina/Cordoba", "America/Cordoba" }),
        ("Greenland Standard Time", new[] { "America/Godthab", "America/Nuuk" }),
        ("Montevideo Standard Time", new[] { "America/Montevideo" }),
        ("Magallanes Standard Time", new[] { "America/Punta_Arenas" }),
        ("Saint Pierre Standard Time", new[] { "America/Miquelon" }),
        ("Bahia Standard Time", new[] { "America/Bahia" }),
        ("UTC-02", new[] { "Etc/GMT+2", "America/Noronha", "Atlantic/South_Georgia" }),
        ("Azores Standard Time", new[] { "Atlantic/Azores" }),
        ("Cape Verde Standard Time", new[] { "Atlantic/Cape_Verde" }),
        ("UTC", new[] { "Etc/UTC", "Etc/GMT", "UTC", "GMT", "Etc/Universal", "Etc/Zulu", "Etc/GMT+0", "Etc/GMT-0", "Etc/GMT0", "Etc/UCT", "Zulu", "Universal" }),
        ("GMT Standard Time", new[] { "Europe/London", "Europe/Dublin", "Europe/Lisbon", "Atlantic/Canary", "Atlantic/Faroe", "Atlantic/Madeira", "Europe/Guernsey", "Europe/Isle_of_Man", "Europe/Jersey" }),
        ("Greenwich Standard Time", new[] { "Atlantic/Reykjavik", "Africa/Abidjan", "Africa/Accra", "Africa/Dakar", "Africa/Bamako", "Africa/Monrovia", "Atlantic/St_Helena" }),
        ("Sao Tome Standard Time", new[] { "Africa/Sao_Tome" }),
        ("Morocco Standard Time", new[] { "Africa/Casablanca", "Africa/El_Aaiun" }),
        ("W. Europe Standard Time", new[] { "Europe/Berlin", "Europe/Amsterdam", "Europe/Rome", "Europe/Vienna", "Europe/Stockholm", "Europe/Zurich", "Europe/Oslo", "Europe/Luxembourg", "Europe/Monaco", "Europe/Malta", "Europe/San_Marino", "Europe/Vatican", "Europe/Andorra", "Europe/Gibraltar", "Europe/Vaduz", "Europe/Busingen", "Arctic/Longyearbyen" }),
        ("Central Europe Standard Time", new[] { "Europe/Budapest", "Europe/Prague", "Europe/Belgrade", "Europe/Bratislava", "Europe/Ljubljana", "Europe/Podgorica", "Europe/Tirane" }),
        ("Romance Standard Time", new[] { "Europe/Paris", "Europe/Brussels", "Europe/Copenhagen", "Europe/Madrid", "Africa/Ceuta" }),
        ("Central European Standard Time", new[] { "Europe/Warsaw", "Europe/Sarajevo", "Europe/Skopje", "Europe/Zagreb" }),
        ("W. Central Africa Standard Time", new[] { "Africa/Lagos", "Africa/Algiers", "Africa/Tunis", "Africa/Kinshasa", "Africa/Luanda", "Africa/Douala", "Africa/Ndjamena" }),
        ("Jordan Standard Time", new[] { "Asia/Amman" }),
        ("GTB Standard Time", new[] { "Europe/Bucharest", "Europe/Athens", "Asia/Nicosia", "Asia/Famagusta", "Europe/Nicosia" }),
        ("Middle East Standard Time", new[] { "Asia/Beirut" }),
        ("Egypt Standard Time", new[] { "Africa/Cairo" }),
        ("E. Europe Standard Time", new[] { "Europe/Chisinau" }),
        ("Syria Standard Time", new[] { "Asia/Damascus" }),
        ("West Bank Standard Time", new[] { "Asia/Hebron", "Asia/Gaza" }),
        ("South Africa Standard Time", new[] { "Africa/Johannesburg", "Africa/Maputo", "Africa/Harare", "Africa/Lusaka", "Africa/Gaborone", "Africa/Maseru", "Africa/Mbabane", "Africa/Blantyre", "Africa/Kigali", "Africa/Bujumbura", "Africa/Lubumbashi" }),
        ("FLE Standard Time", new[] { "Europe/Kiev", "Europe/Kyiv", "Europe/Helsinki", "Europe/Riga", "Europe/Sofia", "Europe/Tallinn", "Europe/Vilnius", "Europe/Mariehamn", "Europe/Uzhgorod", "Europe/Zaporozhye" }),
        ("Israel Standard Time", new[] { "Asia/Jerusalem", "Asia/Tel_Aviv" }),
        ("South Sudan Standard Time", new[] { "Africa/Juba" }),
        ("Kaliningrad Standard Time", new[] { "Europe/Kaliningrad" }),
        ("Sudan Standard Time", new[] { "Africa/Khartoum" }),
        ("Libya Standard Time", new[] { "Africa/Tripoli" }),
        ("Namibia Standard Time", new[] { "Africa/Windhoek" }),
        ("Arabic Standard Time", new[] { "Asia/Baghdad" }),
        ("Turkey Standard Time", new[] { "Europe/Istanbul", "Asia/Istanbul", "Turkey" }),
        ("Arab Standard Time", new[] { "Asia/Riyadh", "Asia/Kuwait", "Asia/Qatar", "Asia/Bahrain", "Asia/Aden" }),
        ("Belarus Standard Time", new[] { "Europe/Minsk" }),
        ("Russian Standard Time", new[] { "Europe/Moscow", "Europe/Simferopol", "Europe/Kirov" }),
        ("E. Africa Standard Time", new[] { "Africa/Nairobi", "Africa/Addis_Ababa", "Africa/Dar_es_Salaam", "Africa/Kampala", "Africa/Mogadishu", "Africa/Djibouti", "Africa/Asmara", "Indian/Antananarivo", "Indian/Comoro", "Indian/Mayotte" }),
        ("Volgograd Standard Time", new[] { "Europe/Volgograd" }),
        ("Iran Standard Time", new[] { "Asia/Tehran" }),
        ("Arabian Standard Time", new[] { "Asia/Dubai", "Asia/Muscat", "Etc/GMT-4" }),
        ("Astrakhan Standard Time", new[] { "Europe/Astrakhan", "Europe/Ulyanovsk" }),
        ("Azerbaijan Standard Time", new[] { "Asia/Baku" }),
        ("Russia Time Zone 3", new[] { "Europe/Samara" }),
        ("Mauritius Standard Time", new[] { "Indian/Mauritius", "Indian/Reunion", "Indian/Mahe" }),
        ("Saratov Standard Time", new[] { "Europe/Saratov" }),
        ("Georgian Standard Time", new[] { "Asia/Tbilisi" }),
        ("Caucasus Standard Time", new[] { "Asia/Yerevan" }),
        ("Afghanistan Standard Time", new[] { "Asia/Kabul" }),
        ("West Asia Standard Time", new[] { "Asia/Tashkent", "Asia/Samarkand", "Asia/Dushanbe", "Asia/Ashgabat", "Asia/Aqtobe", "Asia/Aqtau", "Asia/Atyrau", "Asia/Oral", "Indian/Maldives", "Indian/Kerguelen", "Etc/GMT-5" }),
        ("Ekaterinburg Standard Time", new[] { "Asia/Yekaterinburg" }),
        ("Pakistan Standard Time", new[] { "Asia/Karachi" }),
        ("Qyzylorda Standard Time", new[] { "Asia/Qyzylorda" }),
        ("India Standard Time", new[] { "Asia/Calcutta", "Asia/Kolkata" }),
        ("Sri Lanka Standard Time", new[] { "Asia/Colombo" }),
        ("Nepal Standard Time", new[] { "Asia/Katmandu", "Asia/Kathmandu" }),
        ("Central Asia Standard Time", new[] { "Asia/Bishkek", "Asia/Almaty", "Asia/Urumqi", "Indian/Chagos", "Asia/Qostanay", "Etc/GMT-6" }),
        ("Bangladesh Standard Time", new[] { "Asia/Dhaka", "Asia/Thimphu" }),
        ("Omsk Standard Time", new[] { "Asia/Omsk" }),
        ("Myanmar Standard Time", new[] { "Asia/Rangoon", "Asia/Yangon", "Indian/Cocos" }),
        ("SE Asia Standard Time", new[] { "Asia/Bangkok", "Asia/Jakarta", "Asia/Saigon", "Asia/Ho_Chi_Minh", "Asia/Phnom_Penh", "Asia/Vientiane", "Asia/Pontianak", "Indian/Christmas", "Etc/GMT-7" }),
        ("Altai Standard Time", new[] { "Asia/Barnaul" }),
        ("W. Mongolia Standard Time", new[] { "Asia/Hovd" }),
        ("North Asia Standard Time", new[] { "Asia/Krasnoyarsk", "Asia/Novokuznetsk" }),
        ("N. Central Asia Standard Time", new[] { "Asia/Novosibirsk" }),
        ("Tomsk Standard Time", new[] { "Asia/Tomsk" }),
        ("China Standard Time", new[] { "Asia/Shanghai", "Asia/Hong_Kong", "Asia/Macau", "Asia/Chongqing", "Asia/Harbin", "PRC" }),
        ("North Asia East Standard Time", new[] { "Asia/Irkutsk" }),
        ("Singapore Standard Time", new[] { "Asia/Singapore", "Asia/Kuala_Lumpur", "Asia/Manila", "Asia/Makassar", "Asia/Brunei", "Asia/Kuching", "Etc/GMT-8" }),
        ("W. Australia Standard Time", new[] { "Australia/Perth" }),
        ("Taipei Standard Time", new[] { "Asia/Taipei" }),
        ("Ulaanbaatar Standard Time", new[] { "Asia/Ulaanbaatar", "Asia/Choibalsan" }),
        ("Aus Central W. Standard Time", new[] { "Australia/Eucla" }),
        ("Transbaikal Standard Time", new[] { "Asia/Chita" }),
        ("Tokyo Standard Time", new[] { "Asia/Tokyo", "Asia/Jayapura", "Pacific/Palau", "Asia/Dili", "Japan", "Etc/GMT-9" }),
        ("North Korea Standard Time", new[] { "Asia/Pyongyang" }),
        ("Korea Standard Time", new[] { "Asia/Seoul" }),
        ("Yakutsk Standard Time", new[] { "Asia/Yakutsk", "Asia/Khandyga" }),
        ("Cen. Australia Standard Time", new[] { "Australia/Adelaide", "Australia/Broken_Hill" }),
        ("AUS Central Standard Time", new[] { "Australia/Darwin" }),
        ("E. Australia Standard Time", new[] { "Australia/Brisbane", "Australia/Lindeman" }),
        ("AUS Eastern Standard Time", new[] { "Australia/Sydney", "Australia/Melbourne", "Australia/Canberra" }),
        ("West Pacific Standard Time", new[] { "Pacific/Port_Moresby", "Pacific/Guam", "Pacific/Saipan", "Pacific/Chuuk", "Etc/GMT-10" }),
        ("Tasmania Standard Time", new[] { "Australia/Hobart", "Australia/Currie" }),
        ("Vladivostok Standard Time", new[] { "Asia/Vladivostok", "Asia/Ust-Nera" }),
        ("Lord Howe Standard Time", new[] { "Australia/Lord_Howe" }),
        ("Bougainville Standard Time", new[] { "Pacific/Bougainville" }),
        ("Russia Time Zone 10", new[] { "Asia/Srednekolymsk" }),
        ("Magadan Standard Time", new[] { "Asia/Magadan" }),
        ("Norfolk Standard Time", new[] { "Pacific/Norfolk" }),
        ("Sakhalin Standard Time", new[] { "Asia/Sakhalin" }),
        ("Central Pacific Standard Time", new[] { "Pacific/Guadalcanal", "Pacific/Noumea", "Pacific/Efate", "Pacific/Pohnpei", "Pacific/Kosrae", "Etc/GMT-11" }),
        ("Russia Time Zone 11", new[] { "Asia/Kamchatka", "Asia/Anadyr" }),
        ("New Zealand Standard Time", new[] { "Pacific/Auckland", "Antarctica/McMurdo", "NZ" }),
        ("UTC+12", new[] { "Etc/GMT-12", "Pacific/Tarawa", "Pacific/Majuro", "Pacific/Kwajalein", "Pacific/Funafuti", "Pacific/Wake", "Pacific/Wallis", "Pacific/Nauru" }),
        ("Fiji Standard Time", new[] { "Pacific/Fiji" }),
        ("Chatham Islands Standard Time", new[] { "Pacific/Chatham" }),
        ("UTC+13", new[] { "Etc/GMT-13", "Pacific/Enderbury", "Pacific/Kanton", "Pacific/Fakaofo" }),
        ("Tonga Standard Time", new[] { "Pacific/Tongatapu" }),
        ("Samoa Standard Time", new[] { "Pacific/Apia" }),
        ("Line Islands Standard Time", new[] { "Pacific/Kiritimati", "Etc/GMT-14" }),
    };

    /// <summary>
    /// Static initializers run in textual order, so Table is already assigned when BuildMap runs.
    /// Placing this field above Table would make BuildMap enumerate null and fail type
    /// initialization.
    /// </summary>
    private static readonly Dictionary<string, string> IanaToWin = BuildMap();

    // IANA id → Windows zone key name (first entry wins on duplicates).
    private static Dictionary<string, string> BuildMap()
    {
        // OrdinalIgnoreCase lets a host id written as us/pacific or europe/berlin still find its
        // row.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first Windows name seen for an id and ignores later ones, so an id
        // listed under two rows resolves to the earlier row. Add would throw on such an id and
        // abort type initialization instead.
        foreach (var (win, ianaIds) in Table)
            foreach (var iana in ianaIds)
                map.TryAdd(iana, win);
        return map;
    }

    public static string WindowsId(string ianaId)
    {
        // Table hits take priority over the runtime converter, so a row here overrides whatever
        // .NET would return for the same id. For example, Pacific/Tahiti resolves to Hawaiian
        // Standard Time straight from the table.
        if (IanaToWin.TryGetValue(ianaId, out var win)) return win;
        // The fallback depends on the runtime's IANA data. Any exception it raises is swallowed
        // and handled the same as no match.
        try
        {
            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(ianaId, out var w)) return w;
        }
        catch { }
        // Null marks an unknown id; Apply checks for it and logs instead of going on.
        return null;
    }

    /// <summary>
    /// Turns the fixed key-name buffer into a managed string, so names can be compared with the
    /// Windows id from the table.
    /// </summary>
    private static unsafe string KeyName(ref DYNAMIC_TIME_ZONE_INFORMATION d)
    {
        // The pointer pins the buffer while all 128 chars are copied. Trailing NULs are trimmed
        // and anything after the first NUL is dropped, so UTC followed by a terminator gives UTC
        // even if other characters follow it.
        fixed (char* p = d.TimeZoneKeyName)
            return new string(p, 0, 128).TrimEnd('\0').Split('\0')[0];
    }

    /// <summary>
    /// The write is skipped only when the active key name matches and dynamic daylight time is
    /// enabled. If the name matches but the flag is set, the matching definition is applied again
    /// with the flag cleared. For example, host Europe/Berlin on a system already running W. Europe
    /// Standard Time with the flag at 0 returns without enumerating anything.
    /// </summary>
    public static void Apply(string ianaId)
    {
        // Resolution happens before any native call, so an unknown id changes no system state.
        var dtz = WindowsId(ianaId);
        if (dtz == null) { Log.Write("[saat dilimi] bilinmeyen IANA kimligi: " + ianaId); return; }

        // Already the active dynamic definition → leave it.
        if (GetDynamicTimeZoneInformation(out var cur) != uint.MaxValue &&
            cur.DynamicDaylightTimeDisabled == 0 &&
            string.Equals(KeyName(ref cur), dtz, StringComparison.OrdinalIgnoreCase))
            return;

        // Find the built-in definition with the matching key name and activate it.
        for (uint i = 0; i < 1024; i++)
        {
            if (EnumDynamicTimeZoneInformation(i, out var d) != 0) break; // no more items or error
            // Only the key name is compared, case-insensitively, and the first match wins. The
            // enumerated record, with the bias and transition data the system stores for it, is
            // applied unchanged apart from the flag.
            if (string.Equals(KeyName(ref d), dtz, StringComparison.OrdinalIgnoreCase))
            {
                d.DynamicDaylightTimeDisabled = 0; // keep DST enabled
                var ok = SetDynamicTimeZoneInformation(ref d);
                // The result is logged whether or not the write succeeded, and a failure includes
                // the Win32 error code.
                Log.Write($"[saat dilimi] {ianaId} -> {dtz}: {(ok ? "ayarlandi" : "HATA " + Marshal.GetLastWin32Error())}");
                // Clearing the cache makes later TimeZoneInfo.Local reads in this process see the
                // new zone. It is skipped on failure, since the system zone was not set.
                if (ok) TimeZoneInfo.ClearCachedData();
                // Returning here keeps the not-found message below from being logged after a
                // match.
                return;
            }
        }
        // Reached when a Windows name was resolved but no enumerated definition carries that key
        // name before enumeration stops or the 1024-index cap is hit.
        Log.Write($"[saat dilimi] {dtz} sistemde yok ({ianaId})");
    }

    // Sets whether Windows reads the RTC as UTC (RealTimeIsUniversal). Nothing is
    // written when the value already matches; switching off only rewrites an
    // existing value. Takes effect on the next boot.
    public static void SetRealTimeIsUniversal(bool on)
    {
        // Exceptions from opening or writing the key, such as insufficient rights, are logged with
        // their message and not rethrown.
        try
        {
            // The key is opened writable up front, so missing write access raises an exception
            // here even when no change would be made.
            using var tz = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\TimeZoneInformation", true);
            // A missing key returns silently, with no log entry.
            if (tz == null) return;

            int want = on ? 1 : 0;
            // Only a DWORD value reads back as int, so a value of another type never matches and
            // is replaced with a DWORD when a change is needed. For example, on=true with 1 stored
            // returns here, on=true with no value writes 1, and on=false with 1 stored writes 0.
            if ((tz.GetValue("RealTimeIsUniversal") is int cur) && cur == want)
                return;
            // When switching off, an absent value already means local time.
            if (!on && tz.GetValue("RealTimeIsUniversal") == null)
                return;

            // Written as a DWORD so the next call reads an int and the equality check above
            // returns early.
            tz.SetValue("RealTimeIsUniversal", want, RegistryValueKind.DWord);
            Log.Write($"[saat] RealTimeIsUniversal={want} yazildi (sonraki acilista etkili)");
        }
        catch (Exception ex) { Log.Write("[saat] RealTimeIsUniversal yazilamadi: " + ex.Message); }
    }
}
