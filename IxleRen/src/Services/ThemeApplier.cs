/*
 * Switches the app's look between named colour themes and two UI styles by writing brushes, corner
 * radii and implicit control styles into the application resources. Apply normalizes a theme id,
 * picks that theme's palette, writes the App.* brushes, derives the glass and primary-button
 * brushes from them, then re-themes WPF-UI controls through the library theme, its accent and a
 * merged override dictionary. ApplyUiStyle changes only style-dependent resources and rebuilds the
 * glass brushes. ApplyFromSavedSettings stores the saved style before calling Apply, then calls
 * ApplyUiStyle, so the first glass pass already uses the saved style. Two static events report
 * each change after all resources are written.
 */
using System.Windows;
using System.Windows.Media;

namespace IxleRen.Services;

// Applies a named colour theme by overriding the shared theme brushes in
// app.xaml. Every page binds to these brushes, so swapping them re-themes the
// whole app at once.
public static class ThemeApplier
{
    /// <summary>
    /// Apply's switch and IsLightTheme/IsIosTheme compare ids ordinally against these exact
    /// spellings, so ids from outside must pass through NormalizeThemeId before they can match.
    /// </summary>
    public const string ThemeGScore = "G-Score";
    public const string ThemeAurora = "Aurora";
    public const string ThemeGraphite = "Graphite";
    public const string ThemeLight = "Light";
    public const string ThemeCream = "Cream";
    public const string ThemeIos = "iOS";
    public const string ThemeAppleLight = "AppleLight";
    public const string ThemeAppleMidnight = "AppleMidnight";
    public const string ThemeAppleTitanium = "AppleTitanium";
    public const string ThemeAppleRose = "AppleRose";
    /// <summary>
    /// NormalizeUiStyle maps only a case-insensitive "Windows" to StyleWindows; every other value,
    /// null included, becomes StyleApple.
    /// </summary>
    public const string StyleWindows = "Windows";
    public const string StyleApple = "Apple";

    /// <summary>
    /// Holds the merged dictionary most recently added by ApplyWpfUiOverrides, so the next call can
    /// remove it before adding a new one and at most one such dictionary stays merged.
    /// </summary>
    private static ResourceDictionary? _overrideDict;

    /// <summary>
    /// Both start as iOS and Apple before anything is applied; the setters only ever receive
    /// normalized values, so ordinal comparison against the constants is enough.
    /// </summary>
    public static string CurrentThemeId { get; private set; } = ThemeIos;
    public static string CurrentUiStyle { get; private set; } = StyleApple;

    /// <summary>
    /// Both are raised with a null sender as the last step of Apply and ApplyUiStyle respectively.
    /// </summary>
    public static event EventHandler? ThemeChanged;
    public static event EventHandler? UiStyleChanged;

    /// <summary>True when the active theme has light text-on-background contrast.</summary>
    public static bool IsLightTheme => CurrentThemeId == ThemeLight || CurrentThemeId == ThemeCream || CurrentThemeId == ThemeAppleLight;

    /// <summary>True when the active theme is one of the Apple themes.</summary>
    public static bool IsIosTheme => CurrentThemeId == ThemeIos || CurrentThemeId == ThemeAppleLight || CurrentThemeId == ThemeAppleMidnight || CurrentThemeId == ThemeAppleTitanium || CurrentThemeId == ThemeAppleRose;

    /// <summary>
    /// UpdateLiquidGlassBrushes reads this, so CurrentUiStyle must hold the wanted style before
    /// Apply runs.
    /// </summary>
    public static bool IsAppleStyle => CurrentUiStyle == StyleApple;

    /// <summary>
    /// The ids are the style constants; the names are what a picker shows.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name)> UiStyleCatalog { get; } = new[]
    {
        (StyleApple, "Apple"),
        (StyleWindows, "Windows"),
    };

    /// <summary>
    /// The accent strings are display data only: Apply takes its colours from its own switch, so
    /// editing an accent here does not change the applied theme.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name, string Accent)> WindowsThemeCatalog { get; } = new[]
    {
        (ThemeGScore,   "Gscore",    "#1E8FFF"),
        (ThemeAurora,   "Aurora",    "#14B8A6"),
        (ThemeGraphite, "Graphite",  "#3B82F6"),
        (ThemeLight,    "Light",     "#4F46E5"),
        (ThemeCream,    "Cream",     "#E589A4"),
    };

