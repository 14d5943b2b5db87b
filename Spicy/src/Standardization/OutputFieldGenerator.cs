/*
 * Runs each input field through the standardizer the factory picks for its name. Outputs whose
 * value equals the input's value are kept. Changed outputs go back on the queue for another pass
 * under their own name, and the loop ends when the queue is empty. Duplicates are removed at the
 * end.
 */
using Spicy.Primitives;
using Spicy.Standardization.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace Spicy.Standardization
{
    public class OutputFieldGenerator
    {
        public OutputFieldGenerator(GarbageValueConfiguration garbageValueConfiguration)
        {
            StandardizerFactory = new StandardizerFactory(garbageValueConfiguration);
        }

        public Field[] GenerateOutputFields(Field[] inputFields)
        {
            var outputFields = new List<Field>();
            var queue = new Queue<Field>(inputFields);
            while (queue.Count > 0)
            {
                var field = queue.Dequeue();
                var standardizer = StandardizerFactory.Create(field.Name);
                foreach (var outputField in standardizer.Standardize(field))
                {
                    // The loop ends only once every standardizer eventually returns values equal
                    // to its input, or nothing at all.
                    if (OutputIsInputField(field, outputField))
                    {
                        outputFields.Add(outputField);
                    }
                    else
                    {
                        queue.Enqueue(outputField);
                    }
                }
            }
            // Distinct depends on Field's equality members, for example when two input fields
            // settle on the same value.
            return outputFields.Distinct().ToArray();
        }

        private bool OutputIsInputField(Field inputField, Field outputField)
        {
            // Only the values are compared, using Equals. A field renamed with the same value is
            // therefore kept directly, while a string "123" and an int 123 count as different.
            return outputField.Value.Equals(inputField.Value);
        }

        public StandardizerFactory StandardizerFactory { get; }
    }
}
