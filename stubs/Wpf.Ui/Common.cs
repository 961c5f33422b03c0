// Stand-in for WPF-UI 2.x (Wpf.Ui.Common): the appearance and icon enums the app names.
namespace Wpf.Ui.Common;

public enum ControlAppearance
{
    Primary,
    Secondary,
}

/// <summary>Each value is the code point of its glyph in the Segoe Fluent Icons / Segoe MDL2 Assets font.</summary>
public enum SymbolRegular
{
    Apps24 = 0xE71D,
    Document24 = 0xE8A5,
    ErrorCircle24 = 0xEA39,
    Flash24 = 0xE945,
    Games24 = 0xE7FC,
    Globe24 = 0xE774,
    Info24 = 0xE946,
    Navigation24 = 0xE700,
    QuestionCircle24 = 0xE9CE,
    TopSpeed24 = 0xEC4A,
}
