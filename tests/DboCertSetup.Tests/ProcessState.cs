namespace DboCertSetup.Tests;

/// <summary>
/// Tests that change process-wide state (environment variables, folders in the working directory)
/// share this collection, so they never run at the same time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ProcessState
{
    public const string Name = "process state";

    /// <summary>Sets an environment variable for the test and puts the old value back on dispose.</summary>
    public static IDisposable SetEnv(string name, string? value)
    {
        var old = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        return new Undo(() => Environment.SetEnvironmentVariable(name, old));
    }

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
