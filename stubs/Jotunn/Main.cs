// Stand-in for Jotunn (Jotunn.dll), the Valheim modding library: its GUID, and the logger of its own
// warnings.
using BepInEx.Logging;

namespace Jotunn;

public static class Main
{
    public const string ModGuid = "com.jotunn.jotunn";

    internal static readonly ManualLogSource Logger = new("Jotunn");
}
