/*
 * Holds an identifier's agreement and disagreement weights, together with the identifier's offset
 * in the similarity arrays, which is resolved once from its name.
 */
namespace Spicy.RecordLinking
{
    ///
    /// Represents the agreement and disagreement weight values for that identifier
    ///
    public class IdentifierWeight
    {
        private decimal _agreementWeight;
        private decimal _disagreementWeight;
        public readonly int IdentifierIndex;

        public IdentifierWeight(string identifier, decimal agreementWeight, decimal disagreementWeight)
        {
            _agreementWeight = agreementWeight;
            _disagreementWeight = disagreementWeight;
            // The name lookup ignores case and throws for a name that is neither a known
            // identifier nor a macro, so a bad name fails when the weight is constructed.
            this.IdentifierIndex = RecordPairSimilarity.AllIdentifierTypes[identifier];
        }

        public decimal AgreementWeight
        {
            get { return _agreementWeight; }
            set { _agreementWeight = value; }
        }

        public decimal DisagreementWeight
        {
            get { return _disagreementWeight; }
            set { _disagreementWeight = value; }
        }
    }
}
