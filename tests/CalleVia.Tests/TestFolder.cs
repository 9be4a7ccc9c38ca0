/*
 * Gives each test its own GUID-named folder under the temp directory's callevia-tests, created at
 * construction and deleted recursively on disposal.
 */
namespace CalleVia.Tests;

/// <summary>Pasta temporária própria de um teste, apagada no fim.</summary>
public sealed class TestFolder : IDisposable
{
    public TestFolder() => Directory.CreateDirectory(Path);

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "callevia-tests", Guid.NewGuid().ToString("N"));

    public string File(string name, string content = "")
    {
        var path = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    public void Dispose()
    {
        // An IOException, such as from a file still open, leaves the folder behind without failing
        // the test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
