/*
 * Turns an account profile and the computer's online state into a license verdict for the UI: a
 * state, a usable-until time, the days without confirmation, a warning flag and a Portuguese
 * message. Evaluate does the core work. It picks a clock value that cannot be moved backwards,
 * applies the courtesy, device and status checks, then ranks several warning conditions to choose
 * one message. The other helpers cover signed-out managed computers, whether import is free, and
 * fixed results for named simulations.
 */
namespace CalleVia.Accounts;

using System.Globalization;

public static class LicensePolicy
{
    /// <summary>
    /// How long past ValidUntil an active license keeps working while offline. It is also added to
    /// the expiry that Evaluate returns when the license is active and offline.
    /// </summary>
    public static readonly TimeSpan OfflineTolerance = TimeSpan.FromDays(7);
    /// <summary>
    /// Once offline time since CheckedAt reaches this, the unconfirmed-license warning outranks
    /// every other message.
    /// </summary>
    public static readonly TimeSpan WarnAfterWithoutConfirmation = TimeSpan.FromDays(3);
    public static readonly TimeSpan PixRenewalNotice = TimeSpan.FromDays(7);
    public static readonly TimeSpan EndingNotice = TimeSpan.FromDays(2);

    private static string EndingMessage(AccountProfile profile, DateTimeOffset validUntil, int left)
    {
        // A left of 1 or less shows the exact time of day; larger values show the day count and
        // the date.
        var when = left <= 1 ? $"hoje ({validUntil.ToLocalTime():dd/MM HH:mm})" : $"em {left} dias ({validUntil.ToLocalTime():dd/MM})";
        // Only a card trial whose renewal was not cancelled rolls into a subscription on its own;
        // every other case warns that the app will be blocked.
        if (profile.LicenseStatus == "trial" && profile.LicenseSource == "card" && !profile.RenewalCancelled)
            return $"Seu teste termina {when}. A assinatura começa sozinha no cartão cadastrado.";
        return (profile.LicenseStatus == "trial" ? "Seu teste termina" : "Seu acesso termina") + $" {when}. Depois o CalleVia fica bloqueado até a assinatura; agendas e frases ficam salvas.";
    }

    private static string FirstMonth(AccountProfile profile)
    {
        // Looks up the monthly plan by its key. Without Pix data or without that plan, the text
        // leaves out the price.
        var plan = profile.Pix?.Plans.FirstOrDefault(plan => plan.Key == "mensal");
        return plan is null ? "o 1º mês" : $"o 1º mês ({plan.Price.ToString("C", CultureInfo.GetCultureInfo("pt-BR"))})";
    }

