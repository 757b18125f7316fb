using System.Runtime.InteropServices;

namespace DboCertSetup.Tests;

/// <summary>
/// Tests that change process-wide state (environment variables, folders in the working directory)
/// share this collection, so they never run at the same time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ProcessState
{
    public const string Name = "process state";

    /// <summary>
    /// Sets an environment variable for the test and puts the old value back on dispose. On Linux
    /// .NET keeps its own copy of the environment, so the native stand-in (stubs/winapi) is told
    /// through libc as well.
    /// </summary>
    public static IDisposable SetEnv(string name, string? value)
    {
        var old = Environment.GetEnvironmentVariable(name);
        Set(name, value);
        return new Undo(() => Set(name, old));
    }

    private static void Set(string name, string? value)
    {
        Environment.SetEnvironmentVariable(name, value);
        if (OperatingSystem.IsWindows())
            return;
        if (value is null)
            unsetenv(name);
        else
            setenv(name, value, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);

    /// <summary>A fresh temporary folder, removed on dispose.</summary>
    public static string TempDir(out IDisposable cleanup)
    {
        var dir = Directory.CreateTempSubdirectory("dbo-test-").FullName;
        cleanup = new Undo(() => Directory.Delete(dir, recursive: true));
        return dir;
    }

    private sealed class Undo(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
