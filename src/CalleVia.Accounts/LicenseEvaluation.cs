using System;

namespace CalleVia.Accounts;

// Resultado da avaliacao da licenca do aparelho.
public sealed record LicenseEvaluation(
    LicenseState State,
    DateTimeOffset? UsableUntil,
    int DaysWithoutConfirmation,
    bool ShowWarning,
    string Message)
{
    /// <summary>
    /// Only Valid and OfflineGrace allow use; every other state blocks the app.
    /// </summary>
    public bool IsUsable => State is LicenseState.Valid or LicenseState.OfflineGrace;
}
