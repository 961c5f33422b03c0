// Stand-in for WPF-UI 2.x (Wpf.Ui.Appearance): keeps the theme the app applies.
namespace Wpf.Ui.Appearance;

public enum ThemeType
{
    Light,
    Dark,
}

public enum BackgroundType
{
    None,
}

public static class Theme
{
    /// <summary>The theme last given to Apply.</summary>
    public static ThemeType Current { get; private set; } = ThemeType.Dark;

    public static void Apply(ThemeType themeType, BackgroundType backgroundEffect = BackgroundType.None, bool updateAccent = true, bool forceBackground = false)
    {
        Current = themeType;
    }
}
