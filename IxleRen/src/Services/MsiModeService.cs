/*
 * Lists PCI display and network adapters found through WMI, reads each one's interrupt settings
 * from its Enum registry key, and writes those settings back. GetDevicesAsync runs both queries on
 * a worker thread, CollectPciDevices filters and de-duplicates the results, and
 * ReadDeviceFromRegistry turns each key into an MsiDeviceInfo. ApplyDeviceSettingsAsync writes to
 * the same subkeys and values that the reader decodes, so a value written there reads back the
 * same way. PriorityLabel and GetAffinityPresets supply localized text and mask choices for
 * picking those values.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IxleRen.Services
{
    public static class MsiModeService
    {
        /// <summary>
        /// Values match the DevicePriority DWORD; the reader accepts only 0 to 3 and falls back to
        /// Default for anything else.
        /// </summary>
        public enum InterruptPriority
        {
            Default = 0,
            Low = 1,
            Normal = 2,
            High = 3
        }

        public sealed class MsiDeviceInfo
        {
            public required string PnpDeviceId { get; init; }
            public required string Name { get; init; }
            public required string Category { get; init; } // "GPU" / "Network"
            public bool MsiSupported { get; set; }
            public InterruptPriority Priority { get; set; }
            /// <summary>
            /// Bit n set means logical CPU n. A value of 0 means no processors are specified, and
            /// the writer removes the policy values when it gets 0.
            /// </summary>
            public ulong AffinityMask { get; set; }
            public bool HasInterruptManagementKey { get; init; }

            public string RegistryPath => "HKLM\\SYSTEM\\CurrentControlSet\\Enum\\" + PnpDeviceId + "\\Device Parameters\\Interrupt Management";
        }

        // --- Read -----------------------------------------------------------

        public static Task<List<MsiDeviceInfo>> GetDevicesAsync()
        {
            return Task.Run(() =>
            {
                var result = new List<MsiDeviceInfo>();
                // Both queries share this set, so a device returned by both is listed once, under
                // GPU because that query runs first. Case is ignored when comparing IDs.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                CollectPciDevices("SELECT Name, PNPDeviceID FROM Win32_VideoController", "GPU", seen, result);
                CollectPciDevices("SELECT Name, PNPDeviceID FROM Win32_NetworkAdapter WHERE PNPDeviceID LIKE 'PCI%'", "Network", seen, result);

                return result;
            });
        }

        private static void CollectPciDevices(string wql, string category, HashSet<string> seen, List<MsiDeviceInfo> result)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(wql);
                using var collection = searcher.Get();
                foreach (ManagementObject device in collection)
                {
                    using (device)
                    {
                        var pnp = (device["PNPDeviceID"]?.ToString() ?? "").Trim();
                        var name = (device["Name"]?.ToString() ?? "").Trim();
                        // Skips devices whose ID is not PCI, since the video query has no PCI
                        // filter, and skips empty IDs. A repeated ID makes Add return false and is
                        // dropped.
                        if (!pnp.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!seen.Add(pnp)) continue;

                        // Uses the PNP ID as the display name when WMI gives no name.
                        result.Add(ReadDeviceFromRegistry(pnp, string.IsNullOrWhiteSpace(name) ? pnp : name, category));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure ends only this query. Devices added before the failure stay in the
                // result, and the other query still runs.
                AppLogger.Warn("MsiMode", "WMI query failed for " + category + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Always returns an object. A missing key or a read error leaves the defaults: no MSI,
        /// Default priority and a zero mask.
        /// </summary>
        private static MsiDeviceInfo ReadDeviceFromRegistry(string pnpDeviceId, string name, string category)
        {
            var subKey = @"SYSTEM\CurrentControlSet\Enum\" + pnpDeviceId + @"\Device Parameters\Interrupt Management";
            bool msi = false;
            var priority = InterruptPriority.Default;
            ulong affinity = 0;
            bool hasKey = false;

            try
            {
                using var imKey = Registry.LocalMachine.OpenSubKey(subKey, writable: false);
                if (imKey != null)
                {
                    // Set as soon as the Interrupt Management key exists, even if neither subkey
                    // does.
                    hasKey = true;

                    using (var msiKey = imKey.OpenSubKey(@"MessageSignaledInterruptProperties", writable: false))
                    {
                        // Only a DWORD equal to 1 counts as supported. A value of 0, a missing
                        // value or a value of another type all read as unsupported.
                        if (msiKey?.GetValue("MSISupported") is int v && v == 1)
                            msi = true;
                    }

                    using (var affKey = imKey.OpenSubKey(@"Affinity Policy", writable: false))
                    {
                        if (affKey != null)
                        {
                            if (affKey.GetValue("DevicePriority") is int priInt && priInt >= 0 && priInt <= 3)
                                priority = (InterruptPriority)priInt;

                            // The mask is read only when the policy is 4. An AssignmentSetOverride
                            // stored with any other policy reads as 0.
                            if (affKey.GetValue("DevicePolicy") is int policy && policy == 4)
                            {
                                if (affKey.GetValue("AssignmentSetOverride") is byte[] mask && mask.Length > 0)
                                {
                                    // Builds the mask from at most 8 bytes, low byte first. For
                                    // example, bytes {0x04, 0x01} give 0x04 | 0x01 << 8 = 0x104,
                                    // which means CPUs 2 and 8.
                                    for (int i = 0; i < Math.Min(mask.Length, 8); i++)
                                        affinity |= (ulong)mask[i] << (i * 8);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("MsiMode", "Registry read failed for " + pnpDeviceId + ": " + ex.Message);
            }

            return new MsiDeviceInfo
            {
                PnpDeviceId = pnpDeviceId,
                Name = name,
                Category = category,
                MsiSupported = msi,
                Priority = priority,
                AffinityMask = affinity,
                HasInterruptManagementKey = hasKey,
            };
        }

        // --- Write ----------------------------------------------------------

        public static Task ApplyDeviceSettingsAsync(
            string pnpDeviceId,
            bool msiEnabled,
            InterruptPriority priority,
            ulong affinityMask = 0)
        {
            // This check runs before Task.Run, so a bad ID throws straight to the caller instead
            // of faulting the returned task.
            if (string.IsNullOrWhiteSpace(pnpDeviceId) || !pnpDeviceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Некорректный идентификатор PCI-устройства.");

            // Nothing in this body catches, so registry errors fault the returned task. Because
            // MSISupported is written first, a later failure leaves the MSI change in place.
            return Task.Run(() =>
            {
                // MSI supported flag — 0 или 1.
                var msiPath = @"SYSTEM\CurrentControlSet\Enum\" + pnpDeviceId + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
                // Opens the existing key or creates it along with any missing parent keys. The
                // throw covers the case where both calls return null.
                using (var msiKey = Registry.LocalMachine.OpenSubKey(msiPath, writable: true)
                                  ?? Registry.LocalMachine.CreateSubKey(msiPath, writable: true)
                                  ?? throw new InvalidOperationException(@"Не удалось открыть ветку HKLM\" + msiPath + "."))
                {
                    msiKey.SetValue("MSISupported", msiEnabled ? 1 : 0, RegistryValueKind.DWord);
                }

                // Приоритет и мягкий аффинитет — ветка Affinity Policy.
                var affPath = @"SYSTEM\CurrentControlSet\Enum\" + pnpDeviceId + @"\Device Parameters\Interrupt Management\Affinity Policy";
                // Default priority with no mask means no overrides. The values are removed only if
                // the key already exists, and the key is never created in this case.
                if (priority == InterruptPriority.Default && affinityMask == 0)
                {
                    // Возвращаем чистое состояние: удаляем только наши значения, не саму ветку.
                    using (var affKeyClean = Registry.LocalMachine.OpenSubKey(affPath, writable: true))
                    {
                        affKeyClean?.DeleteValue("DevicePriority", throwOnMissingValue: false);
                        affKeyClean?.DeleteValue("DevicePolicy", throwOnMissingValue: false);
                        affKeyClean?.DeleteValue("AssignmentSetOverride", throwOnMissingValue: false);
                    }
                    return;
                }

                using (var affKey = Registry.LocalMachine.OpenSubKey(affPath, writable: true)
                                  ?? Registry.LocalMachine.CreateSubKey(affPath, writable: true)
                                  ?? throw new InvalidOperationException(@"Не удалось открыть ветку HKLM\" + affPath + "."))
                {
                    // Default is stored as the absence of the value rather than as 0, which
                    // matches the reader's fallback when the value is missing.
                    if (priority == InterruptPriority.Default)
                        affKey.DeleteValue("DevicePriority", throwOnMissingValue: false);
                    else
                        affKey.SetValue("DevicePriority", (int)priority, RegistryValueKind.DWord);

                    if (affinityMask == 0)
                    {
                        affKey.DeleteValue("DevicePolicy", throwOnMissingValue: false);
                        affKey.DeleteValue("AssignmentSetOverride", throwOnMissingValue: false);
                    }
                    else
                    {
                        affKey.SetValue("DevicePolicy", 4, RegistryValueKind.DWord); // IrqPolicySpecifiedProcessors
                        // BitConverter produces 8 bytes in machine byte order. On little-endian
                        // hardware that is low byte first, the same order the reader uses to
                        // rebuild the mask.
                        affKey.SetValue("AssignmentSetOverride", BitConverter.GetBytes(affinityMask), RegistryValueKind.Binary);
                    }
                }
            });
        }

        public static string PriorityLabel(InterruptPriority priority) => priority switch
        {
            InterruptPriority.Low => LocalizationService.T("Низкий"),
            InterruptPriority.Normal => LocalizationService.T("Обычный"),
            InterruptPriority.High => LocalizationService.T("Высокий"),
            _ => LocalizationService.T("По умолчанию"),
        };
        
        public sealed record AffinityOption(ulong Mask, string Label)
        {
            public override string ToString() => Label;
        }

        public static List<AffinityOption> GetAffinityPresets()
        {
            int cores = Math.Clamp(Environment.ProcessorCount, 1, 64);
            // In C# a shift of 1UL by 64 acts as a shift by 0, so 64 cores take MaxValue directly.
            // With 6 cores, all = (1 << 6) - 1 = 0x3F.
            ulong all = cores >= 64 ? ulong.MaxValue : (1UL << cores) - 1UL;

            var list = new List<AffinityOption>
            {
                new AffinityOption(0UL, LocalizationService.T("Авто (любое ядро)"))
            };

            // Only offered from 3 cores up. With 2 cores, all & ~1 gives 0b10, which would
            // duplicate the single CPU 1 entry.
            if (cores >= 3)
            {
                list.Add(new AffinityOption(all & ~1UL, LocalizationService.T("Кроме CPU 0")));
            }

            int step = cores >= 8 ? 2 : 1;
            // Adds single CPUs starting at CPU step, never CPU 0, with at most 8 entries in total.
            // With 8 cores, step 2 adds CPU 2, 4 and 6 for 5 options. With 16 cores, the loop
            // stops after CPU 12 once the list reaches 8.
            for (int i = step; i < cores && list.Count < 8; i += step)
            {
                ulong m = 1UL << i;
                list.Add(new AffinityOption(m, $"CPU {i}"));
            }

            return list;
        }
    }
}
