/*
 * Splits an expression string into tokens one call at a time: whitespace is skipped, punctuation
 * and the two-character arrow '=>' become single tokens, and runs of letters, digits and
 * underscores become symbols. Reading past the end yields end-of-input tokens indefinitely, and
 * any other character raises an ExpressionParsingException naming its position.
 */
using System;
using System.Linq;
using System.Text;

namespace IxlaNo.Data
{
    internal class Tokenizer
    {
        /// <summary>
        /// Returned by Current past the end; a literal NUL character in the input also reads as end
        /// of input.
        /// </summary>
        private const char EndOfInput = '\0';
        private readonly string _input;
        private int _currentIndex;

        public Tokenizer(string input)
        {
            // Null input is treated as empty, giving only end-of-input tokens.
            _input = input ?? string.Empty;
            _currentIndex = 0;
        }

        public string Input
        {
            get { return _input; }
        }

        public Token GetNextToken()
        {
            while (char.IsWhiteSpace(Current()))
            {
                Next();
            }

            // Position is taken after whitespace is skipped, so it points at the token's first
            // character.
            int position = _currentIndex;
            switch (Current())
            {
                case EndOfInput:
                    return new Token(TokenKind.EndOfInput, position);
                case '.':
                    Next();
                    return new Token(TokenKind.Dot, position);
                case ',':
                    Next();
                    return new Token(TokenKind.Comma, position);
                case '(':
                    Next();
                    return new Token(TokenKind.OpenParenthesis, position);
                case ')':
                    Next();
                    return new Token(TokenKind.CloseParenthesis, position);
                case '=':
                    Next();
                    // A lone '=' is an error; the message reports the character after it.
                    if (Current() != '>')
                    {
                        throw CreateTokenizerException("'>'");
                    }

                    Next();
                    return new Token(TokenKind.Arrow, position);
                default:
                    // Symbols start with an ASCII letter or underscore and may continue with
                    // digits: "a_1.b" gives Symbol a_1, Dot, Symbol b.
                    if (!IsSymbolStartCharacter(Current()))
                    {
                        throw CreateTokenizerException("end of input, letter, '_', '.', '(', ')', '='");
                    }

                    var buffer = new StringBuilder();
                    do
                    {
                        buffer.Append(Current());
                        Next();
                    } while (IsSymbolInnerCharacter(Current()));

                    return new Token(TokenKind.Symbol, position, buffer.ToString());
            }
        }

        private char Current()
        {
            if (_currentIndex >= _input.Length)
            {
                return EndOfInput;
            }

            return _input[_currentIndex];
        }

        private void Next()
        {
            // Next never moves past the end, so Current keeps returning EndOfInput.
            if (_currentIndex < _input.Length)
            {
                _currentIndex++;
            }
        }

        private bool IsSymbolStartCharacter(char c)
        {
            return c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c == '_';
        }

        private bool IsSymbolInnerCharacter(char c)
        {
            return IsSymbolStartCharacter(c) || c >= '0' && c <= '9';
        }

        private ExpressionParsingException CreateTokenizerException(string expectedCharacters)
        {
            return new ExpressionParsingException(_input, "unexpected character '{0}' at position {1}. Expected characters: {2}", Current(), _currentIndex, expectedCharacters);
        }
    }
}
