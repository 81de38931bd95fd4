/*
 * Enumerates three log modes: held in memory, appended, or newly created.
 */
namespace ForeignMigratorCore
{
    public enum MigrLogType
    {
        MemoryLog,
        AppendToLog,
        CreateLog
    }
}
