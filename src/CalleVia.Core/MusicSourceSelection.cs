namespace CalleVia.Core;

/// <summary>
/// Processo cujo áudio toca a música de fundo.
/// AllPlayers: qualquer aplicativo que toque música.
/// </summary>
public static class MusicSourceSelection
{
    /// <summary>Valor estável persistido para "qualquer aplicativo que toque música".</summary>
    public const string AllPlayers = "__all_players__";

    /// <summary>
    /// A escolha é "qualquer player"? Comparação sem diferenciar maiúsculas; a tela pode
    /// trocar o rótulo com <see cref="Describe"/>.
    /// </summary>
    public static bool IsAllPlayers(string value) =>
        string.Equals(value, AllPlayers, StringComparison.OrdinalIgnoreCase);

    /// <summary>Nome legível da fonte para a tela (o valor cru é interno de configuração).</summary>
    public static string Describe(string value) =>
        IsAllPlayers(value)
            ? "qualquer player do Windows"
            : value;
}
