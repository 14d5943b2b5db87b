/*
 * Internal token kinds: end of input, punctuation, arrow and symbol.
 */
#region
#endregion

namespace IxlaNo.Data
{
    internal enum TokenKind
    {
        EndOfInput,
        Dot,
        Comma,
        OpenParenthesis,
        CloseParenthesis,
        Arrow,
        Symbol,
    }
}
