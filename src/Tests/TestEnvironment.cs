using System.Runtime.CompilerServices;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>
/// Points the program at a fresh data folder before any test touches it, and builds the schema once
/// through the program's own start-up path.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataDirectory =
        Path.Combine(Path.GetTempPath(), "mgp-tests-" + Guid.NewGuid().ToString("N"));

    private static readonly Lazy<bool> Database = new(() =>
    {
        AppDbContext.InitializeDatabase();
        return true;
    });

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataDirectory);
        Environment.SetEnvironmentVariable("MONGESTIONNAIREPRO_DATA_DIR", DataDirectory);
    }

    /// <summary>Creates the database on first use and returns a context over it.</summary>
    public static AppDbContext Db()
    {
        _ = Database.Value;
        return new AppDbContext();
    }
}
