/*
 * Reads the Windows product name, build, update revision, display version and edition from the
 * registry once, on first use, and exposes them as static properties. Label properties turn these
 * values into display text and map edition IDs to localized names. Check tests a tweak's minimum
 * and maximum build, Windows 11 and edition limits, and returns a localized reason for the first
 * one that fails. A failed registry read leaves build 0 and empty strings. The version then shows
 * as "Windows —", and Check passes minimum and maximum build limits.
 */
using Microsoft.Win32;

namespace IxleRen.Services;

/// <summary>
/// Информация о текущей сборке/редакции Windows и проверка применимости
/// твика к этой сборке. Используется, чтобы скрывать/дезактивировать твики,
/// привязанные к версии ОС (поддержка всех поколений Windows 10/11).
/// </summary>
public static class WindowsVersionService
{
    public sealed record Availability(bool IsAvailable, string Reason)
    {
        /// <summary>
        /// This is a shared success value with an empty reason. Failures carry a localized message
        /// instead.
        /// </summary>
        public static readonly Availability Ok = new(true, string.Empty);
    }

    /// <summary>
    /// 22000 is the first Windows 11 build, and 22621 is Windows 11 22H2.
    /// </summary>
    public const int Windows11MinBuild = 22000;
    public const int Windows11_22H2Build = 22621;

    /// <summary>
    /// With Lazy's default locking mode, only one thread runs Read, and every property reads the
    /// same tuple afterwards.
    /// </summary>
    private static readonly Lazy<(string ProductName, int Build, int Ubr, string DisplayVersion, string EditionId)> Cached = new(Read);

    public static string ProductName => Cached.Value.ProductName;

    public static int Build => Cached.Value.Build;

    public static int Ubr => Cached.Value.Ubr;

    public static string DisplayVersion => Cached.Value.DisplayVersion;

    public static string EditionId => Cached.Value.EditionId;

    public static bool IsWindows11 => Build >= Windows11MinBuild;

    /// <summary>
    /// An unread build of 0 counts as neither Windows 10 nor Windows 11.
    /// </summary>
    public static bool IsWindows10 => Build > 0 && Build < Windows11MinBuild;

    /// <summary>
    /// Build 22631 with UBR 4169 shows "22631.4169". A UBR of 0 shows just the build.
    /// </summary>
    public static string BuildLabel => Build > 0
        ? (Ubr > 0 ? $"{Build}.{Ubr}" : Build.ToString())
        : "—";

    /// <summary>
    /// For example, "Windows 11 23H2 (22631.4169)". Without a DisplayVersion it reads "Windows 11
    /// 22631.4169".
    /// </summary>
    public static string VersionLabel => $"{BaseLabel()} {DisplayVersionOrBuild()}".Trim();

    public static string EditionLabel
    {
        get
        {
            // An unlisted non-empty ID is shown raw. An empty one, from an unread registry, maps
            // to the unknown label.
            return EditionId switch
            {
                "Core" or "CoreSingleLanguage" or "CoreCountrySpecific" => LocalizationService.T("Домашняя"),
                "Professional" or "ProfessionalN" => LocalizationService.T("Профессиональная"),
                "ProfessionalEducation" or "ProfessionalEducationN" => LocalizationService.T("Профессиональная для образования"),
                "ProfessionalWorkstation" or "ProfessionalWorkstationN" => LocalizationService.T("Профессиональная для рабочих станций"),
                "Enterprise" or "EnterpriseN" => LocalizationService.T("Корпоративная"),
                "EducationN" or "Education" => LocalizationService.T("Для образования"),
                "EnterpriseS" or "IoTEnterpriseS" => LocalizationService.T("Корпоративная LTSC/IoT"),
                "IoTEnterprise" => LocalizationService.T("IoT Корпоративная"),
                "" => LocalizationService.T("Неизвестно"),
                _ => EditionId
            };
        }
    }

    private static string BaseLabel()
    {
        if (Build <= 0)
        {
            return "Windows";
        }

        return IsWindows11 ? "Windows 11" : "Windows 10";
    }

