/*
 * Contract for running migrations against the database that a DatabaseConfiguration describes.
 */
using IxlaNo.Data.Configuration;

namespace IxlaNo.Data
{
    public interface IDatabaseMigrator
    {
        void Migrate(DatabaseConfiguration dbConfiguration);
    }
}
