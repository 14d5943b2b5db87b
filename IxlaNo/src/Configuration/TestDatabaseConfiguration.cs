/*
 * Configuration section holding a single test database setting, loaded through the generic
 * serializable section.
 */
using IxlaNo.Data.Configuration;

namespace IxlaNo.Configuration
{
    public class TestDatabaseConfigurationSection : SerializableConfigurationSection<TestDatabaseConfiguration>
    {
    }

    public class TestDatabaseConfiguration
    {
        public DatabaseConfiguration TestDatabase { get; set; }
    }
}
