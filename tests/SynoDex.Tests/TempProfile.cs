namespace SynoDex.Tests;

/// <summary>
/// Points LocalApplicationData (on Linux, XDG_DATA_HOME) at a fresh temp folder for each test, so no
/// test touches the real profile. Classes that derive from it share the "Profile" collection, so
/// they never run at the same time.
/// </summary>
public abstract class TempProfile : IDisposable
{
    protected readonly string Profile = Directory.CreateTempSubdirectory("synodex-profile-").FullName;
    private readonly string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    protected TempProfile() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Profile);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Directory.Delete(Profile, true);
    }
}
