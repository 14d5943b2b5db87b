/*
 * Chains standardizers in the order they were added, running each one on every field the previous
 * step produced, so a step can fan one field out into several or drop it entirely. With no
 * standardizers added, the input field comes back alone.
 */
using Spicy.Primitives;
using System.Collections.Generic;
using System.Linq;

namespace Spicy.Standardization
{
    public class CompositeStandardizer : IStandardizer
    {
        List<IStandardizer> _standardizerList = new List<IStandardizer>();

        public Field[] Standardize(Field inputField)
        {
            var fieldsToStandardize = new List<Field>();
            fieldsToStandardize.Add(inputField);

            foreach (var standardizer in _standardizerList)
            {
                var newFieldsToProcess = new List<Field>();
                foreach (var fieldToStandardize in fieldsToStandardize)
                {
                    newFieldsToProcess.AddRange(standardizer.Standardize(fieldToStandardize));
                }

                // If a step returns empty arrays for all its fields, the set becomes empty, and
                // every later step then has nothing to process.
                fieldsToStandardize = newFieldsToProcess;
            }

            return fieldsToStandardize.ToArray();
        }

        public void AddStandardizer(IStandardizer standardizer)
        {
            _standardizerList.Add(standardizer);
        }
    }
}
