/*
 * Holds a fixed set of message strings as static fields, each either looked up through
 * ResourceStrings.dp with an integer key or set to string.Empty. Every field is assigned when the
 * class is first used. The fields are public and not readonly, so any code can replace them later.
 * The class is excluded from code coverage measurement.
 */
using System.Diagnostics.CodeAnalysis;

[ExcludeFromCodeCoverage]
internal static class LogMessages
{
    /// <summary>
    /// Text01 and Text02 pass the same key, so they start with equal text. The same holds for
    /// Text13 to Text16, Text19, Text25 and Text26, and for Text23 and Text29.
    /// </summary>
    public static string Text01 = ResourceStrings.dp(-953487452);
    public static string Text02 = ResourceStrings.dp(-953487452);
    public static string Text03 = ResourceStrings.dp(-953497109);
    /// <summary>
    /// Fields set to string.Empty carry no text until some code reassigns them.
    /// </summary>
    public static string Text04 = string.Empty;
    public static string Text05 = string.Empty;
    public static string Text06 = string.Empty;
    public static string Text07 = string.Empty;
    public static string Text08 = string.Empty;
    public static string Text09 = ResourceStrings.dp(-953487428);
    public static string Text10 = string.Empty;
    public static string Text11 = string.Empty;
    public static string Text12 = ResourceStrings.dp(-953487416);
    public static string Text13 = ResourceStrings.dp(-953487872);
    public static string Text14 = ResourceStrings.dp(-953487872);
    public static string Text15 = ResourceStrings.dp(-953487872);
    public static string Text16 = ResourceStrings.dp(-953487872);
    public static string Text17 = ResourceStrings.dp(-953487844);
    public static string Text18 = ResourceStrings.dp(-953487826);
    public static string Text19 = ResourceStrings.dp(-953487872);
    public static string Text20 = ResourceStrings.dp(-953487812);
    public static string Text21 = ResourceStrings.dp(-953487794);
    public static string Text22 = ResourceStrings.dp(-953487790);
    public static string Text23 = ResourceStrings.dp(-953487770);
    public static string Text24 = ResourceStrings.dp(-953487721);
    public static string Text25 = ResourceStrings.dp(-953487872);
    public static string Text26 = ResourceStrings.dp(-953487872);
    public static string Text27 = string.Empty;
    public static string Text28 = string.Empty;
    public static string Text29 = ResourceStrings.dp(-953487770);
    public static string Text30 = ResourceStrings.dp(-953487711);
    public static string Text31 = ResourceStrings.dp(-953487687);
    public static string Text32 = ResourceStrings.dp(-953487690);
    public static string Text33 = ResourceStrings.dp(-953487667);
}
