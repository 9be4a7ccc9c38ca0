namespace CalleVia.Core;

/// <summary>Entrada de anúncio com a meta diária de reproduções.</summary>
public sealed record AdEntry(Guid PhraseId, int DailyPlays);

/// <summary>Um horário planejado de anúncio.</summary>
public sealed record AdSlot(DateTimeOffset At, Guid PhraseId);

/// <summary>
/// Calcula um plano de distribuição de anúncios dentro da janela aberta do dia.
/// A meta diária de cada anúncio vira locuções distribuídas em espaçamento igual.
/// </summary>
public static class AdDistribution
{
    /// <summary>Quantidade padrão de vezes ao dia por anúncio, usada ao migrar legados.</summary>
    public const int DefaultDailyPlays = 3;

    /// <summary>Margem da abertura: anúncio não toca nos primeiros 10 minutos da academia.</summary>
    public const int OpeningMarginMinutes = 10;

    /// <summary>Margem do fechamento: anúncio não toca na última meia hora.</summary>
    public const int ClosingMarginMinutes = 30;

    /// <summary>Anúncios que cabem no dia: minutos abertos / (2 × intervalo mínimo).</summary>
    public static int Capacity(int windowMinutes, int minimumIntervalMinutes)
    {
        if (windowMinutes <= 0)
            return 0;

        // A zero or negative interval counts as one minute, so the division never fails. Example:
        // 600 open minutes with a 15-minute interval fit 600 / 30 = 20 ads.
        return windowMinutes / (2 * Math.Max(1, minimumIntervalMinutes));
    }

    /// <summary>
    /// Lembrete com o teto exato de anúncios que cabem, e qual o sacrifício.
    /// Nulo quando cabe: não cabendo, diz onde ajustar.
    /// </summary>
    public static string? CapacityWarning(int capacity, int totalPlays)
    {
        // Null means everything fits, including when the request equals the capacity exactly.
        if (totalPlays <= capacity)
            return null;

        return $"Hoje cabem {capacity} anúncios; os ativos pedem {totalPlays}. " +
            "Reduza as vezes ao dia de algum anunciante em Frases ou amplie o horário; " +
            "senão, os que não couberem ficam sem tocar no fim do dia.";
    }

    /// <summary>Total de reproduções que o conjunto pede por dia.</summary>
    public static int TotalPlays(IEnumerable<AdEntry> ads) => ads.Sum(ad => Math.Max(ad.DailyPlays, 0));

    /// <summary>Espaçamento real entre anúncios: minutos abertos / total de reproduções.</summary>
    public static double? Gap(int windowMinutes, int totalPlays) =>
        totalPlays > 0 && windowMinutes > 0 ? (double)windowMinutes / totalPlays : null;

    /// <summary>
    /// Horários espaçados igualmente pela janela; cada anúncio recebe suas
    /// vezes ao dia, rodando para o dia não repetir a ordem.
    /// </summary>
    public static IReadOnlyList<AdSlot> PlanDay(
        DateTimeOffset day,
        int windowStartMinutes,
        int windowEndMinutes,
        IReadOnlyList<AdEntry> ads) =>
        PlanDay(day, [new MinuteRange(windowStartMinutes, windowEndMinutes)], ads);

