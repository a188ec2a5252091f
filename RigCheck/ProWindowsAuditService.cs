/*
 * Collects PC health findings on a thread-pool thread and returns them as display-ready records
 * with a short status, a severity level, a detail line and advice. There are three entry points: a
 * general audit, a driver scan and a laptop battery check. Each reads a different mix of WMI
 * queries, registry keys, the startup folders, the process list and the native power API. Inside
 * each entry point, every probe either adds its item or is skipped when its data is missing or
 * unreadable, so one failed probe never discards the others. The static helpers that turn raw
 * values into findings are internal, so they can be called without touching the live system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RigCheck
{
    public sealed class ProWindowsAuditService
    {
        /// <summary>
        /// Each check appends at most one item, and items appear in the order the checks run. A
        /// startup or drive probe that throws a caught exception is logged and leaves its item out.
        /// Cancellation is checked only once, before any probe starts.
        /// </summary>
        public Task<IReadOnlyList<AuditItem>> AuditAsync(IReadOnlyList<SpecItem> specs, CancellationToken ct = default) => Task.Run(() =>
        {
            List<AuditItem> items = [];
            ct.ThrowIfCancellationRequested();
            try
            {
                List<string> startup = ReadEnabledStartupItems();
                // With up to 8 startup apps the status is Healthy. Both "Review" (9 to 15) and
                // "Heavy" (16 or more) map to Attention, so the status text carries the finer
                // distinction.
                DiagnosticLevel startupLevel = startup.Count <= 8 ? DiagnosticLevel.Healthy : DiagnosticLevel.Attention;
                // Only the first 12 names are listed. For example, 14 apps print 12 names followed
                // by ", ...", and an empty list adds nothing after the count sentence.
                string startupList = startup.Count == 0 ? "" : " " + string.Join(", ", startup.Take(12)) + (startup.Count > 12 ? ", ..." : "") + ".";
                items.Add(new AuditItem("Startup apps", startup.Count <= 8 ? "Good" : startup.Count <= 15 ? "Review" : "Heavy",
                    startupLevel, $"{startup.Count} app(s) start when you sign in.{startupList}",
                    startup.Count > 8 ? "Open Task Manager > Startup apps and disable apps you recognise and do not need at sign-in." : "No action needed."));
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { AppLogger.Error("Startup audit", ex); }
            try
            {
                DriveInfo drive = new(Path.GetPathRoot(Environment.SystemDirectory)!);
                // For example, 20 GB free of 250 GB gives 8%, which is "Low space" at Attention
                // level. A drive reporting zero total size counts as 100% free, which avoids
                // dividing by zero.
                double freePercent = drive.TotalSize > 0 ? drive.AvailableFreeSpace * 100.0 / drive.TotalSize : 100;
                items.Add(new AuditItem("Windows drive", freePercent <= 5 ? "Almost full" : freePercent <= 15 ? "Low space" : "Good",
                    freePercent <= 5 ? DiagnosticLevel.ActionRequired : freePercent <= 15 ? DiagnosticLevel.Attention : DiagnosticLevel.Healthy,
                    $"{freePercent:0.#}% free on {drive.Name}", freePercent <= 15 ? "Free space before large updates: empty the Recycle Bin and run Disk Clean-up." : "No action needed."));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLogger.Error("System drive audit", ex); }
            // The item is added only when at least one process could be read.
            var top = TopMemoryApps(5);
            if (top.Count > 0)
                items.Add(new AuditItem("Biggest memory users", "Observed", DiagnosticLevel.Information,
                    string.Join(" • ", top.Select(x => $"{x.Name} {x.MB:N0} MB")),
                    "If the PC feels slow, close apps you recognise and are not using."));
            bool restartPending = IsRestartPending();
            items.Add(new AuditItem("Windows Update", restartPending ? "Restart pending" : "No restart waiting", restartPending ? DiagnosticLevel.Attention : DiagnosticLevel.Healthy, restartPending ? "Windows is waiting for a restart to finish installing updates." : "Windows is not waiting for a restart.", restartPending ? "Save your work and restart Windows when convenient." : "No action needed."));
            // TickCount64 counts milliseconds since boot. For example, 15.5 days shows "15.5 days"
            // and "15 day(s) 12 hour(s)", which crosses the 14-day Attention threshold.
            var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
            items.Add(new AuditItem("Time since restart", $"{uptime.TotalDays:0.#} days", uptime.TotalDays >= 14 ? DiagnosticLevel.Attention : DiagnosticLevel.Healthy,
                $"Windows has been running for {(int)uptime.TotalDays} day(s) {uptime.Hours} hour(s) since its last restart.",
                uptime.TotalDays >= 14 ? "Restart (not Shut down) to clear memory leaks and finish pending updates." : "No action needed."));
            // The plan is null when the native power calls fail, and the item is then left out.
            // Any plan name containing "saver", in any case, is flagged.
            string? plan = GetActivePowerPlan();
            if (plan is not null)
                items.Add(new AuditItem("Power plan", plan, plan.Contains("saver", StringComparison.OrdinalIgnoreCase) ? DiagnosticLevel.Attention : DiagnosticLevel.Healthy,
                    "Active Windows power plan: " + plan + ".", plan.Contains("saver", StringComparison.OrdinalIgnoreCase) ? "Switch to Balanced unless you need maximum battery life." : "No action needed."));
            return (IReadOnlyList<AuditItem>)items;
        }, ct);

        /// <summary>
        /// Two separate WMI queries run: one for devices with a nonzero problem code, then one for
        /// unsigned drivers. Each query has its own try, so a failure in one still returns the
        /// other's rows. Problem devices come first, and the combined list is cut to 50 entries. A
        /// cancellation exception is not matched by the filters and escapes the task.
        /// </summary>
        public Task<IReadOnlyList<DriverHealthRecord>> AnalyzeDriversAsync(CancellationToken ct = default) => Task.Run(() =>
        {
            List<DriverHealthRecord> results = [];
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, ConfigManagerErrorCode, PNPClass FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
                using var devices = searcher.Get();
                foreach (ManagementObject device in devices)
                using (device)
                {
                    ct.ThrowIfCancellationRequested();
                    // A missing code becomes 0, which DeviceProblem maps to null, so such a device
                    // is skipped.
                    int errorCode = Convert.ToInt32(device["ConfigManagerErrorCode"] ?? 0, System.Globalization.CultureInfo.InvariantCulture);
                    var problem = DeviceProblem(errorCode);
                    if (problem is null) continue;
                    string name = device["Name"]?.ToString() ?? "Unknown device";
                    // A device with a blank name is labelled "Unknown device". The third field
                    // holds the code text here, where the unsigned-driver rows hold the driver
                    // version.
                    results.Add(new(string.IsNullOrWhiteSpace(name) ? "Unknown device" : name,
                        device["PNPClass"]?.ToString() ?? "Device",
                        $"Code {errorCode}", problem.Value.Finding, problem.Value.Advice));
                }
            }
            catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
            {
                AppLogger.Error("Driver problems", ex);
            }
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT DeviceName, DriverVersion, DriverProviderName, IsSigned FROM Win32_PnPSignedDriver WHERE IsSigned = FALSE");
                using var drivers = searcher.Get();
                foreach (ManagementObject driver in drivers)
                using (driver)
                {
                    ct.ThrowIfCancellationRequested();
                    string? device = driver["DeviceName"]?.ToString();
                    string? version = driver["DriverVersion"]?.ToString();
                    // Unsigned entries without a device name or version are dropped rather than
                    // shown half-empty.
                    if (string.IsNullOrWhiteSpace(device) || string.IsNullOrWhiteSpace(version)) continue;
                    results.Add(new(device, driver["DriverProviderName"]?.ToString() ?? "Unknown provider", version, "Unsigned driver", "Get the driver from the PC or device maker's support page; Windows could not confirm who published this one."));
                }
            }
            catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
            {
                AppLogger.Error("Unsigned drivers", ex);
            }
            return (IReadOnlyList<DriverHealthRecord>)results.Take(50).ToList();
        }, ct);

        /// <summary>
        /// A null result means the code is not worth reporting. For example, 22 maps to "Disabled",
        /// and an unlisted code such as 99 falls through to "Problem code 99" with generic advice.
        /// </summary>
        internal static (string Finding, string Advice)? DeviceProblem(int code) => code switch
        {
            0 => null,
            45 => null, // Not connected - perfectly normal for devices that are unplugged
            22 => ("Disabled", "This device was disabled in Device Manager. Enable it only if you need it."),
            28 => ("No driver installed", "Install the driver from the PC or device maker's support page."),
            1 or 18 => ("Driver needs reinstalling", "Reinstall the driver from the device maker's support page."),
            10 => ("Device cannot start", "Update or reinstall the driver; if it continues, check the device connection."),
            43 => ("Device reported a failure", "Windows stopped the device after it reported a problem. Reconnect it, update its driver, and try another port or slot."),
            31 or 39 or 52 => ("Driver could not load", "Reinstall the driver from the device maker's support page."),
            _ => ($"Problem code {code}", "Open Device Manager for details and reinstall the device's driver."),
        };

        /// <summary>
        /// When Win32_Battery yields no charge values, including when the query fails, a single "No
        /// battery" item is returned and no capacity queries are made. Otherwise the charge, health
        /// and cycle items follow.
        /// </summary>
        public Task<IReadOnlyList<AuditItem>> AnalyzeLaptopAsync(CancellationToken ct = default) => Task.Run(() =>
        {
            List<AuditItem> results = [];
            List<double> charges = [];
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining FROM Win32_Battery");
                using var batteries = searcher.Get();
                foreach (ManagementObject battery in batteries)
                using (battery)
                {
                    object? value = battery["EstimatedChargeRemaining"];
                    if (value is not null) charges.Add(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
            {
                AppLogger.Error("Battery charge", ex);
            }
            if (charges.Count == 0)
            {
                results.Add(new("Battery", "No battery", DiagnosticLevel.Information, "Windows did not report a battery.", "This looks like a desktop PC; there is nothing to check."));
                return (IReadOnlyList<AuditItem>)results;
            }

            ct.ThrowIfCancellationRequested();
            // With several batteries the charges are averaged. For example, 80 and 60 show as
            // "70%".
            results.Add(new("Battery charge", $"{charges.Average():0}%", DiagnosticLevel.Information, "Charge level reported by Windows.", "No action needed."));

            // Each of these sums spans all battery instances, so health for a multi-battery laptop
            // compares total full capacity with total design capacity.
            double? design = SumWmi("root\\WMI", "SELECT DesignedCapacity FROM BatteryStaticData", "DesignedCapacity");
            double? full = SumWmi("root\\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", "FullChargedCapacity");
            double? cycles = SumWmi("root\\WMI", "SELECT CycleCount FROM BatteryCycleCount", "CycleCount");
            double? health = BatteryHealthPercent(design, full);
            // For example, a design capacity of 50,000 with a full capacity of 42,000 gives 84%
            // (Healthy). A full capacity of 35,000 gives 70% (Attention), and anything under 60%
            // is ActionRequired.
            if (health is not null)
                results.Add(new("Battery health", $"{health:0}%",
                    health >= 80 ? DiagnosticLevel.Healthy : health >= 60 ? DiagnosticLevel.Attention : DiagnosticLevel.ActionRequired,
                    $"The battery now holds {health:0}% of its original capacity ({full:N0} of {design:N0} mWh).",
                    health < 80 ? "The battery has worn noticeably; consider a replacement if runtime is too short." : "Battery capacity is good."));
            else
                results.Add(new("Battery health", "Not reported", DiagnosticLevel.Information, "This laptop does not report its battery capacity to Windows.", "Run 'powercfg /batteryreport' for the maker's own figures."));
            // A null or zero cycle count leaves this item out.
            if (cycles is > 0)
                results.Add(new("Charge cycles", $"{cycles:N0}", DiagnosticLevel.Information,
                    $"The battery has been through about {cycles:N0} full charge cycles.", "Most laptop batteries are rated for 300-1000 cycles."));
            return (IReadOnlyList<AuditItem>)results;
        }, ct);

        /// <summary>
        /// Both capacities must be positive, otherwise the result is null. The result is capped at
        /// 100, so a full capacity above the design capacity still reads 100%.
        /// </summary>
        internal static double? BatteryHealthPercent(double? design, double? full)
            => design is > 0 && full is > 0 ? Math.Min(100, full.Value / design.Value * 100) : null;

        /// <summary>
        /// Adds the property over every returned instance and skips null values. The result is null
        /// when no instance had a value or the query failed, and failures here are not logged.
        /// </summary>
        private static double? SumWmi(string scope, string query, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(scope, query);
                using var instances = searcher.Get();
                double total = 0;
                bool found = false;
                foreach (ManagementObject instance in instances)
                using (instance)
                {
                    object? value = instance[property];
                    if (value is null) continue;
                    total += Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                    found = true;
                }
                return found ? total : null;
            }
            catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
            {
                return null;
            }
        }

        /// <summary>
        /// An active scheme equal to this GUID is reported as "Power saver" directly, without
        /// reading its friendly name.
        /// </summary>
        private static readonly Guid PowerSaverScheme = new("a1841308-3541-4fab-bc81-f71556f20b4a");

        [DllImport("powrprof.dll")]
        private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

        [DllImport("powrprof.dll")]
        private static extern uint PowerReadFriendlyName(IntPtr rootPowerKey, ref Guid schemeGuid,
            IntPtr subGroupOfPowerSettingsGuid, IntPtr powerSettingGuid, IntPtr buffer, ref uint bufferSize);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        internal static string? GetActivePowerPlan()
        {
            IntPtr guidPointer = IntPtr.Zero;
            try
            {
                // A nonzero return is treated as failure. On success the API allocates the GUID
                // buffer, which the outer finally releases with LocalFree.
                if (PowerGetActiveScheme(IntPtr.Zero, out guidPointer) != 0 || guidPointer == IntPtr.Zero) return null;
                Guid scheme = Marshal.PtrToStructure<Guid>(guidPointer);
                if (scheme == PowerSaverScheme) return "Power saver";
                uint size = 0;
                // The first call passes no buffer and only asks for the required byte size. The
                // name is then read into a buffer of exactly that size.
                if (PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref size) != 0 || size == 0) return null;
                IntPtr buffer = Marshal.AllocHGlobal((int)size);
                try
                {
                    // The friendly name is read as a null-terminated UTF-16 string. The HGlobal
                    // buffer is freed whether or not the read succeeds.
                    return PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, buffer, ref size) == 0 ? Marshal.PtrToStringUni(buffer) : null;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                AppLogger.Warning("Power plan", ex.Message);
                return null;
            }
            finally { if (guidPointer != IntPtr.Zero) LocalFree(guidPointer); }
        }

        private static List<(string Name, long MB)> TopMemoryApps(int count)
        {
            // Working sets are summed per process name, ignoring case. For example, three
            // processes named "chrome" using 300, 200 and 100 MB become one 600 MB entry.
            Dictionary<string, long> totals = new(StringComparer.OrdinalIgnoreCase);
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            using (process)
            {
                try
                {
                    // Process 0 is skipped. A process that exits or denies access while being read
                    // throws one of the caught exceptions and is ignored.
                    if (process.Id == 0 || string.IsNullOrEmpty(process.ProcessName)) continue;
                    totals[process.ProcessName] = totals.GetValueOrDefault(process.ProcessName) + process.WorkingSet64;
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            // The Idle and Memory Compression entries are excluded before ranking. Bytes are
            // converted to whole megabytes by integer division.
            return totals.Where(x => !x.Key.Equals("Idle", StringComparison.OrdinalIgnoreCase) && !x.Key.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.Value).Take(count).Select(x => (x.Key, x.Value / 1024 / 1024)).ToList();
        }

        /// <summary>
        /// The mere existence of either registry key means a restart is pending. If one key cannot
        /// be opened because of access rights, the next key is still tried.
        /// </summary>
        private static bool IsRestartPending()
        {
            string[] keys = ["SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending"];
            foreach (string key in keys)
                try
                {
                    using var found = Registry.LocalMachine.OpenSubKey(key);
                    if (found is not null) return true;
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { }
            return false;
        }

        internal static List<string> ReadEnabledStartupItems()
        {
            List<string> names = [];
            // Each Run key is paired with the StartupApproved subkey name that records its enabled
            // state: "Run" for the native view and "Run32" for the WOW6432Node view.
            foreach (var (path, approvalKey, hive) in new (string path, string approvalKey, RegistryKey hive)[]
            {
                ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "Run", Registry.CurrentUser),
                ("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", "Run32", Registry.CurrentUser),
                ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "Run", Registry.LocalMachine),
                ("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", "Run32", Registry.LocalMachine)
            })
            {
                // Registry and folder errors in this method are not caught here. They reach the
                // caller, where AuditAsync logs them and omits the startup item.
                using var key = hive.OpenSubKey(path);
                if (key is null) continue;
                // Unnamed values are skipped, so the key's default value is never counted as an
                // app.
                foreach (string name in key.GetValueNames().Where(n => !string.IsNullOrEmpty(n)))
                    if (!IsDisabled(hive, approvalKey, name)) names.Add(name);
            }
            string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            string commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            foreach (var (folder, hive) in new (string folder, RegistryKey hive)[]
            {
                (startup, Registry.CurrentUser),
                (commonStartup, Registry.LocalMachine)
            })
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                foreach (string file in Directory.EnumerateFiles(folder))
                {
                    string name = Path.GetFileName(file);
                    // The file's full name, including its extension, is looked up under
                    // StartupApproved\StartupFolder, but the extension is removed for display.
                    if (!name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) && !IsDisabled(hive, "StartupFolder", name))
                        names.Add(Path.GetFileNameWithoutExtension(file));
                }
            }
            // Duplicates are removed ignoring case, so an app registered both in a Run key and in
            // a startup folder counts once.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// A missing key, a missing value, a non-binary value or an access error all count as
        /// enabled. Only a binary value whose first byte passes IsDisabledFlag disables an entry.
        /// </summary>
        private static bool IsDisabled(RegistryKey hive, string approvedKey, string name)
        {
            try
            {
                using var key = hive.OpenSubKey($"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\{approvedKey}");
                byte[]? value = key?.GetValue(name) as byte[];
                return value is not null && value.Length > 0 && IsDisabledFlag(value[0]);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// For example, a first byte of 0x03 reads as disabled, and 0x02 or 0x06 read as enabled.
        /// </summary>
        internal static bool IsDisabledFlag(byte first)
            => (first & 0x01) == 0x01; // Windows: odd first byte = disabled, even = enabled
    }
}
