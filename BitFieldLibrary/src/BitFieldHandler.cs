/*
 * Builds integer masks of ModularityType flags with bitwise OR and tests membership against them.
 */
namespace BitFieldLibrary
{
    public static class BitFieldHandler
    {
        public static bool isSet(int source, ModularityType compareTo)
        {
            // A source holding All passes for any compareTo; otherwise every bit of compareTo must
            // be present, so source 6 passes for Billing but not Preop.
            return ((source & (int)ModularityType.All) == (int)ModularityType.All) || ((source & (int)compareTo) == (int)compareTo);
        }

        public static int merge(int a, int b)
        {
            return (a | b);
        }
        public static int merge(int a, ModularityType b)
        {
            return (a | (int)b);
        }
    }
}
