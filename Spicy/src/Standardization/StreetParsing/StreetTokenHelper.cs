/*
 * Exposes the StreetToken classification tests as static methods that take the token as an
 * argument, so a test can be used without the token as the receiver. Each method only reads the
 * matching member of the given token; StreetName returns the token's StreetName property directly
 * rather than an Is-prefixed flag.
 */
namespace Spicy.Standardization.StreetParsing
{
    public static class StreetTokenHelper
    {
        public static bool AllNum(StreetToken token) { return token.IsAllNum; }

        public static bool AllWord(StreetToken token) { return token.IsAllWord; }

        public static bool PO(StreetToken token) { return token.IsPO; }

        public static bool StreetNumName(StreetToken token) { return token.IsStreetNumName; }

        public static bool AllWordOrNum(StreetToken token) { return token.IsAllWordOrNum; }

        public static bool StreetFraction(StreetToken token) { return token.IsStreetFraction; }

        public static bool StreetType(StreetToken token) { return token.IsStreetType; }

        public static bool UnitType(StreetToken token) { return token.IsUnitType; }

        public static bool Ordinal(StreetToken token) { return token.IsOrdinal; }

        public static bool HighwayPrefix(StreetToken token) { return token.IsHighwayPrefix; }

        public static bool StreetName(StreetToken token) { return token.StreetName; }

        /// <summary>
        /// The three edit-distance checks pass the given distance straight to the token's own
        /// method. The tolerance rule therefore lives in StreetToken, and these wrappers add no
        /// limit or check of their own.
        /// </summary>
        public static bool OrdinalEditDistanceNoMoreThan(StreetToken token, int distance)
        {
            return token.OrdinalEditDistanceNoMoreThan(distance);
        }

        public static bool StreetTypeEditDistanceNoMoreThan(StreetToken token, int distance)
        {
            return token.StreetTypeEditDistanceNoMoreThan(distance);
        }

        public static bool UnitTypeEditDistanceNoMoreThan(StreetToken token, int distance)
        {
            return token.UnitTypeEditDistanceNoMoreThan(distance);
        }

    }
}
