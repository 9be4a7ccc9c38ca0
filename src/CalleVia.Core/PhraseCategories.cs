/*
 * Fixed phrase categories, ads included, where IsAds matches ignoring case and surrounding spaces.
 */
namespace CalleVia.Core;

/// <summary>Categorias de frase e a categoria reservada aos anúncios.</summary>
public static class PhraseCategories
{
    public const string Ads = "Anúncios";

    public static IReadOnlyList<string> All { get; } =
    [
        "Motivação", "Hidratação", "Institucional", "Planos", "Promoções",
        "Desafio", "Avisos", "Horários", Ads, "Outros"
    ];

    /// <summary>
    /// A null category gives false, since null never equals the constant.
    /// </summary>
    public static bool IsAds(string? category)
        => string.Equals(category?.Trim(), Ads, StringComparison.OrdinalIgnoreCase);
}
