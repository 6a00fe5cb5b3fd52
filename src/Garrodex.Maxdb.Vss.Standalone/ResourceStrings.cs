/// <summary>
/// The plug-in's hidden strings. They are not decoded here: each stands as a marker that carries only its id.
/// </summary>
internal static class ResourceStrings
{
    public static string dp(int id) => $"[resource {id}]";
}
