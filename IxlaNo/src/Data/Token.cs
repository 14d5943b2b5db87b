/*
 * Immutable token produced by the tokenizer, holding its kind, the input index where it starts,
 * and the text of symbols; ToString yields a quoted form for error messages.
 */
namespace IxlaNo.Data
{
    internal class Token
    {
        public Token(TokenKind kind, int position) : this(kind, position, null)
        {
        }

        public Token(TokenKind kind, int position, string value)
        {
            Kind = kind;
            Position = position;
            Value = value;
        }

        public TokenKind Kind { get; private set; }

        public int Position { get; private set; }

        public string Value { get; private set; }

        /// <summary>
        /// Punctuation is shown quoted, symbols with their text quoted, and any other kind as an
        /// empty string.
        /// </summary>
        public override string ToString()
        {
            switch (Kind)
            {
                case TokenKind.EndOfInput : return "end of input";
                case TokenKind.Dot : return "'.'";
                case TokenKind.Comma : return "','";
                case TokenKind.OpenParenthesis : return "'('";
                case TokenKind.CloseParenthesis : return "')'";
                case TokenKind.Arrow : return "'=>'";
                case TokenKind.Symbol : return string.Format("'{0}'", Value);
                default : return string.Empty;
            }
        }
    }
}
