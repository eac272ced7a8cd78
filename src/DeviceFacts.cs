/*
 * Builds a one-time hardware and battery report from Windows data and turns every reading it
 * cannot trust into "Unavailable" or gap text. Collect queries the computer system, processors and
 * memory modules through a fetch delegate. Each query is wrapped in a Readings object that turns
 * provider errors into a short issue. Empty results are then filled from the BIOS registry and a
 * usable-memory figure, and the hardware note is rewritten to name those sources. Battery walks
 * from Win32_Battery to the root\wmi battery classes and needs one matching active battery before
 * Compare turns the design and full-charge capacities into a percentage. A cancelled token stops
 * the work with an exception rather than a partial report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenveZa {
    internal sealed class DeviceFacts {
        internal readonly DateTimeOffset CheckedAt;
        internal readonly string Manufacturer, Model, Processor, Memory, HardwareNote,
            HardwareSource, BatteryHeading, BatteryDetail, BatteryAdvice, BatterySource;
        internal readonly int? CapacityPercent;
        private const string HardwareOrigin = "Windows WMI • Win32_ComputerSystem, Win32_Processor " +
            "and Win32_PhysicalMemory";
        private const string BatteryOrigin = "Windows WMI • Win32_Battery";
        private const string DesignOrigin = "Windows WMI • Win32_Battery and BatteryStaticData";
        private const string DriverOrigin = "Windows WMI • Win32_Battery, BatteryStaticData and " +
            "BatteryFullChargedCapacity";
        private const string Missing = "Unavailable";

        internal DeviceFacts(DateTimeOffset checkedAt, string manufacturer, string model,
            string processor, string memory, string hardwareNote, string hardwareSource,
            string batteryHeading, string batteryDetail, string batteryAdvice,
            string batterySource, int? capacityPercent) {
            CheckedAt = checkedAt; Manufacturer = manufacturer; Model = model;
            Processor = processor; Memory = memory; HardwareNote = hardwareNote;
            HardwareSource = hardwareSource; BatteryHeading = batteryHeading;
            BatteryDetail = batteryDetail; BatteryAdvice = batteryAdvice;
            BatterySource = batterySource; CapacityPercent = capacityPercent;
        }

        /// <summary>
        /// Connects the live WMI query, the registry reader and the Windows helpers to Collect.
        /// Collect only sees delegates, so its decisions depend solely on the rows and values they
        /// return.
        /// </summary>
        internal static DeviceFacts Read(CancellationToken token) {
            return Collect(token, src => Query(src, token), ReadFirmware,
                HealthBasics.UsableMemoryBytes, HealthBasics.NoSystemBattery);
        }

        /// <summary>
        /// The order is fixed: Collect reads index 0 as the manufacturer, 1 as the model and 2 as
        /// the processor name. A missing value comes back null, which Label turns into Unavailable.
        /// </summary>
        private static object[] ReadFirmware() {
            return new object[] {
                Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                    "SystemManufacturer", null),
                Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                    "SystemProductName", null),
                Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                    "ProcessorNameString", null)
            };
        }

        internal enum Source { SystemInfo, Processors, Modules, Battery, Design, Full }

        /// <summary>
        /// Each source maps to one WMI class and a fixed column list, so row values line up by
        /// index with props and with the At(row, col) calls in Collect, Cpu, Ram and Battery.
        /// </summary>
        private static object[][] Query(Source source, CancellationToken token) {
            string ns = @"root\cimv2", cls;
            string[] props;
            switch (source) {
            case Source.SystemInfo: cls = "Win32_ComputerSystem";
                props = new[] { "Manufacturer", "Model" }; break;
            case Source.Processors: cls = "Win32_Processor"; props = new[] { "Name" };
                break;
            case Source.Modules: cls = "Win32_PhysicalMemory";
                props = new[] { "Capacity" }; break;
            case Source.Battery: cls = "Win32_Battery";
                props = new[] { "DesignCapacity", "FullChargeCapacity" }; break;
            case Source.Design: ns = @"root\wmi"; cls = "BatteryStaticData";
                props = new[] { "Active", "Tag", "Capabilities", "DesignedCapacity" }; break;
            case Source.Full: ns = @"root\wmi"; cls = "BatteryFullChargedCapacity";
                props = new[] { "Active", "Tag", "FullChargedCapacity" }; break;
            default: throw new ArgumentOutOfRangeException("source");
            }
            // The same 1400 ms limit is given to the connection and to the enumeration. The
            // enumeration returns immediately and is not rewindable, so its rows are read once as
            // they arrive.
            TimeSpan wmiTimeout = TimeSpan.FromMilliseconds(1400);
            ManagementScope scope = new ManagementScope(ns, new ConnectionOptions {
                Timeout = wmiTimeout });
            EnumerationOptions options = new EnumerationOptions {
                ReturnImmediately = true, Rewindable = false, Timeout = wmiTimeout };
            ObjectQuery query = new ObjectQuery("SELECT " + string.Join(",", props) +
                " FROM " + cls);
            List<object[]> rows = new List<object[]>();
            using (ManagementObjectSearcher searcher =
                   new ManagementObjectSearcher(scope, query, options))
            using (ManagementObjectCollection results = searcher.Get()) {
                foreach (ManagementObject row in results) {
                    using (row) {
                        token.ThrowIfCancellationRequested();
                        // More than 256 rows is treated as bad data; Readings reports the
                        // InvalidDataException as "Inconsistent data" instead of enumerating on.
                        if (rows.Count >= 256) throw new InvalidDataException("Unexpected row count.");
                        object[] text = new object[props.Length];
                        // Values are kept as the raw boxed WMI objects. Later code checks their
                        // types, such as ulong for Capacity and uint for the battery fields.
                        for (int i = 0; i < props.Length; i++) text[i] = row[props[i]];
                        rows.Add(text);
                    }
                }
                return rows.ToArray();
            }
        }

        /// <summary>
        /// Runs the queries in a fixed order (system, processors, memory, then battery) and checks
        /// the token between steps. Any optional delegate may be null, which skips that fallback.
        /// </summary>
        internal static DeviceFacts Collect(CancellationToken token,
            Func<Source, object[][]> fetch, Func<object[]> firmware = null,
            Func<ulong?> usableMemory = null, Func<bool> noSystemBattery = null) {
            // Taken before any query, so the time marks when the check began.
            DateTimeOffset checkedAt = DateTimeOffset.Now;
            Readings system = new Readings(Source.SystemInfo, fetch, token);
            // A query issue replaces both names with the issue text. Otherwise exactly one row is
            // required, and zero or several rows give Unavailable.
            string manufacturer = system.Issue ?? (system.Rows.Length == 1 ? Label(
                system.At(0, 0), 80) : Missing);
            string model = system.Issue ?? (system.Rows.Length == 1 ? Label(
                system.At(0, 1), 80) : Missing);
            Readings cpus = new Readings(Source.Processors, fetch, token);
            string processor = Cpu(cpus);
            Readings mem = new Readings(Source.Modules, fetch, token);
            string ram = Ram(mem);
            bool anyIssue = system.Issue != null || cpus.Issue != null ||
                mem.Issue != null;
            // Any issue or Unavailable field selects the cautious note; the fallbacks below may
            // replace it.
            string hardwareNote = anyIssue || manufacturer == Missing || model == Missing ||
                processor == Missing || ram == Missing
                    ? "Some details were missing or unclear. Check Settings under System, then " +
                        "About. This inventory does not test the hardware for faults."
                    : "Installed RAM is the total Windows reports for memory modules. Usable " +
                        "memory can be lower. Hardware names alone cannot establish a fault.";
            string hardwareOrigin = HardwareOrigin;
            bool hasFirmware = false, hasProcessorFallback = false, hasMemoryFallback = false;
            // Ask firmware only when WMI returned no rows for one of its fields.
            if (firmware != null && (system.Rows.Length == 0 || cpus.Rows.Length == 0)) {
                // A failed query also has zero rows, because Readings leaves Rows empty, so an
                // access error triggers this fallback too.
                object[] names;
                // Only these three registry errors are absorbed, and the returned array is ignored
                // unless it holds exactly three entries.
                try { names = firmware(); }
                catch (SecurityException) { names = null; }
                catch (UnauthorizedAccessException) { names = null; }
                catch (IOException) { names = null; }
                token.ThrowIfCancellationRequested();
                if (names != null && names.Length == 3) {
                    // Firmware names replace WMI values one field at a time. A name that Label
                    // rejects keeps the earlier text, so hasFirmware is set only for an accepted
                    // value.
                    if (system.Rows.Length == 0) {
                        string maker = Label(names[0], 80), computer = Label(names[1], 80);
                        if (maker != Missing) {
                            manufacturer = maker;
                            hasFirmware = true;
                        }
                        if (computer != Missing) {
                            model = computer;
                            hasFirmware = true;
                        }
                    }
                    // Only processor 0's name is read here, which is why the note says only the
                    // first processor is shown.
                    if (cpus.Rows.Length == 0) {
                        string name = Label(names[2], 110);
                        if (name != Missing) {
                            processor = name;
                            hasProcessorFallback = true;
                        }
                    }
                }
            }
            if (usableMemory != null &&
                (mem.Issue != null || ram == Missing)) {
                ulong? bytes = usableMemory();
                token.ThrowIfCancellationRequested();
                // The figure must be at least 1 MiB and fit in a long, so the cast passed to
                // DrivesInventory.Capacity cannot overflow.
                if (bytes.HasValue && bytes.Value >= 1048576 && bytes.Value <= long.MaxValue) {
                    ram = DrivesInventory.Capacity((long)bytes.Value) + " usable";
                    hasMemoryFallback = true;
                }
            }
            // When any fallback was used, the note is rebuilt. It names the first issue among
            // system, processors and memory, then each source that was used, and the origin grows
            // with " + " for each one. Example: the system query was denied and firmware supplied
            // the names, giving "Windows inventory is incomplete. Access denied. PC details come
            // from firmware. RAM shows installed capacity."
            if (hasFirmware || hasProcessorFallback || hasMemoryFallback) {
                string hardwareProblem = system.Issue ?? cpus.Issue ?? mem.Issue;
                hardwareNote = "Windows inventory is incomplete. " + (hardwareProblem == null
                    ? "" : hardwareProblem + ". ");
                if (hasFirmware) {
                    hardwareOrigin += " + BIOS registry";
                    hardwareNote += "PC details come from firmware. ";
                }
                if (hasProcessorFallback) {
                    hardwareOrigin += " + CPU registry";
                    hardwareNote += "Only the first processor is shown. ";
                }
                if (hasMemoryFallback) {
                    hardwareOrigin += " + GlobalMemoryStatusEx";
                    hardwareNote += "Usable RAM excludes reserved memory. Installed RAM is " +
                        "unknown.";
                } else {
                    hardwareNote += ram == Missing || mem.Issue != null
                        ? "Installed RAM is unknown."
                        : "RAM shows installed capacity.";
                }
            }
            // Battery runs last, and its queries use the same fetch and token.
            Capacity capacity = Battery(fetch, token, noSystemBattery);
            // A cancellation during the battery checks ends here with an exception instead of
            // returning a report.
            token.ThrowIfCancellationRequested();
            return new DeviceFacts(checkedAt, manufacturer, model, processor, ram, hardwareNote,
                hardwareOrigin, capacity.Heading, capacity.Detail, capacity.Advice, capacity.Origin,
                capacity.Percent);
        }

        /// <summary>A single bounded opportunity keeps one provider's access error or endless
        /// enumeration from delaying the rest of the check indefinitely.</summary>
        private sealed class Readings {
            /// <summary>
            /// Rows starts as an empty array and stays empty when fetch throws one of the listed
            /// errors or returns null, so callers can always test Rows.Length. Issue is null
            /// exactly when fetch succeeded.
            /// </summary>
            internal readonly object[][] Rows;
            internal readonly string Issue;
            internal Readings(Source source, Func<Source, object[][]> fetch, CancellationToken token) {
                // Cancellation is checked before and after the fetch. OperationCanceledException,
                // like any exception not listed below, is not caught and leaves the constructor.
                token.ThrowIfCancellationRequested();
                Rows = new object[0][];
                try { Rows = fetch(source) ?? Rows; }
                catch (UnauthorizedAccessException) { Issue = "Access denied"; }
                catch (SecurityException) { Issue = "Access denied"; }
                catch (TimeoutException) { Issue = "Timed out"; }
                catch (ManagementException problem) {
                    Issue = problem.ErrorCode == ManagementStatus.AccessDenied ? "Access denied"
                        : problem.ErrorCode == ManagementStatus.Timedout ? "Timed out"
                        : "Windows data unavailable";
                }
                catch (System.Runtime.InteropServices.COMException problem) {
                    // This HRESULT is reported as access denied; every other COM error gets the
                    // generic text.
                    Issue = problem.ErrorCode == unchecked((int)0x80070005)
                        ? "Access denied" : "Windows data unavailable";
                }
                catch (NotSupportedException) { Issue = "Unsupported by Windows"; }
                catch (InvalidDataException) { Issue = "Inconsistent data"; }
                token.ThrowIfCancellationRequested();
            }
            /// <summary>
            /// Returns null instead of throwing when the row or column lies past the end or the row
            /// itself is null. Label, Number and Equals all treat that null as unknown.
            /// </summary>
            internal object At(int row, int col) {
                return row < Rows.Length && Rows[row] != null && col < Rows[row].Length
                    ? Rows[row][col] : null;
            }
        }

        /// <summary>
        /// A battery result for display; Percent is set only when Compare has a figure worth
        /// showing.
        /// </summary>
        private sealed class Capacity {
            internal readonly string Heading, Detail, Advice, Origin;
            internal readonly int? Percent;
            internal Capacity(string heading, string detail, string advice, string origin,
                int? percent = null) {
                Heading = heading; Detail = detail; Advice = advice; Origin = origin;
                Percent = percent;
            }
        }

        /// <summary>
        /// Accepts only a string; anything else, a blank string, or one over 256 characters before
        /// trimming becomes Unavailable. Runs of spaces collapse to one, so "Desk   9" becomes
        /// "Desk 9", and the result must fit the caller's limit (80 for names, 110 for processors).
        /// </summary>
        private static string Label(object raw, int limit) {
            string text = raw as string;
            if (string.IsNullOrWhiteSpace(text) || text.Length > 256) return Missing;
            string normal = Regex.Replace(text.Trim(), " +", " ");
            // Rejects control and format characters, line or paragraph separators, slashes, angle
            // brackets, and an @ between two non-space characters. Tabs and line breaks therefore
            // reject the whole value rather than being normalized.
            if (normal.Length > limit || Regex.IsMatch(normal,
                (@"[\p{C}\p{Zl}\p{Zp}\\/<>]|\S@\S"))) return Missing;
            if (// Vendors also publish these generic non-inventory strings.
                // BIOS text is not a certified inventory source. Common OEM placeholders
                // therefore fall back to unknown rather than becoming a confident model.
                Regex.IsMatch(normal,
                (@"^(?:to be filled by o\.?e\.?m\.?|system (?:manufacturer|product name|" +
                    @"model)|default string|unknown|none|o\.?e\.?m\.?|" +
                    @"not (?:available|applicable|specified)|0+|-+)$"),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return Missing;
            // A value that parses as a GUID is also treated as no name.
            Guid id;
            return Guid.TryParse(normal, out id) ? Missing : normal;
        }

        /// <summary>
        /// An issue is returned as the display text itself. With several rows every name must be
        /// readable: one unreadable name gives Unavailable, a differing one gives a count such as
        /// "2 processors with different models", and identical names give "2 × name".
        /// </summary>
        private static string Cpu(Readings rows) {
            if (rows.Issue != null) return rows.Issue;
            if (rows.Rows.Length == 0) return Missing;
            string first = Label(rows.At(0, 0), 110);
            if (rows.Rows.Length == 1 || first == Missing) return first;
            // Keep the inventory line tied to the reported sockets; never lose a count or silently
            // promote one socket's name over a different second socket.
            for (int i = 1; i < rows.Rows.Length; i++) {
                string name = Label(rows.At(i, 0), 110);
                if (name == Missing) return Missing;
                if (name != first) return rows.Rows.Length + " processors with different models";
            }
            return rows.Rows.Length + " × " + first;
        }

        /// <summary>
        /// Sums Capacity across the modules. Each must be a ulong of at least 1 MiB in whole MiB; a
        /// bad module, or a sum that would overflow, makes the total Unavailable rather than
        /// undercounted.
        /// </summary>
        private static string Ram(Readings rows) {
            if (rows.Issue != null) return rows.Issue;
            if (rows.Rows.Length == 0) return Missing;
            ulong total = 0;
            foreach (object[] row in rows.Rows) {
                if (row == null || row.Length < 1 || !(row[0] is ulong)) return Missing;
                ulong dimm = (ulong)row[0];
                if (dimm < 1048576 || dimm % 1048576 != 0 || dimm > ulong.MaxValue - total) return Missing;
                total += dimm;
            }
            // Totals of 1 GiB or more show in GiB with up to two decimals in the current culture;
            // two modules of 8589934592 bytes give "16 GiB". Smaller totals show whole MiB, such
            // as "512 MiB".
            return total >= 1073741824 ? (total / 1073741824m)
                .ToString("0.##", CultureInfo.CurrentCulture) + " GiB"
                : (total >> 20) + " MiB";
        }

        /// <summary>
        /// Every battery gap shares one heading and one piece of advice, and carries no percent.
        /// </summary>
        private static Capacity Gap(string detail, string origin) {
            return new Capacity("Capacity comparison unavailable", detail,
                "If battery life is a concern, check the battery information from your PC maker. You can still " +
                "use the main check for current charge.", origin);
        }

        /// <summary>
        /// Only a boxed uint counts; null or any other type becomes 0, which Known then treats as
        /// unknown.
        /// </summary>
        private static uint Number(object value) {
            return value is uint ? (uint)value : 0;
        }
        /// <summary>
        /// Zero and uint.MaxValue both mean no usable reading.
        /// </summary>
        private static bool Known(uint value) {
            return value != 0 && value != uint.MaxValue;
        }

        /// <summary>
        /// Refuses a design below 1000, either value above 500000, or a full charge above design,
        /// rather than showing over 100%. Example: design 50000 and full 41250 give exact 82.5,
        /// rounded away from zero to 83 and shown as "about 83%".
        /// </summary>
        private static Capacity Compare(uint design, uint full, string origin) {
            if (!Known(design) || !Known(full)) {
                return Gap("Windows did not supply both usable capacity readings.", origin);
            }
            if (design < 1000 || design > 500000 || full > 500000) {
                return Gap("The reported capacity is outside the range this laptop check can compare.", origin);
            }
            if (full > design) {
                return Gap(
                    "The full-charge estimate exceeds the design rating. This can happen with a new " +
                    "battery or a changing estimate.", origin);
            }
            decimal exact = 100m * full / design;
            int rounded = (int)decimal.Round(exact, 0, MidpointRounding.AwayFromZero);
            // Values under 1%, or strictly between 99% and 100%, get wording only and a null
            // Percent, so rounding never shows 0% or 100% for them. Full equal to design gives
            // "about 100%" with Percent 100.
            string friendly = exact < 1m ? "less than 1%" : exact > 99m && exact < 100m
                ? "over 99%" : "about " + rounded + "%";
            return new Capacity("Estimated full-charge capacity",
                "Windows estimates " + full.ToString("N0", CultureInfo.CurrentCulture) +
                    " mWh at full charge, " + friendly + " of the original " +
                    design.ToString("N0", CultureInfo.CurrentCulture) + " mWh design capacity.",
                "This estimate differs from today’s charge level. It cannot tell you how long a " +
                "charge will last or whether you need a replacement.", origin,
                exact < 1m || (exact > 99m && exact < 100m) ? (int?)null : rounded);
        }

        /// <summary>
        /// Tries Win32_Battery first and turns to the root\wmi classes only when its two capacities
        /// are not both known. That fallback needs exactly one active design record and one active
        /// full-charge record sharing the same Tag. Any Win32_Battery value that is known must also
        /// agree with the driver's value before Compare runs.
        /// </summary>
        private static Capacity Battery(Func<Source, object[][]> fetch, CancellationToken token,
            Func<bool> noSystemBattery) {
            Readings catalogued = new Readings(Source.Battery, fetch, token);
            // The power-status check runs only when the inventory failed or was empty. It is the
            // only path by which a failed query can still report no battery.
            if ((catalogued.Issue != null || catalogued.Rows.Length == 0) && noSystemBattery != null && noSystemBattery()) {
                return new Capacity("No system battery reported",
                    "Windows power status reports no system battery. " + (catalogued.Issue == null
                        ? "This is common on desktops."
                        : "Battery inventory was limited. " + catalogued.Issue + "."),
                    "If you expected a battery, check the power settings in Windows.",
                    "Windows power status and Win32_Battery");
            }
            if (catalogued.Issue != null) {
                return Gap(catalogued.Issue + ". Windows could not list the battery readings.",
                    BatteryOrigin);
            }
            if (catalogued.Rows.Length == 0) {
                return new Capacity("No battery listed by Windows",
                    "This is common on desktops. A missing listing cannot confirm that the PC has no battery.",
                    "If you expected a battery, check the battery icon and power settings in Windows.",
                    BatteryOrigin);
            }
            if (catalogued.Rows.Length != 1) {
                return Gap(
                    "Windows lists more than one battery. This check cannot compare them individually.",
                    BatteryOrigin);
            }
            // Column 0 is DesignCapacity and column 1 is FullChargeCapacity, following the Battery
            // source's property order.
            uint reportedDesign = Number(catalogued.At(0, 0));
            uint reportedFull = Number(catalogued.At(0, 1));
            if (Known(reportedDesign) && Known(reportedFull)) {
                return Compare(reportedDesign, reportedFull, BatteryOrigin);
            }

            Readings design = new Readings(Source.Design, fetch, token);
            if (design.Issue != null) {
                return Gap(design.Issue + ". The battery design data could not be checked.",
                    DesignOrigin);
            }
            // Equals against a boxed true passes only when Active is the bool true; null or false
            // fails.
            if (design.Rows.Length != 1 || !Equals(design.At(0, 0), true)) {
                return Gap("Windows did not report a single active battery design.", DesignOrigin);
            }
            // Capabilities is masked and must equal one exact bit pattern; any other combination,
            // or a missing value read as 0, ends in a gap.
            if ((Number(design.At(0, 2)) & 0xE0000000u) != 0x80000000u) {
                return Gap(
                    "Windows could not confirm an ordinary system battery reporting capacity in " +
                    "milliwatt-hours.", DesignOrigin);
            }
            uint designCapacity = Number(design.At(0, 3));
            // The Tag links this design record to the full-charge record queried next.
            uint matchingTag = Number(design.At(0, 1));
            if (!Known(designCapacity) || !Known(matchingTag)) {
                return Gap("The battery design or matching information is missing.", DesignOrigin);
            }

            Readings full = new Readings(Source.Full, fetch, token);
            if (full.Issue != null) {
                return Gap(full.Issue + ". The full-charge estimate could not be checked.",
                    DriverOrigin);
            }
            if (full.Rows.Length != 1 || !Equals(full.At(0, 0), true) ||
                    Number(full.At(0, 1)) != matchingTag) {
                return Gap("The two readings could not be matched to one active battery. Try " +
                    "again if the battery changed.", DriverOrigin);
            }
            uint driverFull = Number(full.At(0, 2));
            // Known Win32_Battery values act as a cross-check: a design or full figure that
            // differs from the driver's makes the whole comparison a gap.
            if ((Known(reportedDesign) && reportedDesign != designCapacity) ||
                    (Known(reportedFull) && reportedFull != driverFull)) {
                return Gap("The battery readings disagree. Check again after Windows updates its " +
                    "estimates.", DriverOrigin);
            }
            return Compare(designCapacity, driverFull, DriverOrigin);
        }
    }
}
