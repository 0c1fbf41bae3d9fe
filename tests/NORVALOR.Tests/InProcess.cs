using System.Runtime.CompilerServices;

namespace NORVALOR.Tests;

/// <summary>
/// The engine's singletons read NORVALOR_DATA_ROOT once, so the test process points it at a
/// temporary folder before any test touches them.
/// </summary>
internal static class InProcess
{
    public static string DataRoot { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        DataRoot = Directory.CreateTempSubdirectory("norvalor-inproc-").FullName;
        Environment.SetEnvironmentVariable("NORVALOR_DATA_ROOT", DataRoot);
        // As Program.cs does: the database and the engine, empty, before anything uses them.
        LanCollab.Desktop.Services.AppDataService.Instance.SkipSeedData = true;
        LanCollab.Desktop.Services.AppDataService.Instance.Initialize();
    }
}
