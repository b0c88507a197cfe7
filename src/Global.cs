using System.Collections.Generic;

class Global
{
    /// <summary>
    /// The app package's version, from GameDefine.txt.
    /// </summary>
    internal static string appVersion;

    /// <summary>
    /// The version of the installed resources.
    /// </summary>
    internal static string currentVersion;

    /// <summary>
    /// Values shared by name between the update steps and the game client.
    /// </summary>
    internal static Dictionary<string, object> Dic = new Dictionary<string, object>();
}
