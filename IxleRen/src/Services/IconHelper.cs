using Wpf.Ui.Common;

namespace IxleRen.Services;

public static class IconHelper
{
    /// <summary>A SymbolRegular by name ("Games24"); an empty or unknown name gives the apps icon.</summary>
    public static SymbolRegular Parse(string? name) =>
        Enum.TryParse(name, ignoreCase: true, out SymbolRegular symbol) && Enum.IsDefined(symbol) ? symbol : SymbolRegular.Apps24;
}
