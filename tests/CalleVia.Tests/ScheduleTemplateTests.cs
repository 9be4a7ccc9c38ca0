/*
 * Checks that applying business hours adds inactive schedule templates, that applying changed
 * hours backs up, recalculates and removes templates while a manual schedule stays untouched, and
 * that bad hours are refused with messages naming the day and the rule.
 */
using CalleVia.Core;

namespace CalleVia.Tests;

public sealed class ScheduleTemplateTests
{
    /// <summary>
    /// Sunday is closed, Saturday is open 480–720 only when asked, and the other days are open
    /// 360–720 and 840–1320, leaving a 720–840 lunch gap.
    /// </summary>
    static BusinessHours Hours(bool saturday) => new(
        BusinessHours.WeekOrder.Select(day => day switch
        {
            DayOfWeek.Sunday => DayHours.Closed(day),
            DayOfWeek.Saturday => saturday ? DayHours.Open(day, new MinuteRange(480, 720)) : DayHours.Closed(day),
            _ => DayHours.Open(day, new MinuteRange(360, 720), new MinuteRange(840, 1320))
        }).ToList());

    [Fact]
    public async Task ApplyCreatesInactiveTemplatesAndRecalculatingBacksUpBeforeReplacing()
    {
        await using var rig = new Rig();
        var templates = new ScheduleTemplateService(rig.Schedules, rig.Store, rig.Clock);
        var manual = Rig.Schedule("Minha agenda", ScheduleKind.Interval, "Avisos", interval: 45);
        await rig.Schedules.UpsertAsync(manual);
        // The welcome and closing templates point at the default phrases the seeder installs.
        foreach (var id in new[] { "1f73495c-e4e0-4703-b103-bdb921b88c01", "1f73495c-e4e0-4703-b103-bdb921b88c02" })
            await rig.Phrases.UpsertAsync(new Phrase(Guid.Parse(id), "Padrão", "Texto", "Institucional", "a.mp3", true, rig.Clock.GetUtcNow(), rig.Clock.GetUtcNow()));

        // With no templates stored yet, this first apply adds 10 templates, needs no backup and
        // recalculates nothing.
        var created = await templates.ApplyAsync(Hours(saturday: true));

        Assert.Null(created.BackupPath);
        Assert.Empty(created.Recalculated);
        Assert.Equal(10, created.Added.Count);
        Assert.All(created.Added, schedule => Assert.False(schedule.IsActive));
        var welcome = created.Added.Single(schedule => schedule.TemplateKey == "boas-vindas:31");
        // The welcome fires at 365, five minutes after the 360 opening, and its window spans 360
        // to 1320.
        Assert.Equal(("Boas-vindas · dias úteis", 365, 360, 1320), (welcome.Name, welcome.FixedTimeMinutes, welcome.WindowStartMinutes, welcome.WindowEndMinutes));
        var hydration = created.Added.Single(schedule => schedule.TemplateKey == "hidratacao:31");
        // The 720–840 lunch gap becomes a break 15 minutes wider on each side: 705–855.
        Assert.Equal([new MinuteRange(705, 855)], hydration.Breaks);
        Assert.Equal(ScheduleTemplates.LegacyIds["hidratacao:31"], hydration.Id);
        Assert.True(await templates.HasTemplatesAsync());

        var recalculated = await templates.ApplyAsync(Hours(saturday: false));

        // Closing Saturday recalculates the five weekday templates, drops the five keyed :32 and
        // writes a backup first.
        Assert.Equal(5, recalculated.Recalculated.Count);
        Assert.Equal(5, recalculated.Removed.Count);
        Assert.All(recalculated.Removed, schedule => Assert.EndsWith(":32", schedule.TemplateKey));
        Assert.True(File.Exists(recalculated.BackupPath));
        var stored = await rig.Schedules.ListAsync();
        // Six are left: the five templates plus the manual schedule, which is unchanged apart from
        // CreatedAt.
        Assert.Equal(6, stored.Count);
        Assert.Equal(manual, stored.Single(schedule => schedule.Id == manual.Id) with { CreatedAt = manual.CreatedAt });
    }

    [Fact]
    public void BusinessHoursValidationNamesTheDayAndTheRule()
    {
        string Refused(params DayHours[] days) => Assert.Throws<ArgumentException>(() => new BusinessHours(days).Validate()).Message;

        // No day is open here either, yet the duplicate message wins, so the duplicate check runs
        // first.
        Assert.Equal("Cada dia da semana deve aparecer uma vez só.", Refused(DayHours.Closed(DayOfWeek.Monday), DayHours.Closed(DayOfWeek.Monday)));
        Assert.Equal("Marque pelo menos um dia aberto.", Refused(DayHours.Closed(DayOfWeek.Monday)));
        // The period 360–380 lasts 20 minutes, under the 30-minute minimum.
        Assert.StartsWith("Segunda: cada horário precisa ficar aberto pelo menos 30", Refused(DayHours.Open(DayOfWeek.Monday, new MinuteRange(360, 380))));
        Assert.StartsWith("Terça: um horário começa antes", Refused(DayHours.Open(DayOfWeek.Tuesday, new MinuteRange(480, 720), new MinuteRange(720, 1080))));
        // A single 50-minute period passes the 30-minute rule but not the one-hour daily minimum.
        Assert.StartsWith("Quarta: a academia precisa ficar aberta pelo menos 1 hora", Refused(DayHours.Open(DayOfWeek.Wednesday, new MinuteRange(480, 530))));
        Assert.StartsWith("Sábado: informe horários entre 00:00 e 24:00", Refused(DayHours.Open(DayOfWeek.Saturday, new MinuteRange(1400, 1500))));

        // The bounds 0 and 1440 are accepted, and days missing from the list are allowed.
        new BusinessHours([DayHours.Open(DayOfWeek.Monday, new MinuteRange(0, 1440))]).Validate();
    }
}
