/*
 * Keeps template-generated announcement schedules in the store in step with business hours.
 * PreviewAsync builds the desired schedules through ScheduleTemplates and compares them by id with
 * the stored schedules that carry a TemplateKey, sorting them into recalculated, added and
 * removed. ApplyAsync reruns that preview, optionally backs up the database when stored rows would
 * be overwritten or deleted, then deletes and upserts. Stored schedules without a TemplateKey are
 * never read into the comparison or changed.
 */
namespace CalleVia.Core;

public sealed record ScheduleTemplateChanges(
    IReadOnlyList<AnnouncementSchedule> Recalculated,
    IReadOnlyList<AnnouncementSchedule> Added,
    IReadOnlyList<AnnouncementSchedule> Removed,
    string? BackupPath = null
)
{
    /// <summary>
    /// Every desired schedule whose id is already stored counts as recalculated, even when
    /// identical. Once templates exist, this is true for any hours.
    /// </summary>
    public bool HasChanges => Recalculated.Count + Added.Count + Removed.Count > 0;
}

public sealed class ScheduleTemplateService
{
    private IScheduleStore scheduleStore;
    private IDatabaseBackup? backup;
    private readonly TimeProvider _timeProvider;

    public ScheduleTemplateService(
        IScheduleStore scheduleStore,
        IDatabaseBackup? backup = null,
        TimeProvider? timeProvider = null
    )
    {
        this.scheduleStore = scheduleStore;
        this.backup = backup;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<bool> HasTemplatesAsync(CancellationToken cancellationToken = default)
    {
        return (await scheduleStore.ListAsync(cancellationToken).ConfigureAwait(false))
            .Any(schedule => schedule.TemplateKey is not null);
    }

    public async Task<ScheduleTemplateChanges> PreviewAsync(
        BusinessHours hours,
        CancellationToken cancellationToken = default
    )
    {
        var existing = (await scheduleStore.ListAsync(cancellationToken).ConfigureAwait(false))
            .Where(schedule => schedule.TemplateKey is not null)
            .ToList();
        // ToDictionary throws if two stored template schedules share an id.
        var existingIds = existing.ToDictionary(schedule => schedule.Id);
        // Build stamps every schedule with the current time. For ids already stored, CreatedAt is
        // copied from the stored row, so recalculating keeps the original creation time.
        var desired = ScheduleTemplates
            .Build(hours, _timeProvider.GetUtcNow())
            .Select(schedule => existingIds.TryGetValue(
                    schedule.Id,
                    out var current
                )
                    ? schedule with { CreatedAt = current.CreatedAt }
                    : schedule
            )
            .ToList();
        var desiredIds = desired.Select(schedule => schedule.Id).ToHashSet();
        // Matching is purely by id, and template ids are deterministic per template and day set.
        // Changing which days share hours therefore shows up as removals plus additions, not
        // recalculations.
        return new ScheduleTemplateChanges(
            desired.Where(schedule => existingIds.ContainsKey(schedule.Id)).ToList(),
            desired.Where(schedule => !existingIds.ContainsKey(schedule.Id)).ToList(),
            existing.Where(schedule => !desiredIds.Contains(schedule.Id)).ToList()
        );
    }

    public async Task<ScheduleTemplateChanges> ApplyAsync(
        BusinessHours hours,
        CancellationToken cancellationToken = default
    )
    {
        var changes = await PreviewAsync(hours, cancellationToken).ConfigureAwait(false);
        string? backupPath = null;
        // A backup is made only when stored rows will be overwritten or deleted. A purely additive
        // apply, such as the first one, leaves BackupPath null.
        if (backup is not null && changes.Recalculated.Count + changes.Removed.Count > 0)
        {
            backupPath = await backup.BackupAsync("agendas-modelo", cancellationToken).ConfigureAwait(false);
        }
        // Obsolete template schedules are deleted before the desired set is written.
        foreach (var schedule in changes.Removed)
        {
            await scheduleStore.DeleteAsync(schedule.Id, cancellationToken).ConfigureAwait(false);
        }
        foreach (
            var schedule in changes.Recalculated.Concat(changes.Added)
        )
        {
            await scheduleStore.UpsertAsync(schedule, cancellationToken).ConfigureAwait(false);
        }
        // The returned lists are the previewed ones, with only the backup path added.
        return changes with { BackupPath = backupPath };
    }
}
