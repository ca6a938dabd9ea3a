/*
 * Holds icon glyph strings shared by the pages, each built once at type initialisation by turning
 * a Unicode code point into a string with char.ConvertFromUtf32, so a page can assign a field
 * straight to a FontIcon's Glyph instead of repeating the conversion. The fields are static
 * readonly and set only by their initialisers. No method or other state ties them together, so
 * adding an icon means adding one more field.
 */
namespace Sluice.Pages;

/// <summary>
/// Segoe Fluent Icons code points shared by the pages.
/// </summary>
public static class Glyphs
{
    public static readonly string Chart = char.ConvertFromUtf32(0xE9D2);
    public static readonly string Clock = char.ConvertFromUtf32(0xE823);
    public static readonly string Rule = char.ConvertFromUtf32(0xE71C);
    public static readonly string Calculator = char.ConvertFromUtf32(0xE8EF);
    public static readonly string Shield = char.ConvertFromUtf32(0xEA18);
    public static readonly string Firewall = char.ConvertFromUtf32(0xE72E);
    public static readonly string Connections = char.ConvertFromUtf32(0xE71B);
    public static readonly string Bell = char.ConvertFromUtf32(0xEA8F);
    public static readonly string Key = char.ConvertFromUtf32(0xE8D7);
    public static readonly string Warning = char.ConvertFromUtf32(0xE7BA);
    public static readonly string Settings = char.ConvertFromUtf32(0xE713);
    public static readonly string Star = char.ConvertFromUtf32(0xE734);
    public static readonly string Devices = char.ConvertFromUtf32(0xE772);
    public static readonly string Camera = char.ConvertFromUtf32(0xE722);
    public static readonly string Microphone = char.ConvertFromUtf32(0xE720);
    public static readonly string Wifi = char.ConvertFromUtf32(0xE701);
    public static readonly string Globe = char.ConvertFromUtf32(0xE774);
    public static readonly string Remote = char.ConvertFromUtf32(0xE7F4);
}
