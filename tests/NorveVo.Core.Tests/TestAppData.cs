using System.Runtime.CompilerServices;
using NorveVo.Core.Data;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NorveVo.Core.Tests;

/// <summary>
/// Points the application-data folder (XDG_CONFIG_HOME on Linux) at a temporary folder
/// before any test runs, so no test touches a real user's data.
/// </summary>
internal static class TestAppData
{
    public static string Root { get; private set; } = string.Empty;

    public static string NorveVoFolder => Path.Combine(Root, "NorveVo");

    [ModuleInitializer]
    internal static void Init()
    {
        // A new GUID-named folder per run keeps runs from sharing or reusing a database file.
        Root = Path.Combine(Path.GetTempPath(), "norvevo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // This must happen before the first WorkshopDbContext is built, and the module initializer
        // runs before any test code.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    /// <summary>Deletes the database so the next context starts on an empty file.</summary>
    public static WorkshopDbContext FreshDatabase()
    {
        using (var context = new WorkshopDbContext())
        {
            context.Database.EnsureDeleted();
        }

        // The caller owns the returned context and must dispose it.
        var fresh = new WorkshopDbContext();
        fresh.Database.EnsureCreated();
        return fresh;
    }
}