    public static IReadOnlyList<(string Id, string Name, string Accent)> AppleThemeCatalog { get; } = new[]
    {
        (ThemeIos,           "Liquid Glass",   "#0A84FF"),
        (ThemeAppleLight,    "Apple Light",    "#007AFF"),
        (ThemeAppleMidnight, "Midnight Glass", "#5E5CE6"),
        (ThemeAppleTitanium, "Titanium Glass", "#FF9F0A"),
        (ThemeAppleRose,     "Rose Crystal",   "#FF375F"),
    };

    /// <summary>
    /// Apple entries come first, then Windows, ten in all. NormalizeThemeId searches this list, so
    /// an id missing from it is never applied and turns into iOS.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name, string Accent)> ThemeCatalog { get; } = AppleThemeCatalog.Concat(WindowsThemeCatalog).ToArray();

    /// <summary>
    /// The style is normalized first, so null, "", "apple" or "foo" all return the Apple list; only
    /// a case-insensitive "Windows" returns the Windows list.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name, string Accent)> GetThemesForStyle(string style)
        => string.Equals(NormalizeUiStyle(style), StyleApple, StringComparison.Ordinal)
            ? AppleThemeCatalog
            : WindowsThemeCatalog;

    public static bool IsThemeInStyle(string themeId, string style)
    {
        // Because the id is normalized first, an unknown or blank id becomes iOS:
        // IsThemeInStyle("foo", "Apple") is true, while the same call with "Windows" is false.
        var normalized = NormalizeThemeId(themeId);
        foreach (var theme in GetThemesForStyle(style))
        {
            if (string.Equals(theme.Id, normalized, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Each default is the first entry of the matching catalog.
    /// </summary>
    public static string GetDefaultThemeForStyle(string style)
        => string.Equals(NormalizeUiStyle(style), StyleApple, StringComparison.Ordinal)
            ? ThemeIos
            : ThemeGScore;

    public static string NormalizeThemeId(string? themeId)
    {
        // Blank input falls back to iOS, the same default as an unknown id below.
        if (string.IsNullOrWhiteSpace(themeId)) return ThemeIos;
        foreach (var theme in ThemeCatalog)
        {
            // Returns the catalog's own spelling, so "AURORA" comes back as "Aurora" and the
            // ordinal switch in Apply can match it.
            if (string.Equals(theme.Id, themeId, StringComparison.OrdinalIgnoreCase))
                return theme.Id;
        }
        return ThemeIos;
    }

    public static void Apply(string themeId)
    {
        // Stored before the Application check, so CurrentThemeId and the properties derived from
        // it update even when there is no Application or no Resources; in that case nothing is
        // written and ThemeChanged is not raised.
        CurrentThemeId = NormalizeThemeId(themeId);

        var app = Application.Current;
        if (app?.Resources is null) return;

        // Taken from the normalized id; it picks the status palette and the Light or Dark choice
        // passed to WPF-UI below.
        var light = IsLightTheme;

        // Text colour drawn on accent fills: white unless a theme needs a darker tone.
        Brush accentText = Hex("#ffffff");

        // Every switch branch and every status branch assigns all of these, which the compiler's
        // definite-assignment check needs before the SetBrush calls.
        Brush background, sidebar, surface, surfaceAlt, border, borderSub;
        Brush accent, accentSoft, iconAccent, navActiveBg;
        Brush text, textMuted, hover;
        Brush success, successSoft, warning, warningSoft, danger, dangerSoft;

        // G-Score has no case of its own and is handled by default, so any normalized id without a
        // listed case also gets the G-Score palette.
        switch (CurrentThemeId)
        {
            case ThemeAurora:
                background = Hex("#09131c");
                sidebar    = Hex("#0b1824");
                surface    = Hex("#10202e");
                surfaceAlt = Hex("#15293a");
                border     = Hex("#1e394e");
                borderSub  = Hex("#162c3d");
                accent     = Hex("#14b8a6");
                accentSoft = Hex("#134e4a");
                iconAccent = Hex("#2dd4bf");
                // Eight-digit values are ARGB with alpha first; this one is the accent colour at
                // low opacity.
                navActiveBg = Hex("#1f14b8a6");
                text       = Hex("#f0fdfa");
                textMuted  = Hex("#93adb8");
                // Dark themes use white at low alpha for hover; the light themes use black at low
                // alpha instead.
                hover      = Hex("#12FFFFFF");
                // Aurora and Cream are the only themes that replace the white accentText default.
                accentText = Hex("#042f2e");
                break;
            case ThemeGraphite:
                background = Hex("#19191b");
                sidebar    = Hex("#202023");
                surface    = Hex("#27272a");
                surfaceAlt = Hex("#303034");
                border     = Hex("#3b3b42");
                borderSub  = Hex("#2e2e34");
                accent     = Hex("#3b82f6");
                accentSoft = Hex("#1d3a63");
                iconAccent = Hex("#60a5fa");
                navActiveBg = Hex("#243b82f6");
                text       = Hex("#fafafa");
                textMuted  = Hex("#a1a1aa");
                hover      = Hex("#12FFFFFF");
                break;
            case ThemeLight:
                background = Hex("#edf1f7");
                sidebar    = Hex("#f4f6fa");
                surface    = Hex("#ffffff");
                surfaceAlt = Hex("#e7ecf4");
                border     = Hex("#d5dde9");
                borderSub  = Hex("#e3e8f0");
                accent     = Hex("#4f46e5");
                accentSoft = Hex("#e0e7ff");
                iconAccent = Hex("#4f46e5");
                navActiveBg = Hex("#164f46e5");
                text       = Hex("#18202c");
                textMuted  = Hex("#5c6678");
                hover      = Hex("#0C000000");
                break;
            case ThemeCream:
                // Warm sakura/ivory theme. Accent UI uses the theme pink, while
                // text on accent fills uses a readable maroon.
                background = Hex("#efe1c6");
                sidebar    = Hex("#f6ebd5");
                surface    = Hex("#fbf3e4");
                surfaceAlt = Hex("#ead6b0");
                border     = Hex("#d6bd93");
                borderSub  = Hex("#e3ceaa");
                accent     = Hex("#e589a4");
                accentSoft = Hex("#fadbe4");
                iconAccent = Hex("#b55779");
                navActiveBg = Hex("#24e589a4");
                text       = Hex("#453520");
                textMuted  = Hex("#7e6744");
                hover      = Hex("#0F000000");
                accentText = Hex("#4d2033");
                break;
            case ThemeIos:
                background = Hex("#0b0b0d");
                sidebar    = Hex("#161618");
                surface    = Hex("#1c1c1e");
                surfaceAlt = Hex("#2c2c2e");
                border     = Hex("#323236");
                borderSub  = Hex("#262629");
                accent     = Hex("#0a84ff");
                accentSoft = Hex("#143356");
                iconAccent = Hex("#0a84ff");
                navActiveBg = Hex("#260a84ff");
                text       = Hex("#ffffff");
                textMuted  = Hex("#8e8e93");
                hover      = Hex("#14FFFFFF");
                break;
            case ThemeAppleLight:
                background = Hex("#f2f4f8");
                sidebar    = Hex("#eef1f6");
                surface    = Hex("#ffffff");
                surfaceAlt = Hex("#e5e8ef");
                border     = Hex("#d5dae3");
                borderSub  = Hex("#e4e7ee");
                accent     = Hex("#007aff");
                accentSoft = Hex("#dbeafe");
                iconAccent = Hex("#007aff");
                navActiveBg = Hex("#1f007aff");
                text       = Hex("#1d1d1f");
                textMuted  = Hex("#6e6e73");
                hover      = Hex("#0C000000");
                break;
            case ThemeAppleMidnight:
                background = Hex("#090d1a");
                sidebar    = Hex("#11172a");
                surface    = Hex("#171f36");
                surfaceAlt = Hex("#222c4a");
                border     = Hex("#2c385c");
                borderSub  = Hex("#202a46");
                accent     = Hex("#5e5ce6");
                accentSoft = Hex("#22215c");
                iconAccent = Hex("#7d7aff");
                navActiveBg = Hex("#285e5ce6");
                text       = Hex("#f5f7ff");
                textMuted  = Hex("#8f99b8");
                hover      = Hex("#14FFFFFF");
                break;
            case ThemeAppleTitanium:
                background = Hex("#12110f");
                sidebar    = Hex("#1a1916");
                surface    = Hex("#22201d");
                surfaceAlt = Hex("#2e2b27");
                border     = Hex("#3b3731");
                borderSub  = Hex("#2b2824");
                accent     = Hex("#ff9f0a");
                accentSoft = Hex("#3d290c");
                iconAccent = Hex("#ffb340");
                navActiveBg = Hex("#26ff9f0a");
                text       = Hex("#f7f5f0");
                textMuted  = Hex("#9e988e");
                hover      = Hex("#14FFFFFF");
                break;
            case ThemeAppleRose:
                background = Hex("#120b10");
                sidebar    = Hex("#1b1118");
                surface    = Hex("#241720");
                surfaceAlt = Hex("#32202c");
                border     = Hex("#422a3a");
                borderSub  = Hex("#301e2a");
                accent     = Hex("#ff375f");
                accentSoft = Hex("#471321");
                iconAccent = Hex("#ff6482");
                navActiveBg = Hex("#26ff375f");
                text       = Hex("#fff5f7");
                textMuted  = Hex("#a88c96");
                hover      = Hex("#14FFFFFF");
                break;
            default: // G-Score
                background = Hex("#050d1c");
                sidebar    = Hex("#071422");
                surface    = Hex("#0b1c32");
                surfaceAlt = Hex("#102640");
                border     = Hex("#1d4e86");
                borderSub  = Hex("#143056");
                accent     = Hex("#1E8FFF");
                accentSoft = Hex("#12365f");
                iconAccent = Hex("#5EC8FF");
                // G-Score's nav background and hover are six-digit, so Hex makes them fully
                // opaque, unlike the translucent values the other themes use.
                navActiveBg = Hex("#1E8FFF");
                text       = Hex("#F3F8FF");
                textMuted  = Hex("#8EADC8");
                hover      = Hex("#143060");
                break;
        }

        // The light test comes first, so Apple Light, which is both light and an iOS theme, gets
        // this darker set instead of the iOS one.
        if (light)
        {
            // Darker status colours read better on a light background, so the
            // toggle switches and chips keep contrast instead of washing out.
            success     = Hex("#15803d");
            successSoft = Hex("#dcfce7");
            warning     = Hex("#b45309");
            warningSoft = Hex("#fef3c7");
            danger      = Hex("#b91c1c");
            dangerSoft  = Hex("#fee2e2");
        }
        else if (IsIosTheme)
        {
            // Reached by the dark Apple themes: iOS, Apple Midnight, Apple Titanium and Apple
            // Rose.
            success     = Hex("#30d158");
            successSoft = Hex("#12301d");
            warning     = Hex("#ff9f0a");
            warningSoft = Hex("#38260c");
            danger      = Hex("#ff453a");
            dangerSoft  = Hex("#3b1615");
        }
        else
        {
            // Reached by the dark Windows themes: G-Score, Aurora and Graphite.
            success     = Hex("#4ade80");
            successSoft = Hex("#143326");
            warning     = Hex("#fbbf24");
            warningSoft = Hex("#382813");
            danger      = Hex("#f87171");
            dangerSoft  = Hex("#3b181d");
        }

        // Each call replaces the key at the top level of Application.Current.Resources.
        // UpdateLiquidGlassBrushes reads several of these keys back, so these writes must come
        // before it.
        SetBrush("App.Background", background);
        SetBrush("App.Sidebar", sidebar);
        SetBrush("App.Surface", surface);
        SetBrush("App.SurfaceAlt", surfaceAlt);
        SetBrush("App.Border", border);
        SetBrush("App.BorderSubtle", borderSub);
        SetBrush("App.Accent", accent);
        SetBrush("App.AccentSoft", accentSoft);
        SetBrush("App.IconAccent", iconAccent);
        SetBrush("App.NavActiveBg", navActiveBg);
        SetBrush("App.Text", text);
        SetBrush("App.TextMuted", textMuted);
        SetBrush("App.Hover", hover);
        SetBrush("App.AccentText", accentText);
        SetBrush("App.Success", success);
        SetBrush("App.SuccessSoft", successSoft);
        SetBrush("App.Warning", warning);
        SetBrush("App.WarningSoft", warningSoft);
        SetBrush("App.Danger", danger);
        SetBrush("App.DangerSoft", dangerSoft);

        // Compact, low rounding appropriate for a Windows app.
        app.Resources["App.CardRadius"] = new CornerRadius(16);
        // ApplyUiStyle writes the same two radii; only ControlCornerRadius differs by style, and
        // Apply leaves it alone.
        app.Resources["App.ControlRadius"] = new CornerRadius(12);

        // Runs after the SetBrush calls because it copies App.Border, App.Surface and related keys
        // or reads App.Accent; it uses CurrentUiStyle as it stands.
        UpdateLiquidGlassBrushes(app);

        // Re-theme WPF-UI's own components (toggles, buttons, surfaces) to match
        // the chosen theme — including accent-coloured toggle switches for the
        // colourful themes — instead of leaving them on the Dark system theme.
        TryApplyWpfUiTheme(light);
        // The library theme goes first, then the accent, and only after both is the override
        // dictionary appended; later merged dictionaries take precedence in WPF lookup, so the
        // override keys apply over the library's.
        TryApplyWpfUiAccent(accent, light);

        try
        {
            // The theme and accent helpers swallow their own failures and this call is wrapped
            // too, so ThemeChanged is still raised if any WPF-UI step fails.
            ApplyWpfUiOverrides(background, sidebar, surface, surfaceAlt, border, accent,
                accentSoft, text, textMuted, hover, accentText);
        }
        catch
        {
            // resource override is best-effort styling; never fail theme apply
        }

        // Raised last, so handlers read the fully written resources.
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Loads the persisted theme choice and applies it. Call at startup.</summary>
    public static void ApplyFromSavedSettings()
    {
        // The style is stored before Apply so its glass pass uses the saved style; ApplyUiStyle
        // then sets the style-only resources, rebuilds the glass brushes and raises
        // UiStyleChanged.
        var settings = AppSettings.Load();
        CurrentUiStyle = NormalizeUiStyle(settings.UiStyle);
        Apply(settings.ThemeId);
        ApplyUiStyle(settings.UiStyle);
    }

    /// <summary>
    /// For example "windows" and "WINDOWS" give Windows; null, "" and "Apple" give Apple.
    /// </summary>
    public static string NormalizeUiStyle(string? style)
        => string.Equals(style, StyleWindows, StringComparison.OrdinalIgnoreCase) ? StyleWindows : StyleApple;

    /// <summary>
    /// The theme palette is left as it is; only the radii, glass and primary brushes, and styles
    /// keyed by WPF-UI control type are rewritten.
    /// </summary>
    public static void ApplyUiStyle(string? style)
    {
        CurrentUiStyle = NormalizeUiStyle(style);
        var app = Application.Current;
        if (app?.Resources is null) return;

        var apple = IsAppleStyle;
        app.Resources["App.CardRadius"] = new CornerRadius(16);
        app.Resources["App.ControlRadius"] = new CornerRadius(12);
        // Apple gets 12 and Windows 8; card and control radii are 16 and 12 in both styles.
        app.Resources["ControlCornerRadius"] = new CornerRadius(apple ? 12 : 8);

        UpdateLiquidGlassBrushes(app);

        // A Type key acts as the implicit style for that control type. The toggle and button
        // styles are installed in both UI styles whenever the resource is found, and nothing
        // changes when it is missing.
        if (app.TryFindResource("AppleToggleSwitchStyle") is Style toggleStyle)
            app.Resources[typeof(Wpf.Ui.Controls.ToggleSwitch)] = toggleStyle;

        // Only the card style depends on the UI style: in Windows style the typed entry is
        // removed, so cards use the library's default style.
        if (apple && app.TryFindResource("AppleCardStyle") is Style cardStyle)
            app.Resources[typeof(Wpf.Ui.Controls.Card)] = cardStyle;
        else
            app.Resources.Remove(typeof(Wpf.Ui.Controls.Card));

        if (app.TryFindResource("AppleButtonStyle") is Style buttonStyle)
            app.Resources[typeof(Wpf.Ui.Controls.Button)] = buttonStyle;

        // Raised after every resource write above.
        UiStyleChanged?.Invoke(null, EventArgs.Empty);
    }

    // Inject liquid-glass brushes (frosted card fidelity) and a themed Apple
    // primary action fill. Windows stays flat and inherits canonical accent.
    private static void UpdateLiquidGlassBrushes(Application app)
    {
        // Windows style points each glass key at an existing flat brush, so the glass keys resolve
        // in both styles.
        if (!IsAppleStyle)
        {
            // The indexer returns null for a missing key, so these copies rely on Apply having
            // written the App.* brushes first.
            app.Resources["App.GlassRimBrush"] = app.Resources["App.Border"];
            app.Resources["App.GlassSurfaceBrush"] = app.Resources["App.Surface"];
            app.Resources["App.GlassSidebarBrush"] = app.Resources["App.Sidebar"];
            app.Resources["App.GlassPillBrush"] = app.Resources["App.SurfaceAlt"];
            app.Resources["App.AppleCanvasBrush"] = app.Resources["App.Background"];
            app.Resources["App.PrimaryButtonBrush"] = app.Resources["App.Accent"];
            return;
        }

        // This covers Apple Light, and also Light and Cream whenever one of them is active while
        // the style is Apple.
        if (IsLightTheme)
        {
            // Three-colour brushes run diagonally from top-left to bottom-right with a middle stop
            // at 0.45; two-colour ones run top to bottom.
            app.Resources["App.GlassRimBrush"] = MakeLinear("#EEFFFFFF", "#66FFFFFF", "#BBFFFFFF", 0, 0, 1, 1);
            app.Resources["App.GlassSurfaceBrush"] = MakeLinear("#EBFFFFFF", "#D4FFFFFF", null, 0, 0, 0, 1);
            app.Resources["App.GlassSidebarBrush"] = MakeLinear("#E4F5F7FC", "#D0E9EEF8", null, 0, 0, 0, 1);
            app.Resources["App.GlassPillBrush"] = MakeLinear("#AAFFFFFF", "#72FFFFFF", null, 0, 0, 0, 1);
            app.Resources["App.AppleCanvasBrush"] = MakeLinear("#E7EEF9", "#F5F7FC", "#EDF1F8", 0, 0, 1, 1);
        }
        else if (CurrentThemeId == ThemeAppleMidnight)
        {
            app.Resources["App.GlassRimBrush"] = MakeLinear("#54FFFFFF", "#18FFFFFF", "#2CFFFFFF", 0, 0, 1, 1);
            app.Resources["App.GlassSurfaceBrush"] = MakeLinear("#D41A233D", "#BA131A2E", null, 0, 0, 0, 1);
            app.Resources["App.GlassSidebarBrush"] = MakeLinear("#E6141B30", "#D40E1324", null, 0, 0, 0, 1);
            app.Resources["App.GlassPillBrush"] = MakeLinear("#28FFFFFF", "#14FFFFFF", null, 0, 0, 0, 1);
            app.Resources["App.AppleCanvasBrush"] = MakeLinear("#151F42", "#080C18", "#101630", 0, 0, 1, 1);
        }
        else if (CurrentThemeId == ThemeAppleTitanium)
        {
            app.Resources["App.GlassRimBrush"] = MakeLinear("#52FFF5E6", "#16FFFFFF", "#2AFFF0D8", 0, 0, 1, 1);
            app.Resources["App.GlassSurfaceBrush"] = MakeLinear("#D4272420", "#BA1D1B18", null, 0, 0, 0, 1);
            app.Resources["App.GlassSidebarBrush"] = MakeLinear("#E6211F1B", "#D4171512", null, 0, 0, 0, 1);
            app.Resources["App.GlassPillBrush"] = MakeLinear("#26FFFFFF", "#12FFFFFF", null, 0, 0, 0, 1);
            app.Resources["App.AppleCanvasBrush"] = MakeLinear("#211C15", "#0E0D0B", "#181511", 0, 0, 1, 1);
        }
        else if (CurrentThemeId == ThemeAppleRose)
        {
            app.Resources["App.GlassRimBrush"] = MakeLinear("#54FFE8F0", "#18FFFFFF", "#2CFFE0EC", 0, 0, 1, 1);
            app.Resources["App.GlassSurfaceBrush"] = MakeLinear("#D42A1B25", "#BA1E121A", null, 0, 0, 0, 1);
            app.Resources["App.GlassSidebarBrush"] = MakeLinear("#E623161F", "#D4170E14", null, 0, 0, 0, 1);
            app.Resources["App.GlassPillBrush"] = MakeLinear("#26FFFFFF", "#12FFFFFF", null, 0, 0, 0, 1);
            app.Resources["App.AppleCanvasBrush"] = MakeLinear("#291320", "#0E080C", "#1E0F18", 0, 0, 1, 1);
        }
        else
        {
            // Reached by iOS and, in Apple style, by any dark Windows theme.
            app.Resources["App.GlassRimBrush"] = MakeLinear("#54FFFFFF", "#16FFFFFF", "#2CFFFFFF", 0, 0, 1, 1);
            app.Resources["App.GlassSurfaceBrush"] = MakeLinear("#D422232A", "#BA18191F", null, 0, 0, 0, 1);
            app.Resources["App.GlassSidebarBrush"] = MakeLinear("#E61D1E25", "#D414151B", null, 0, 0, 0, 1);
            app.Resources["App.GlassPillBrush"] = MakeLinear("#28FFFFFF", "#14FFFFFF", null, 0, 0, 0, 1);
            app.Resources["App.AppleCanvasBrush"] = MakeLinear("#101729", "#07080C", "#0D101B", 0, 0, 1, 1);
        }

        // Falls back to a fixed blue when App.Accent is missing or is not a solid brush.
        var accent = (app.Resources["App.Accent"] as SolidColorBrush)?.Color
            ?? Color.FromRgb(10, 132, 255);
        // The sums are int before the byte cast, so Min and Max clamp instead of wrapping. With
        // the fallback (10,132,255): hi = (38,156,255), because 275 clamps to 255, and lo =
        // (0,114,241), because -8 clamps to 0.
        var hi = Color.FromArgb(255, (byte)Math.Min(255, accent.R + 28),
            (byte)Math.Min(255, accent.G + 24), (byte)Math.Min(255, accent.B + 20));
        var lo = Color.FromArgb(255, (byte)Math.Max(0, accent.R - 18),
            (byte)Math.Max(0, accent.G - 18), (byte)Math.Max(0, accent.B - 14));
        // A vertical gradient from the lighter top to the darker bottom, frozen like the other
        // shared brushes.
        var primary = new LinearGradientBrush(hi, lo, new Point(0, 0), new Point(0, 1));
        primary.Freeze();
        app.Resources["App.PrimaryButtonBrush"] = primary;
    }

    /// <summary>
    /// Coordinates are relative to the painted element's bounds, from 0 to 1. Colours are parsed as
    /// written, with no alpha fix-up as in Hex, and an unparsable string makes the conversion
    /// throw.
    /// </summary>
    private static LinearGradientBrush MakeLinear(string c1, string c2, string? c3,
        double x1, double y1, double x2, double y2)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2) };
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(c1), 0));
        // Null or empty c3 selects the two-stop form, with c2 at the end.
        if (!string.IsNullOrEmpty(c3))
        {
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(c2), 0.45));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(c3), 1));
        }
        else
        {
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(c2), 1));
        }
        // Freezing makes the brush read-only, so one instance can be shared by every element that
        // uses the resource.
        brush.Freeze();
        return brush;
    }

    // ---- WPF-UI component theming -------------------------------------------
    // WPF-UI's controls (ToggleSwitch, Button) bind their fills to the library's
    // own ApplicationTheme resource keys, which app.xaml's theme engine never
    // touches. Re-applying the library theme per theme, then layering overrides
    // for those same keys, themes them properly.
    private static void TryApplyWpfUiTheme(bool light)
    {
        try
        {
            // Only Light or Dark is chosen here; updateAccent is false, so the accent is left to
            // TryApplyWpfUiAccent, which runs next.
            Wpf.Ui.Appearance.Theme.Apply(
                light ? Wpf.Ui.Appearance.ThemeType.Light : Wpf.Ui.Appearance.ThemeType.Dark,
                Wpf.Ui.Appearance.BackgroundType.None, updateAccent: false, forceBackground: false);
        }
        catch
        {
            // keep the host app-level theme if the library refuses to switch
        }
    }

    private static void TryApplyWpfUiAccent(Brush accent, bool light)
    {
        // Always passes for Apply's own accents, because Hex returns a SolidColorBrush.
        if (accent is not SolidColorBrush accentBrush) return;
        try
        {
            var color = accentBrush.Color;
            // The types are looked up by name at runtime; if the manager or both enum names cannot
            // be found, the method returns without changes.
            var manager = System.Type.GetType("Wpf.Ui.Appearance.ApplicationAccentColorManager, Wpf.Ui");
            // The second name is tried only when the first cannot be resolved.
            var themeEnum = System.Type.GetType("Wpf.Ui.Appearance.ApplicationTheme, Wpf.Ui")
                ?? System.Type.GetType("Wpf.Ui.Appearance.ThemeType, Wpf.Ui");
            if (manager is null || themeEnum is null) return;

            // ThemeLight's value "Light" doubles as the enum member name; a missing member throws
            // and the catch below swallows it.
            var themeValue = System.Enum.Parse(themeEnum, light ? ThemeLight : "Dark", ignoreCase: true);
            // GetMethod needs a public method with exactly (Color, enum) parameters; when none is
            // found, apply is null and the call is skipped.
            var apply = manager.GetMethod("Apply", new[] { typeof(Color), themeEnum });
            apply?.Invoke(null, new object[] { color, themeValue });
        }
        catch
        {
            // accent override is optional; falls back to the default accent
        }
    }

    // Keys we override so WPF-UI controls follow the active Dalbero theme.
    private static void ApplyWpfUiOverrides(Brush background, Brush sidebar, Brush surface,
        Brush surfaceAlt, Brush border, Brush accent, Brush accentSoft, Brush text,
        Brush textMuted, Brush hover, Brush accentText)
    {
        var app = Application.Current;
        if (app?.Resources is null) return;

        // Removes only the dictionary this class added last, leaving any other merged dictionaries
        // in place.
        if (_overrideDict is not null && app.Resources.MergedDictionaries.Contains(_overrideDict))
            app.Resources.MergedDictionaries.Remove(_overrideDict);

        // A new dictionary is built on each call instead of editing the old one.
        var d = new ResourceDictionary();

        // Page / surface layers — re-theme the plain Card, InfoBar and page
        // backgrounds so they match the active theme instead of the
        // leftover Dark system colours.
        Set(d, "ApplicationBackgroundBrush", background);
        // Several library keys share one theme brush: for example surface feeds the layer,
        // acrylic, card and secondary control fills.
        Set(d, "SolidBackgroundFillColorBaseBrush", background);
        Set(d, "SolidBackgroundFillColorBaseAltBrush", sidebar);
        Set(d, "SolidBackgroundFillColorSecondaryBrush", surface);
        Set(d, "SolidBackgroundFillColorTertiaryBrush", surfaceAlt);
        Set(d, "SolidBackgroundFillColorQuarternaryBrush", surfaceAlt);
        Set(d, "LayerFillColorDefaultBrush", surface);
        Set(d, "LayerOnAcrylicFillColorDefaultBrush", surface);
        Set(d, "AcrylicBackgroundFillColorDefaultBrush", surface);
        Set(d, "CardBackgroundFillColorDefaultBrush", surface);
        Set(d, "CardBackgroundFillColorSecondaryBrush", surfaceAlt);
        Set(d, "CardStrokeColorDefaultBrush", border);
        Set(d, "ControlFillColorDefaultBrush", surfaceAlt);
        Set(d, "ControlFillColorSecondaryBrush", surface);
        Set(d, "ControlFillColorTertiaryBrush", surfaceAlt);
        Set(d, "ControlFillColorInputActiveBrush", surface);
        Set(d, "ControlFillColorDisabledBrush", surfaceAlt);
        Set(d, "SubtleFillColorSecondaryBrush", hover);
        Set(d, "SubtleFillColorTertiaryBrush", hover);
        Set(d, "ControlStrokeColorDefaultBrush", border);
        Set(d, "ControlStrokeColorSecondaryBrush", border);
        Set(d, "ControlStrokeColorOnAccentDefaultBrush", border);
        Set(d, "DividerStrokeColorDefaultBrush", border);
        Set(d, "TextFillColorPrimaryBrush", text);
        Set(d, "TextFillColorSecondaryBrush", textMuted);
        Set(d, "TextFillColorTertiaryBrush", textMuted);
        Set(d, "TextFillColorDisabledBrush", textMuted);
        Set(d, "AccentFillColorDefaultBrush", accent);
        Set(d, "AccentFillColorSecondaryBrush", accentSoft);
        Set(d, "AccentFillColorTertiaryBrush", accentSoft);
        Set(d, "AccentFillColorDisabledBrush", accentSoft);
        Set(d, "AccentTextFillColorPrimaryBrush", accentText);
        Set(d, "AccentTextFillColorSecondaryBrush", accentText);
        Set(d, "AccentTextFillColorTertiaryBrush", accentText);

        // iOS-style toggle switches: system green when on, a lighter green on
        // hover and a darker one when pressed — instead of the theme accent.
        if (IsIosTheme)
        {
            // Only the Apple themes get these on-state toggle fills; other themes keep whatever
            // the library and the accent step set.
            var green = Hex("#30d158");
            var brightGreen = Hex("#34c759");
            var darkerGreen = Hex("#28b84c");
            Set(d, "ToggleSwitchFillOn", green);
            Set(d, "ToggleSwitchFillOnPointerOver", brightGreen);
            Set(d, "ToggleSwitchFillOnPressed", darkerGreen);
        }

        // Appended after the library calls in Apply, so these keys take precedence over the
        // library's merged dictionaries.
        app.Resources.MergedDictionaries.Add(d);
        _overrideDict = d;
    }

    private static void Set(ResourceDictionary resources, string key, Brush brush) => resources[key] = brush;

    /// <summary>
    /// Uses Application.Current without a null check; Apply only calls it after confirming
    /// Application.Current and its Resources exist.
    /// </summary>
    private static void SetBrush(string key, Brush brush) => Application.Current.Resources[key] = brush;

    private static SolidColorBrush Hex(string hex)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        // A six-digit string already parses with full alpha, so this only changes colours whose
        // alpha is written as zero: Hex can never return a fully transparent brush.
        color.A = color.A == 0 ? (byte)255 : color.A;
        var brush = new SolidColorBrush(color);
        // Frozen so the same brush can be stored under several resource keys and shared safely.
        brush.Freeze();
        return brush;
    }
}
