/*
 * Takes and restores snapshots of the system settings the app changes, each in a timestamp-named
 * folder under the local application data backups directory. CreateAsync does several things: it
 * exports each listed registry key to a numbered .reg file, records the start types of the listed
 * services and the states of the listed scheduled tasks as name;value lines, copies hosts and the
 * app settings file, exports the active power scheme, the hibernate flag and the BCD store, then
 * writes manifest.json and prunes old folders. List reads those manifests for display.
 * RestoreAsync reads the same files back and returns per-part counts and flags. Each part sits in
 * its own try block, so one failure does not stop the others.
 */
using System.IO;
using System.Text.Json;

namespace IxleRen.Services;

public static class TweakBackupService
{
    /// <summary>
    /// Number of snapshot folders kept. PruneOldSnapshots deletes any beyond this count after each
    /// CreateAsync, ordering by folder name, which for the yyyyMMdd-HHmmss names is chronological.
    /// </summary>
    public const int MaxSnapshots = 10;

    /// <summary>
    /// Снимок полностью меняемой «зоны»: ключи реестра, службы, задачи планировщика, файл hosts,
    /// активная схема электропитания, загрузочное хранилище (BCD) и настройки приложения.
    /// </summary>
    private static string DataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "G-Score");

    /// <summary>
    /// Each subfolder here is one snapshot; its folder name is the snapshot name that RestoreAsync
    /// and Delete take.
    /// </summary>
    public static string BackupsFolder => Path.Combine(DataRoot, "backups");

    /// <summary>
    /// Copied into a snapshot as settings.json by CreateAsync and overwritten from that copy by
    /// RestoreAsync.
    /// </summary>
    private static string SettingsPath => Path.Combine(DataRoot, "settings.json");

    /// <summary>
    /// Resolved under the System folder, so the path follows the Windows directory rather than a
    /// fixed drive.
    /// </summary>
    private static string HostsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    // Зоны, которые приложение задевает напрямую
    private static readonly (string Hive, string Path)[] RegistryKeys =
    {
        // Конфиденциальность и телеметрия — Windows Privacy Policies, оптимизация, сетевой стек
        ("HKCU", @"Control Panel\Accessibility\StickyKeys"),
        ("HKCU", @"Control Panel\Desktop"),
        ("HKCU", @"Software\Microsoft\GameBar"),
        ("HKCU", @"Software\Microsoft\Siuf\Rules"),
        ("HKCU", @"Software\Microsoft\Windows\DWM"),
        ("HKCU", @"Software\Microsoft\Windows\Windows Error Reporting"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\CloudStore"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\GameDVR"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Privacy"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Run"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"),

        ("HKLM", @"SOFTWARE\Policies\Microsoft"),
        ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies"),
        ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer"),
        ("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile"),
        ("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Control\DeviceGuard"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Control\Power"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Services\WinSock2\Parameters"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Services\DiagTrack"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Services\dmwappushservice"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Services\SysMain"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Services\UsoSvc"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Services\WaaSMedicSvc"),
        ("HKLM", @"SYSTEM\CurrentControlSet\Services\wuauserv"),
    };

    /// <summary>
    /// Names passed to Get-Service. Missing ones are skipped silently, so the recorded service
    /// count can be below this array's length.
    /// </summary>
    private static readonly string[] Services =
        { "DiagTrack", "dmwappushservice", "SysMain", "UsoSvc", "WaaSMedicSvc", "wuauserv" };

    /// <summary>
    /// Full task paths. CreateAsync splits each at the last backslash into a folder path and a task
    /// name for Get-ScheduledTask.
    /// </summary>
    private static readonly string[] ScheduledTasks = new[]
    {
        "\\Microsoft\\Windows\\Application Experience\\Microsoft Compatibility Appraiser",
        "\\Microsoft\\Windows\\Device Information\\Device",
    };

    /// <summary>
    /// Builds one entry per snapshot folder, sorted newest first by Created. A folder without
    /// manifest.json still appears, with zero counts and its directory creation time. A manifest
    /// that fails to parse is logged, and its folder keeps the same defaults. If enumerating the
    /// backups folder itself fails, whatever was collected so far is returned.
    /// </summary>
    public static IReadOnlyList<SnapshotInfo> List()
    {
        var list = new List<SnapshotInfo>();
        try
        {
            if (!Directory.Exists(BackupsFolder)) return list;
            foreach (var dir in Directory.GetDirectories(BackupsFolder))
            {
                var name = Path.GetFileName(dir);
                var info = new SnapshotInfo(name, dir, Directory.GetCreationTime(dir), 0, 0, 0, false, false, false);
                try
                {
                    var manifest = Path.Combine(dir, "manifest.json");
                    if (File.Exists(manifest))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                        var root = doc.RootElement;
                        // Created falls back to the folder creation time when the property is
                        // missing or is not a parseable date.
                        var created = root.TryGetProperty("Created", out var c) && c.TryGetDateTime(out var dt)
                            ? dt : info.Created;
                        // The manifest stores the saved key names themselves, so the count is the
                        // array length rather than a number field.
                        var keys = root.TryGetProperty("Keys", out var k) && k.ValueKind == JsonValueKind.Array
                            ? k.GetArrayLength() : 0;
                        // ReadInt and ReadBool give 0 or false for absent or wrongly typed
                        // properties, so a manifest lacking a field still loads.
                        info = info with
                        {
                            Created = created,
                            KeyCount = keys,
                            ServiceCount = ReadInt(root, "Services"),
                            TaskCount = ReadInt(root, "Tasks"),
                            HasHosts = ReadBool(root, "Hosts"),
                            HasPower = ReadBool(root, "Power"),
                            HasBcd = ReadBool(root, "Bcd"),
                        };
                    }
                }
                catch (Exception ex) { AppLogger.Warn("Backup", $"Damaged manifest in {dir}: {ex.Message}"); }
                list.Add(info);
            }
        }
        catch { }
        list.Sort((a, b) => b.Created.CompareTo(a.Created));
        return list;
    }

    public static async Task<string> CreateAsync()
    {
        Directory.CreateDirectory(BackupsFolder);

        // The fixed-width, year-first format makes name order equal time order, and
        // PruneOldSnapshots relies on that.
        var name = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var dir = Path.Combine(BackupsFolder, name);
        Directory.CreateDirectory(dir);

        // 1. Реестр: каждый ключ — в собственный .reg, чтобы один недоступный не лишал остальных.
        var keysSaved = new List<string>();
        for (var i = 0; i < RegistryKeys.Length; i++)
        {
            var (hive, path) = RegistryKeys[i];
            var file = Path.Combine(dir, $"key{i:D2}.reg");
            try
            {
                // /y overwrites without prompting. A key counts as saved only if reg.exe exits 0
                // and the file exists, and only saved keys go into the manifest.
                var (code, _, _) = await CommandRunner.RunProcessAsync("reg.exe", $"export \"{hive}\\{path}\" \"{file}\" /y");
                if (code == 0 && File.Exists(file)) keysSaved.Add($"{hive}\\{path}");
            }
            catch { /* ключ может отсутствовать — это норма */ }
        }

        // 2. Службы
        var serviceCount = 0;
        try
        {
            // Produces a comma-separated list of single-quoted names for the PowerShell -Name
            // argument.
            var names = string.Join(",", Services.Select(s => "'" + s + "'"));
            var (_, output, _) = await CommandRunner.RunPowerShellAsync(
                $"Get-Service -Name {names} -ErrorAction SilentlyContinue | " +
                "ForEach-Object { Write-Output ($_.Name + ';' + $_.StartType) }");
            // Keeping only lines that contain ';' drops blank lines and any other output. Each
            // kept line is Name;StartType, the format RestoreAsync parses back, and services.txt
            // is written only when at least one line remains.
            var lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.Contains(';')).ToList();
            if (lines.Count > 0)
            {
                File.WriteAllLines(Path.Combine(dir, "services.txt"), lines);
                serviceCount = lines.Count;
            }
        }
        catch { }

        // 3. Задачи планировщика
        var taskCount = 0;
        try
        {
            var list = string.Join(", ", ScheduledTasks.Select(t =>
            {
                // The path keeps its trailing backslash. For the first entry this gives the path
                // \Microsoft\Windows\Application Experience\ and the name Microsoft Compatibility
                // Appraiser. Doubling single quotes keeps each part a valid PowerShell
                // single-quoted string.
                var i = t.LastIndexOf('\\');
                var path = t[..(i + 1)].Replace("'", "''");
                var taskName = t[(i + 1)..].Replace("'", "''");
                return $"@('{path}','{taskName}')";
            }));
            // Each task found is printed as its full path followed by ;State, and missing tasks
            // print nothing, so taskCount counts only existing tasks.
            var cmd = "$list = @(" + list + "); foreach ($item in $list) { " +
                      "$t = Get-ScheduledTask -TaskPath $item[0] -TaskName $item[1] -ErrorAction SilentlyContinue; " +
                      "if ($null -ne $t) { Write-Output ($item[0] + $item[1] + ';' + $t.State) } }";
            var (_, output, _) = await CommandRunner.RunPowerShellAsync(cmd);
            var lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.Contains(';')).ToList();
            if (lines.Count > 0)
            {
                File.WriteAllLines(Path.Combine(dir, "tasks.txt"), lines);
                taskCount = lines.Count;
            }
        }
        catch { }

        // 4. hosts
        var hasHosts = false;
        try
        {
            if (File.Exists(HostsPath))
            {
                File.Copy(HostsPath, Path.Combine(dir, "hosts.bak"), true);
                hasHosts = true;
            }
        }
        catch { }

        // 5. Электропитание: активная схема и режим сна.
        var hasPower = false;
        try
        {
            // The script prints two things. First comes the scheme GUID from the powercfg line
            // marked with '*', or an empty line if there is no match. Then comes hib= with the
            // HibernateEnabled registry value, which defaults to 1 when that value is absent.
            var (_, activeOut, _) = await CommandRunner.RunPowerShellAsync(@"
$active = powercfg /list | Where-Object { $_ -match '\*' } | Select-Object -First 1
if ($active -match '([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})') { Write-Output $matches[1] } else { Write-Output '' }
$hib = (Get-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Power' -Name 'HibernateEnabled' -ErrorAction SilentlyContinue).HibernateEnabled
if ($null -eq $hib) { $hib = 1 }
Write-Output ('hib=' + $hib)
");
            var lines = activeOut.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // Empty lines were dropped above, so when no GUID matched there is no non-hib line,
            // guid is null and the export is skipped.
            var guid = lines.FirstOrDefault(l => !l.StartsWith("hib="));
            // [4..] strips the 'hib=' prefix. Without that line the value defaults to "1".
            var hibStr = (lines.FirstOrDefault(l => l.StartsWith("hib="))?[4..]) ?? "1";
            if (!string.IsNullOrWhiteSpace(guid))
            {
                var pow = Path.Combine(dir, "power.pow");
                await CommandRunner.RunProcessAsync("powercfg.exe", $"/export \"{pow}\" {guid}");
                // Success is judged by the exported file existing, not by the exit code. power.txt
                // holds the GUID on its first line and the hib= line after it, which is the layout
                // RestoreAsync reads.
                if (File.Exists(pow))
                {
                    File.WriteAllLines(Path.Combine(dir, "power.txt"), new[] { guid, $"hib={hibStr}" });
                    hasPower = true;
                }
            }
        }
        catch { }

        // 6. BCD — экспорт целиком (можно вернуть через bcdedit /import).
        var hasBcd = false;
        try
        {
            var bcd = Path.Combine(dir, "bcd.dat");
            // The whole store goes into one file. hasBcd needs both exit code 0 and the file to
            // exist.
            var (code, _, _) = await CommandRunner.RunProcessAsync("bcdedit.exe", $"/export \"{bcd}\"");
            hasBcd = code == 0 && File.Exists(bcd);
        }
        catch { }

        // 7. Настройки приложения
        try
        {
            // The settings copy is not recorded in the manifest. RestoreAsync detects it only by
            // the file being present.
            if (File.Exists(SettingsPath)) File.Copy(SettingsPath, Path.Combine(dir, "settings.json"), true);
        }
        catch { }

        // Written after every capture step has run. Its flags and counts record only the parts
        // that produced files.
        var manifest = new Manifest
        {
            Name = name,
            Created = DateTime.Now,
            Keys = keysSaved,
            Services = serviceCount,
            Tasks = taskCount,
            Hosts = hasHosts,
            Power = hasPower,
            Bcd = hasBcd,
        };
        File.WriteAllText(Path.Combine(dir, "manifest.json"),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        // Pruning runs after the new folder exists, so the new snapshot counts toward MaxSnapshots
        // and the oldest names are the ones removed.
        PruneOldSnapshots();
        return name;
    }

    /// <summary>
    /// Replays a snapshot in this order: registry, hosts, services, tasks, power, BCD, then app
    /// settings. It reads the snapshot files directly rather than the manifest, so any part whose
    /// file is present is restored. Each part's failure is caught so the others still run, and the
    /// result reports only successes. Throws DirectoryNotFoundException when the folder does not
    /// exist.
    /// </summary>
    public static async Task<RestoreResult> RestoreAsync(string name)
    {
        var dir = Path.Combine(BackupsFolder, name);
        if (!Directory.Exists(dir)) throw new DirectoryNotFoundException(LocalizationService.T("Снимок не найден: ") + name);

        var keys = 0;
        // Ordinal file-name order matches the key00, key01, … export order.
        foreach (var file in Directory.GetFiles(dir, "key*.reg").OrderBy(f => f))
        {
            try
            {
                // An import only merges, so the key is deleted first: values and subkeys added
                // since the snapshot would otherwise stay. The first [..] line names the key.
                var key = File.ReadLines(file).FirstOrDefault(l => l.StartsWith('['))?.Trim().Trim('[', ']');
                if (!string.IsNullOrEmpty(key)) await CommandRunner.RunProcessAsync("reg.exe", $"delete \"{key}\" /f");
                var (code, _, _) = await CommandRunner.RunProcessAsync("reg.exe", $"import \"{file}\"");
                // Only the import's exit code counts. The delete's result is ignored, so a failed
                // delete still lets the import merge.
                if (code == 0) keys++;
            }
            catch { }
        }

        var hosts = false;
        try
        {
            var hostsBak = Path.Combine(dir, "hosts.bak");
            if (File.Exists(hostsBak))
            {
                File.Copy(hostsBak, HostsPath, true);
                hosts = true;
            }
        }
        catch { }

        var services = 0;
        var servicesFile = Path.Combine(dir, "services.txt");
        if (File.Exists(servicesFile))
        {
            foreach (var line in File.ReadAllLines(servicesFile))
            {
                var parts = line.Split(';');
                if (parts.Length < 2) continue;
                var svc = parts[0].Trim();
                // Maps Get-Service StartType names to sc.exe start= values; for example, Manual
                // becomes demand. Any other value maps to null and the line is skipped without
                // counting.
                var mode = parts[1].Trim().ToLowerInvariant() switch
                {
                    "automatic" => "auto",
                    "manual" => "demand",
                    "disabled" => "disabled",
                    "boot" => "boot",
                    "system" => "system",
                    _ => null
                };
                if (mode == null) continue;
                try
                {
                    // sc.exe expects the space after start=. svc is passed unquoted, which suits
                    // the space-free service names recorded here.
                    var (code, _, _) = await CommandRunner.RunProcessAsync("sc.exe", $"config {svc} start= {mode}");
                    if (code == 0) services++;
                }
                catch (Exception ex) { AppLogger.Warn("Backup", $"Failed to restore service '{svc}': {ex.Message}"); }
            }
        }

        var tasks = 0;
        var tasksFile = Path.Combine(dir, "tasks.txt");
        if (File.Exists(tasksFile))
        {
            foreach (var line in File.ReadAllLines(tasksFile))
            {
                // Splitting at the last ';' keeps any ';' inside the task path. A line with no
                // ';', or one starting with ';', is skipped.
                var splitIndex = line.LastIndexOf(';');
                if (splitIndex <= 0) continue;
                var taskName = line[..splitIndex].Trim();
                // Any state other than Disabled, such as Ready or Running, leads to /Enable.
                var wasDisabled = line[(splitIndex + 1)..].Trim().Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                try
                {
                    var (code, _, _) = await CommandRunner.RunProcessAsync("schtasks.exe",
                        $"/Change /TN \"{taskName}\" {(wasDisabled ? "/Disable" : "/Enable")}");
                    if (code == 0) tasks++;
                }
                catch (Exception ex) { AppLogger.Warn("Backup", $"Failed to restore task '{taskName}': {ex.Message}"); }
            }
        }

        // Схема питания и режим сна — вместе, чтобы «ультимейт» не остался при выключенном сне.
        var power = false;
        try
        {
            var pow = Path.Combine(dir, "power.pow");
            var powerFile = Path.Combine(dir, "power.txt");
            if (File.Exists(pow) && File.Exists(powerFile))
            {
                var lines = File.ReadAllLines(powerFile);
                var guid = lines.FirstOrDefault()?.Trim();
                if (!string.IsNullOrWhiteSpace(guid))
                {
                    // An import over an existing identifier fails and the active scheme cannot be
                    // deleted. So the saved scheme is first imported as a copy and made active,
                    // the old scheme is deleted and imported again under its own identifier, and
                    // the copy is removed. Only the /setactive exit code sets the power flag.
                    var (_, imported, _) = await CommandRunner.RunProcessAsync("powercfg.exe", $"/import \"{pow}\"");
                    // The GUID assigned to the imported copy is taken from powercfg's output. If
                    // none is found, the swap is skipped and only the final /setactive on the
                    // saved GUID is tried.
                    var copy = System.Text.RegularExpressions.Regex.Match(imported, "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}").Value;
                    if (copy.Length > 0)
                    {
                        await CommandRunner.RunProcessAsync("powercfg.exe", $"/setactive {copy}");
                        await CommandRunner.RunProcessAsync("powercfg.exe", $"/delete {guid}");
                        await CommandRunner.RunProcessAsync("powercfg.exe", $"/import \"{pow}\" {guid}");
                    }
                    var (c, _, _) = await CommandRunner.RunProcessAsync("powercfg.exe", $"/setactive {guid}");
                    power = c == 0;
                    // The copy is deleted only once the original is active again, because the
                    // active scheme cannot be deleted.
                    if (power && copy.Length > 0) await CommandRunner.RunProcessAsync("powercfg.exe", $"/delete {copy}");
                }

                // Hibernate is applied even when the scheme restore failed. Any value other than
                // "1" or "0", or a missing line, leaves it unchanged.
                var hibStr = lines.FirstOrDefault(l => l.StartsWith("hib="))?[4..];
                if (hibStr == "1") await CommandRunner.RunProcessAsync("powercfg.exe", "/h on");
                else if (hibStr == "0") await CommandRunner.RunProcessAsync("powercfg.exe", "/h off");
            }
        }
        catch { }

        var bcd = false;
        try
        {
            var bcdFile = Path.Combine(dir, "bcd.dat");
            if (File.Exists(bcdFile))
            {
                // bcd reports the import's exit code and stays false when no bcd.dat was saved.
                var (code, _, _) = await CommandRunner.RunProcessAsync("bcdedit.exe", $"/import \"{bcdFile}\"");
                bcd = code == 0;
            }
        }
        catch { }

        var settings = false;
        try
        {
            var settingsBak = Path.Combine(dir, "settings.json");
            if (File.Exists(settingsBak))
            {
                // Overwrites the live settings file. settings becomes true only after the copy
                // succeeds.
                File.Copy(settingsBak, SettingsPath, true);
                settings = true;
            }
        }
        catch { }

        return new RestoreResult(keys, services, tasks, hosts, power, bcd, settings);
    }

    /// <summary>
    /// Removes the snapshot folder and everything in it. A name with no matching folder does
    /// nothing.
    /// </summary>
    public static void Delete(string name)
    {
        var dir = Path.Combine(BackupsFolder, name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>
    /// Keeps the MaxSnapshots folders with the greatest names and deletes the rest. Any exception
    /// ends pruning silently, so later old folders stay in place.
    /// </summary>
    private static void PruneOldSnapshots()
    {
        try
        {
            var all = Directory.GetDirectories(BackupsFolder)
                .OrderByDescending(d => Path.GetFileName(d))
                .ToList();
            foreach (var old in all.Skip(MaxSnapshots))
            {
                Directory.Delete(old, true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns 0 when the property is missing or not a number. A number outside int range makes
    /// GetInt32 throw, and List's catch then logs the manifest as damaged.
    /// </summary>
    private static int ReadInt(JsonElement root, string name)
        => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;

    /// <summary>
    /// Only a literal JSON true counts; false, a missing property or any other kind gives false.
    /// </summary>
    private static bool ReadBool(JsonElement root, string name)
        => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Display data built by List. Counts and flags stay zero or false when the manifest is missing
    /// or damaged.
    /// </summary>
    public sealed record SnapshotInfo(
        string Name, string Folder, DateTime Created,
        int KeyCount, int ServiceCount, int TaskCount,
        bool HasHosts, bool HasPower, bool HasBcd);

    /// <summary>
    /// Returned by RestoreAsync. Counts are successful operations, not items attempted.
    /// </summary>
    public sealed record RestoreResult(
        int Keys, int Services, int Tasks, bool Hosts, bool Power, bool Bcd, bool Settings);

    /// <summary>
    /// Serialized with default property names, which are the names List reads back: Created, Keys,
    /// Services, Tasks, Hosts, Power and Bcd.
    /// </summary>
    private sealed class Manifest
    {
        public string Name { get; set; } = string.Empty;
        public DateTime Created { get; set; }
        public List<string> Keys { get; set; } = new();
        public int Services { get; set; }
        public int Tasks { get; set; }
        public bool Hosts { get; set; }
        public bool Power { get; set; }
        public bool Bcd { get; set; }
    }
}