    public static LicenseEvaluation Evaluate(AccountProfile? profile, bool offline, DateTimeOffset now,
        DateTimeOffset? highestSeen = null)
    {
        if (profile is null)
            return new(LicenseState.Expired, null, 0, false, "Entre na conta para confirmar a licença deste computador.");
        if (profile.LicenseStatus == "courtesy")
            return new(LicenseState.Valid, null, 0, false, "Licença cortesia.");
        if (!profile.DeviceActive)
            return new(LicenseState.Expired, null, 0, true, $"A licença está em uso em outro computador ({profile.ActiveDeviceName ?? "outro computador"}). Para usar aqui, clique em USAR NESTE COMPUTADOR na aba Conta.");

        // Takes the latest of now, highestSeen and CheckedAt, so setting the clock back cannot
        // make an expired license look valid or shorten the offline time.
        var usable = Max(now, Max(highestSeen ?? now, profile.CheckedAt));
        // When online this counts as zero. When offline, CheckedAt on day 0 and usable on day 4.6
        // give 4.6 days, which is floored to 4 below.
        var withoutConfirmation = offline ? usable - profile.CheckedAt : TimeSpan.Zero;
        var daysWithoutConfirmation = Math.Max(0, (int)Math.Floor(withoutConfirmation.TotalDays));
        var active = profile.LicenseStatus == "active";
        // Any status other than active or trial, or a missing ValidUntil, ends as expired.
        if (!(active || profile.LicenseStatus == "trial") || profile.ValidUntil is not { } validUntil)
            return new(LicenseState.Expired, null, daysWithoutConfirmation, true, "Seu teste terminou. Assine para voltar a usar o CalleVia.");
        if (usable < validUntil)
        {
            // The message chain below takes the first true flag in this order: warn (offline three
            // days or more), overdue Pix payment, Pix renewal notice, pix-trial end notice, then
            // the generic ending notice.
            var warn = withoutConfirmation >= WarnAfterWithoutConfirmation;
            var paid = profile.LicenseSource is "pix" or "pix-trial";
            var paymentDue = paid ? profile.Pix?.DueAt : null;
            var overdue = !warn && paymentDue is { } due && due <= usable;
            // A RenewalNotice value in the Pix data decides on its own; the seven-day window
            // applies only when that value is absent.
            var notice = !warn && !overdue && active && profile.LicenseSource == "pix" && (profile.Pix?.RenewalNotice ?? validUntil - usable <= PixRenewalNotice);
            // Rounded up with a minimum of 1. For example, 1.2 days left shows 2, and 0.3 days
            // shows 1, which the trial texts render as today.
            var daysLeft = Math.Max(1, (int)Math.Ceiling((validUntil - usable).TotalDays));
            var soonToEnd = !warn && !overdue && profile.LicenseSource == "pix-trial" && validUntil - usable <= EndingNotice;
            var ending = !warn && !notice && !overdue && !soonToEnd && validUntil - usable <= EndingNotice && (!active || profile.RenewalCancelled) && !paid;
            var message = warn
                ? $"Sem confirmar a licença há {daysWithoutConfirmation} dias. Conecte este computador à internet e atualize a licença."
                : overdue ? $"{(profile.LicenseSource == "pix-trial" ? "Seu teste terminou" : "Sua licença venceu")} em {paymentDue!.Value.ToLocalTime():dd/MM}. A locução segue até {validUntil.ToLocalTime():dd/MM HH:mm}; pague por Pix na aba Conta para não pausar."
                : notice ? $"Sua licença vence em {daysLeft} {(daysLeft == 1 ? "dia" : "dias")} ({validUntil.ToLocalTime():dd/MM}). Renove por Pix na aba Conta."
                : soonToEnd ? $"Seu teste termina {(daysLeft <= 1 ? $"hoje ({validUntil.ToLocalTime():dd/MM HH:mm})" : $"em {daysLeft} dias ({validUntil.ToLocalTime():dd/MM})")}. "
                    + $"Pague {FirstMonth(profile)} na aba Conta: o mês começa quando o teste acaba."
                : ending ? EndingMessage(profile, validUntil, daysLeft)
                : active ? "Assinatura ativa."
                : "Período de teste.";
            // Every notice also raises the warning flag, so warn is false only for the plain
            // status lines.
            warn |= overdue || notice || soonToEnd || ending;
            // An active license checked offline reports ValidUntil plus the tolerance, which
            // matches the grace branch below.
            return new(LicenseState.Valid, active && offline ? validUntil + OfflineTolerance : validUntil, daysWithoutConfirmation, warn, message);
        }
        // Past ValidUntil, only an active license that is offline gets the extra seven days;
        // trials and online checks fall through to expired.
        if (offline && active && usable < validUntil + OfflineTolerance)
        {
            var grace = validUntil + OfflineTolerance;
            return new(LicenseState.OfflineGrace, grace, daysWithoutConfirmation, true,
                $"Não foi possível confirmar a renovação. Conecte à internet até {grace.ToLocalTime():dd/MM/yyyy HH:mm} para manter a licença.");
        }
        return new(LicenseState.Expired, null, daysWithoutConfirmation, true,
            offline ? "A licença não pôde ser confirmada a tempo. Conecte à internet e atualize a licença."
                : "Sua licença terminou. Assine para voltar a usar o CalleVia.");
    }

    public static LicenseEvaluation SignedOutManagedComputer() =>
        new(LicenseState.Expired, null, 0, true, "Entre na conta da academia na aba Conta para usar o CalleVia neste computador. Ainda não tem conta? Crie na aba Conta e comece o teste de 7 dias.");

    /// <summary>
    /// When signed in, import is free only with no profile or with courtesy or inactive status.
    /// When signed out, it is free except on managed computers.
    /// </summary>
    public static bool AllowsFreeImport(bool signedIn, bool managedComputer, AccountProfile? profile) => signedIn
        ? profile is null || profile.LicenseStatus is "courtesy" or "inactive"
        : !managedComputer;

    /// <summary>
    /// Matches a trimmed, case-insensitive name to a fixed fake result; null or unknown names
    /// return null.
    /// </summary>
    public static LicenseEvaluation? Simulate(string? simulation, DateTimeOffset now)
        => simulation?.Trim().ToLowerInvariant() switch
        {
            "aviso" => new(LicenseState.Valid, now.AddDays(10), 4, true,
                "[SIMULAÇÃO] Sem confirmar a licença há 4 dias. Conecte este computador à internet e atualize a licença."),
            "tolerancia" => new(LicenseState.OfflineGrace, now.AddDays(3), 9, true,
                $"[SIMULAÇÃO] Não foi possível confirmar a renovação. Conecte à internet até {now.AddDays(3).ToLocalTime():dd/MM/yyyy HH:mm} para manter a licença."),
            "outro-computador" => new(LicenseState.Expired, null, 0, true,
                "[SIMULAÇÃO] A licença está em uso em outro computador (ESCRITORIO). Para usar aqui, clique em USAR NESTE COMPUTADOR na aba Conta."),
            "vencida" => new(LicenseState.Expired, null, 12, true,
                "[SIMULAÇÃO] A licença não pôde ser confirmada a tempo. Conecte à internet e atualize a licença."),
            _ => null
        };

    /// <summary>
    /// Ties return left.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right) => left >= right ? left : right;
}
