using System;
using System.IO;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>Folders of the user's session.</summary>
public static class EnvironmentHelper
{
    /// <summary>The user's Downloads folder (created when missing).</summary>
    public static string GetUserDownloadFolder()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string path = Path.Combine(home, "Downloads");
        Directory.CreateDirectory(path);
        return path;
    }
}
