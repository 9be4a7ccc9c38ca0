/*
 * Carries counts of added or upgraded content, and whether it was already applied.
 */
namespace CalleVia.Core;

public sealed record DefaultContentSeedResult(bool WasAlreadyApplied, int PhrasesAdded, int SchedulesAdded, int ProfessionalPhrasesUpgraded = 0);