    /// <summary>
    /// Como PlanDay, mas sobre a lista de horários abertos: os espaçamentos
    /// são medidos só em tempo aberto, então intervalo de almoço não vira lacuna nem acúmulo.
    /// </summary>
    public static IReadOnlyList<AdSlot> PlanDay(
        DateTimeOffset day,
        IReadOnlyList<MinuteRange> openRanges,
        IReadOnlyList<AdEntry> ads)
    {
        // Empty ranges are dropped and the rest are sorted, so counting open minutes follows clock
        // order.
        var ranges = openRanges.Where(range => range.Length > 0).OrderBy(range => range.Start).ToList();
        var openMinutes = ranges.Sum(range => range.Length);
        var order = ads.Where(ad => ad.DailyPlays > 0).OrderBy(ad => ad.PhraseId).ToList();
        var plays = TotalPlays(order);
        // Past this check at least one ad remains, so the modulo below never divides by zero.
        if (openMinutes <= 0 || plays == 0)
            return Array.Empty<AdSlot>();

        // Shifting by day of year changes which ad wins ties, so the day does not always start
        // with the same ad.
        var rotation = day.DayOfYear % order.Count;
        // Each play sits at the middle of its share of the day. An ad with 2 plays takes fractions
        // 0.25 and 0.75, and one with 4 takes 0.125, 0.375 and so on. Priority adds the count
        // before the second modulo because a C# remainder can be negative. With 3 ads and rotation
        // 2, index 0 gives -2, which becomes 1.
        var candidates = order
            .SelectMany((ad, index) => Enumerable.Range(0, ad.DailyPlays)
                .Select(k => new
                {
                    Fraction = (k + 0.5) / ad.DailyPlays,
                    Priority = ((index - rotation) % order.Count + order.Count) % order.Count,
                    ad.PhraseId
                }))
            .OrderBy(item => item.Fraction)
            .ThenBy(item => item.Priority)
            .ToList();

        // Para o mesmo anúncio não tocar duas vezes seguidas, escolhe o próximo
        // candidato cujo anúncio difere do anterior; não havendo outro, segue com o primeiro.
        // O desempate continua a rotação diária, então o primeiro do dia ainda gira.
        var remaining = new List<Guid>(plays);
        while (candidates.Count > 0)
        {
            Guid? previous = remaining.Count > 0 ? remaining[^1] : null;
            // Falls back to the first candidate only when every remaining one is the same ad as
            // the last, as happens when one quota outweighs all the others.
            var index = candidates.FindIndex(item => previous is null || item.PhraseId != previous);
            if (index < 0)
                index = 0;
            remaining.Add(candidates[index].PhraseId);
            candidates.RemoveAt(index);
        }

        // Midnight keeps the day's offset, so planned times stay on the caller's clock.
        var midnight = new DateTimeOffset(day.Date, day.Offset);
        var gap = (double)openMinutes / plays;                 // minutos abertos por anúncio
        return remaining.Select((phraseId, index) =>
        {
            // Slot i lands half a gap into its share. Example: 600 open minutes and 4 plays give a
            // gap of 150 and open minutes 75, 225, 375 and 525.
            var position = Math.Floor((index + 0.5) * gap);    // minuto aberto desta vez
            return new AdSlot(midnight.AddMinutes(ClockMinute(ranges, position)), phraseId);
        }).ToList();
    }

    /// <summary>
    /// Minuto do relógio em que a contagem de aberto chega a <paramref name="openMinutes"/>.
    /// Se passa do fim, vira o último minuto aberto do dia.
    /// </summary>
    private static double ClockMinute(IReadOnlyList<MinuteRange> ranges, double openMinutes)
    {
        foreach (var range in ranges)
        {
            // The comparison is strict, so a count equal to a range's length belongs to the start
            // of the next range.
            if (openMinutes < range.Length)
                return range.Start + openMinutes;
            openMinutes -= range.Length;
        }

        // Ranges is never empty here, because open minutes were positive.
        return ranges[^1].End - 1;
    }

    /// <summary>
    /// Próximo anúncio devido: o mais antigo entre as vezes passadas que ainda faltam,
    /// medidas cada anúncio pela sua própria contagem.
    /// </summary>
    public static AdSlot? NextPending(
        DateTimeOffset now,
        IReadOnlyList<AdSlot> plan,
        IReadOnlyDictionary<Guid, int> playedToday,
        DateTimeOffset? lastAdPlayedAt,
        double gapMinutes)
    {
        // No ad plays within half a gap of the last one, however many are overdue.
        if (lastAdPlayedAt is not null && now - lastAdPlayedAt.Value < TimeSpan.FromMinutes(gapMinutes / 2))
            return null;

        return plan
            .GroupBy(slot => slot.PhraseId)
            .Select(group =>
            {
                var slots = group.OrderBy(slot => slot.At).ToList();
                var played = playedToday.GetValueOrDefault(group.Key);
                // The count of plays so far indexes that ad's next slot in time order. That slot
                // is due only once its time has passed, and an ad that has met its quota drops
                // out.
                return played < slots.Count && slots[played].At <= now ? slots[played] : null;
            })
            .Where(slot => slot is not null)
            .OrderBy(slot => slot!.At)
            .FirstOrDefault();
    }
}
