/*
 * Describes asynchronous storage of announcement schedules; all three calls take an optional
 * cancellation token.
 */
namespace CalleVia.Core;

public interface IScheduleStore
{
    Task<IReadOnlyList<AnnouncementSchedule>> ListAsync(CancellationToken cancellationToken = default);
    Task UpsertAsync(AnnouncementSchedule schedule, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removal is keyed by the Guid alone.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
