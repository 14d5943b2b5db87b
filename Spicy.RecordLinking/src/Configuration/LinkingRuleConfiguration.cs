/*
 * Describes linking rules in an XML-serializable form: two lists of rule sets, each holding rules,
 * and each rule a set of clauses that all must pass, where a clause tests one identifier score
 * against a value. RuleBasedRecordLinker turns the definite sets and then the possible sets into
 * strategies, in that order.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Spicy.RecordLinking.Configuration
{
    public class LinkingRuleConfiguration
    {
        public LinkingRuleSet[] DefiniteLinkRules { get; set; }
        public LinkingRuleSet[] PossibleLinkRules { get; set; }
    }

    public class LinkingRuleSet
    {
        /// <summary>
        /// Rules appear as repeated Rule elements directly inside the rule set element, with no
        /// wrapping array element.
        /// </summary>
        [XmlElement("Rule")]
        public LinkingRule[] Rules { get; set; }

        [XmlAttribute]
        public string ID { get; set; }

        /// <summary>
        /// Comma-separated data source names. Blank or absent means the set applies to every pair.
        /// </summary>
        [XmlAttribute]
        public string ApplicableDataSources { get; set; }
    }

    public class LinkingRule
    {
        private string _id;
        private LinkingRuleClause[] _ruleClauses;

        [XmlElement("Clause")]
        public LinkingRuleClause[] RuleClauses
        {
            get { return _ruleClauses; }
            set { _ruleClauses = value; }
        }

        [XmlAttribute]
        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }
    }

    public enum LinkingRuleClauseComparison
    {
        GreaterThanOrEqual,
        Equal
    }

    [System.Diagnostics.DebuggerDisplay("{Identifier}>={Score}")]
    public class LinkingRuleClause
    {
        private string _identifier;
        private decimal _minimumScore;
        private LinkingRuleClauseComparison _comparisonType;

        [XmlAttribute]
        public string Identifier
        {
            get { return _identifier; }
            set { _identifier = value; }
        }

        [XmlAttribute]
        public decimal Score
        {
            get { return _minimumScore; }
            set { _minimumScore = value; }
        }

        /// <summary>
        /// A missing attribute leaves the enum at its zero value, GreaterThanOrEqual, which matches
        /// the declared default, so that value is also left out when serializing.
        /// </summary>
        [XmlAttribute, DefaultValue(LinkingRuleClauseComparison.GreaterThanOrEqual)]
        public LinkingRuleClauseComparison ComparisonType
        {
            get { return _comparisonType; }
            set { _comparisonType = value; }
        }
    }
}
