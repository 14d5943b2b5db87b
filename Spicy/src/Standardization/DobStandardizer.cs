/*
 * Accepts a date of birth only when the field's value is a boxed DateTime and its yyyy-MM-dd text
 * passes the shared garbage-value check. In that case it returns the original field unchanged;
 * otherwise it returns an empty array.
 */
using Spicy.Primitives;
using System;

namespace Spicy.Standardization
{
    public class DobStandardizer : IStandardizer
    {
        private GarbageValueStandardizer _standardizer;

        public DobStandardizer(GarbageValueStandardizer garbageValueStandardizer)
        {
            _standardizer = garbageValueStandardizer;
        }

        public Field[] Standardize(Field inputField)
        {
            // The "as DateTime?" cast yields null for any other type, so a date held as a string
            // is rejected here.
            var inputDateTime = inputField.Value as DateTime?;
            if (!inputDateTime.HasValue)
            {
                return new Field[0];
            }

            // This text is built only for the garbage check and is never returned.
            var dobString = inputDateTime.Value.ToString("yyyy-MM-dd");
            var garbageTest = _standardizer.Standardize(new Field { Name = inputField.Name, Value = dobString });
            if (garbageTest == null || garbageTest.Length == 0)
            {
                return new Field[0];
            }

            return new Field[] { inputField };
        }
    }
}
