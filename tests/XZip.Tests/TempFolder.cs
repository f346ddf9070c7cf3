using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace XZip.Tests;

/// <summary>
/// A temp folder of each test's own, removed when the test ends.
/// </summary>
public abstract class TempFolder : IDisposable
{
    protected string Root { get; } = Directory.CreateTempSubdirectory("xzip-test-").FullName;

    protected string At(string relativePath) => Path.Combine(Root, relativePath);

    protected string WriteFile(string relativePath, string content)
    {
        string path = At(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Writes entries as given, including names the engine itself never writes, such as "../x".
    /// </summary>
    protected string WriteZip(string relativePath, params (string Name, string Content)[] entries)
    {
        string path = At(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach ((string name, string content) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }

        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);

    /// <summary>
    /// The diagnostics folder lies under LocalApplicationData, which .NET takes from XDG_DATA_HOME
    /// on Linux; pointing it at a temp folder keeps the tests out of the user's own logs.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateApplicationData()
        => Environment.SetEnvironmentVariable(
            "XDG_DATA_HOME", Directory.CreateTempSubdirectory("xzip-appdata-").FullName);
}
