/*
 * Lists five migration outcomes, with Fresh as 0 and so the default.
 */
namespace Overtime.Logic;

public enum MigrationOutcome
{
    Fresh,
    UpToDate,
    Migrated,
    NewerThanBuild,
    Malformed,
}
