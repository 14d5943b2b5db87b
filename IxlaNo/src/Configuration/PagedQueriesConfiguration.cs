/*
 * Paged-query settings; the constructor sets defaults of 20 minutes expiry and 1000 consecutive
 * misses before deserialization overrides them.
 */
namespace IxlaNo.Configuration
{
    public class PagedQueriesConfiguration
    {
        public PagedQueriesConfiguration() {
            this.ExpirationMinutes = 20;
            this.MaxConsecutiveMisses = 1000;
        }

        public int ExpirationMinutes { get; set; }
        public int MaxConsecutiveMisses { get; set; }
    }
}
