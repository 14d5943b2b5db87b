/*
 * Standardizes an SSN through a fixed chain: numeric, left-padding to nine with '0', then the
 * garbage check. When a field named SSN survives, it also appends a LastFourSSN field built from
 * that field's value by a right-direction trimming standardizer of length 4.
 */
using System.Linq;
using Spicy.Primitives;

namespace Spicy.Standardization
{
    public class SsnStandardizer : IStandardizer
    {
        private CompositeStandardizer _standardizer;

        public SsnStandardizer(GarbageValueStandardizer garbageValueStandardizer)
        {
            _standardizer = new CompositeStandardizer();
            _standardizer.AddStandardizer(new NumericStandardizer());
            _standardizer.AddStandardizer(new PaddingStringStandardizer(StringDirection.Left, 9, '0'));
            _standardizer.AddStandardizer(garbageValueStandardizer);
        }

        public Field[] Standardize(Spicy.Primitives.Field inputField)
        {
            var ssnFields = _standardizer.Standardize(inputField);
            // The match is by name, so an input field named anything other than "SSN" never yields
            // a LastFourSSN field.
            var standardizedSsn = ssnFields.FirstOrDefault(f => f.Name == "SSN");
            if (standardizedSsn != null)
            {
                var lastFourFormatter = new TrimmingStringStandardizer(StringDirection.Right, 4);
                var lastFourFields = lastFourFormatter.Standardize(new Field { Name = "LastFourSSN", Value = standardizedSsn.Value });
                // The extra field is appended after the SSN outputs, so callers see the SSN first.
                return ssnFields.Concat(lastFourFields).ToArray();
            }

            return ssnFields;
        }
    }
}