    private static string DisplayVersionOrBuild()
    {
        return string.IsNullOrWhiteSpace(DisplayVersion)
            ? BuildLabel
            : $"{DisplayVersion} ({BuildLabel})";
    }

    public static string DescribeSystem()
    {
        return LocalizationService.TF("Система: {0} · {1}", VersionLabel, EditionLabel);
    }

    public static Availability Check(int minBuild = 0, int maxBuild = 0, bool windows11Only = false, string? requiredEdition = null)
    {
        var versionText = DisplayVersionOrBuild();

        // This check fails when the build is unread as well, since IsWindows11 needs a build of at
        // least 22000.
        if (windows11Only && !IsWindows11)
        {
            return new Availability(false, LocalizationService.TF("Требуется Windows 11 (сборка 22000+), у вас {0}.", versionText));
        }

        // An unread build of 0 passes the minimum check.
        if (minBuild > 0 && Build > 0 && Build < minBuild)
        {
            return new Availability(false, LocalizationService.TF("Требуется сборка Windows {0} или новее, у вас {1}.", minBuild, versionText));
        }

        // maxBuild is inclusive: with maxBuild 19045, build 19045 passes and build 22000 fails. An
        // unread build of 0 passes.
        if (maxBuild > 0 && Build > maxBuild)
        {
            return new Availability(false, LocalizationService.TF("Доступно только до сборки {0}, у вас {1}.", maxBuild, versionText));
        }

        // Prefix match: "Professional" also accepts ProfessionalN, ProfessionalEducation and
        // ProfessionalWorkstation. A higher edition, such as Enterprise or Education for
        // Professional, is accepted too. An unread (empty) edition fails.
        if (!string.IsNullOrWhiteSpace(requiredEdition)
            && !EditionId.StartsWith(requiredEdition, StringComparison.OrdinalIgnoreCase)
            && EditionRank(EditionId) <= EditionRank(requiredEdition))
        {
            // An edition of equal rank but a different prefix fails. For example, Education
            // against a required Enterprise gives 3 <= 3, and Core against Professional gives 1 <=
            // 2.
            return new Availability(false, LocalizationService.TF("Требуется редакция Windows {0} или старше, у вас {1}.", requiredEdition, EditionLabel));
        }

        return Availability.Ok;
    }

    /// <summary>
    /// Home (Core...) is 1, Professional... is 2, Enterprise, Education, IoT Enterprise and Server
    /// editions are 3, and an empty or other edition is 0.
    /// </summary>
    private static int EditionRank(string edition) =>
        edition.StartsWith("Core", StringComparison.OrdinalIgnoreCase) ? 1
        : edition.StartsWith("Professional", StringComparison.OrdinalIgnoreCase) ? 2
        : new[] { "Enterprise", "Education", "IoTEnterprise", "Server" }.Any(e => edition.StartsWith(e, StringComparison.OrdinalIgnoreCase)) ? 3
        : 0;

    /// <summary>
    /// CurrentBuild is the fallback when CurrentBuildNumber is missing or not a number. Any
    /// exception while opening or reading the key is swallowed, and values read before it are kept.
    /// </summary>
    private static (string ProductName, int Build, int Ubr, string DisplayVersion, string EditionId) Read()
    {
        string productName = string.Empty;
        string displayVersion = string.Empty;
        string editionId = string.Empty;
        int build = 0;
        int ubr = 0;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key != null)
            {
                productName = key.GetValue("ProductName")?.ToString() ?? string.Empty;
                editionId = key.GetValue("EditionID")?.ToString() ?? string.Empty;
                displayVersion = key.GetValue("DisplayVersion")?.ToString() ?? string.Empty;
                build = ParseNumber(key.GetValue("CurrentBuildNumber")?.ToString());
                if (build <= 0)
                {
                    build = ParseNumber(key.GetValue("CurrentBuild")?.ToString());
                }

                ubr = ParseNumber(key.GetValue("UBR")?.ToString());
            }
        }
        catch
        {
        }

        return (productName, build, ubr, displayVersion, editionId);
    }

    private static int ParseNumber(string? value)
    {
        // Null or non-numeric text gives 0, which every caller in this class treats as unknown.
        return int.TryParse(value, out var n) ? n : 0;
    }
}
