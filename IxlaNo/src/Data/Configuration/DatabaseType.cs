/*
 * Selects which kind of database a configuration targets: MsSql or LocalDb.
 */
namespace IxlaNo.Data.Configuration
{
    public enum DatabaseType
    {
        MsSql,
        LocalDb
    }
}
