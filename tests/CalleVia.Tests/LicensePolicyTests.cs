using CalleVia.Accounts;

namespace CalleVia.Tests;

public sealed class LicensePolicyTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    static AccountProfile Profile(string status, double daysLeft = 20, string? source = null, PixStatus? pix = null, bool deviceActive = true, double checkedDaysAgo = 0) =>
        new(Guid.NewGuid(), "gestor@academia.example", "Academia", status, Now.AddDays(daysLeft), Now.AddDays(-checkedDaysAgo),
            DeviceActive: deviceActive, ActiveDeviceName: "RECEPCAO", LicenseSource: source, Pix: pix);

    static PixStatus Pix(DateTimeOffset? dueAt = null, bool renewalNotice = false) =>
        new(true, null, null, renewalNotice, [], null, DueAt: dueAt);

    [Fact]
    public void ActiveTrialAndCourtesyPlayWhileAnotherComputerOrNoLicenceDoesNot()
    {
        var active = LicensePolicy.Evaluate(Profile("active"), false, Now);
        Assert.Equal((LicenseState.Valid, true, false, "Assinatura ativa."), (active.State, active.IsUsable, active.ShowWarning, active.Message));
        Assert.Equal("Período de teste.", LicensePolicy.Evaluate(Profile("trial"), false, Now).Message);
        // A courtesy licence stays usable even 400 days past its date.
        Assert.True(LicensePolicy.Evaluate(Profile("courtesy", daysLeft: -400), false, Now).IsUsable);

        var elsewhere = LicensePolicy.Evaluate(Profile("active", deviceActive: false), false, Now);
        Assert.False(elsewhere.IsUsable);
        Assert.Contains("RECEPCAO", elsewhere.Message);
        Assert.False(LicensePolicy.Evaluate(Profile("inactive"), false, Now).IsUsable);
        Assert.False(LicensePolicy.Evaluate(null, false, Now).IsUsable);
        // Being offline gives an already expired trial no grace.
        Assert.False(LicensePolicy.Evaluate(Profile("trial", daysLeft: -1), true, Now).IsUsable);
    }

    [Fact]
    public void OfflineSubscriptionGetsSevenDaysOfGraceThenExpires()
    {
        // After four days without confirmation the licence is still valid, with a warning. It is
        // usable until expiry plus seven days: 20 + 7 = 27.
        var warned = LicensePolicy.Evaluate(Profile("active", checkedDaysAgo: 4), true, Now);
        Assert.Equal((LicenseState.Valid, 4, true), (warned.State, warned.DaysWithoutConfirmation, warned.ShowWarning));
        Assert.Equal(Now.AddDays(27), warned.UsableUntil);

        // It expired 3 days ago, so the grace ends 7 − 3 = 4 days from now.
        var grace = LicensePolicy.Evaluate(Profile("active", daysLeft: -3, checkedDaysAgo: 10), true, Now);
        Assert.Equal((LicenseState.OfflineGrace, Now.AddDays(4)), (grace.State, grace.UsableUntil));
        Assert.True(grace.IsUsable);

        // Eight days past expiry is beyond the seven days of grace.
        var expired = LicensePolicy.Evaluate(Profile("active", daysLeft: -8, checkedDaysAgo: 15), true, Now);
        Assert.Equal(LicenseState.Expired, expired.State);
        Assert.Equal("A licença não pôde ser confirmada a tempo. Conecte à internet e atualize a licença.", expired.Message);
        // Online, an expired licence gets no grace.
        Assert.Equal(LicenseState.Expired, LicensePolicy.Evaluate(Profile("active", daysLeft: -3), false, Now).State);
    }

    [Fact]
    public void PixRenewalNoticeAndOverduePaymentWarnWhilePlaying()
    {
        var notice = LicensePolicy.Evaluate(Profile("active", daysLeft: 5, source: "pix", pix: Pix(renewalNotice: true)), false, Now);
        Assert.Equal((LicenseState.Valid, true), (notice.State, notice.ShowWarning));
        Assert.StartsWith("Sua licença vence em 5 dias", notice.Message);
        // The server's flag decides when it sent one; the seven-day rule applies only without it.
        Assert.Equal("Assinatura ativa.", LicensePolicy.Evaluate(Profile("active", daysLeft: 5, source: "pix", pix: Pix()), false, Now).Message);
        // With no Pix status at all, the seven-day rule applies: 5 days left is within it.
        Assert.StartsWith("Sua licença vence em 5 dias", LicensePolicy.Evaluate(Profile("active", daysLeft: 5, source: "pix"), false, Now).Message);

        // The payment due date has passed but the licence still has 2 days left, so it keeps
        // playing with a warning.
        var overdue = LicensePolicy.Evaluate(Profile("active", daysLeft: 2, source: "pix", pix: Pix(dueAt: Now.AddDays(-1))), false, Now);
        Assert.True(overdue.IsUsable);
        Assert.True(overdue.ShowWarning);
        Assert.StartsWith("Sua licença venceu em", overdue.Message);
    }

    [Fact]
    public void ClockSetBackDoesNotExtendTheLicence()
    {
        var profile = Profile("active", daysLeft: 2, checkedDaysAgo: 1);

        // The highest time seen, now + 3, is past the expiry at now + 2, so the licence counts as
        // expired even though the clock reads now.
        var evaluation = LicensePolicy.Evaluate(profile, false, Now, highestSeen: Now.AddDays(3));

        Assert.Equal(LicenseState.Expired, evaluation.State);
        Assert.Equal(LicenseState.Valid, LicensePolicy.Evaluate(profile, false, Now, highestSeen: Now.AddDays(1)).State);
    }

    [Fact]
    public void FreeImportOnlyWithoutAPaidLicenceOrOffAManagedComputer()
    {
        // A missing or inactive profile allows free import, and an active one blocks it. When the
        // first flag is false, the second must be false too.
        Assert.True(LicensePolicy.AllowsFreeImport(true, true, null));
        Assert.True(LicensePolicy.AllowsFreeImport(true, true, Profile("inactive")));
        Assert.False(LicensePolicy.AllowsFreeImport(true, true, Profile("active")));
        Assert.False(LicensePolicy.AllowsFreeImport(false, true, null));
        Assert.True(LicensePolicy.AllowsFreeImport(false, false, null));
    }
}
