namespace CalleVia.Data;

/// <summary>Pasta de dados do usuário (LocalApplicationData\CalleVia), onde ficam o banco, os logs e os áudios.</summary>
public static class CalleViaDataPaths
{
    public static string ApplicationDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalleVia");

    public static string DatabasePath => Path.Combine(ApplicationDirectory, "callevia.db");
}
