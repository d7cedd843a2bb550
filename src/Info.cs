/*
 * Names the plugin for the Harmony instances of its parts. Guid is the GUID of the BepInPlugin
 * attribute in Plugin.cs.
 */
namespace Woolbeestiary;

internal static class Info
{
    internal const string Guid = "mivelor.Woolbeestiary";
}
