// Stand-in for the maker's formula parser (FENDALIO.Formulas): splits a formula into tokens, a
// function call being a container of its name, arguments and closing parenthesis. A reference,
// with its quoted or bracketed prefix and a ':' range, is one token.
using System.Collections.Generic;
using System.Linq;

namespace FENDALIO.Formulas
{
    public interface IFormulaToken
    {
        /// <summary>
        /// The token's offset in the formula text.
        /// </summary>
        int TokenStart { get; }
    }

    public interface IFormulaTokenContainer : IFormulaToken
    {
        IEnumerable<IFormulaToken> Tokens { get; }
    }

    public interface IFormula
    {
        IEnumerable<IFormulaToken> Tokens { get; }
    }

    public class FormulaParsingOptions
    {
        /// <summary>
        /// Keeps runs of whitespace as tokens of their own; otherwise they are dropped.
        /// </summary>
        public bool PreserveWhitespace { get; set; }
    }

    public static class Formula
    {
        private const string Operators = "+-*/^&%=<>,;{}";

        /// <summary>
        /// False for unbalanced quotes, brackets or parentheses.
        /// </summary>
        public static bool TryParse(string text, FormulaParsingOptions options, out IFormula formula)
        {
            var tokens = new List<IFormulaToken>();
            int i = 0;
            formula = null;
            if (!ParseSequence(text ?? string.Empty, ref i, false, options.PreserveWhitespace, tokens))
            {
                return false;
            }
            formula = new ParsedFormula(tokens);
            return true;
        }

        /// <summary>
        /// Reads tokens up to the end of the text or, inside a call, up to its closing
        /// parenthesis, where it stops.
        /// </summary>
        private static bool ParseSequence(string s, ref int i, bool inCall, bool keepWhitespace, List<IFormulaToken> into)
        {
            int depth = 0;
            while (i < s.Length)
            {
                int start = i;
                char c = s[i];
                if (char.IsWhiteSpace(c))
                {
                    while (i < s.Length && char.IsWhiteSpace(s[i]))
                    {
                        i++;
                    }
                    if (keepWhitespace)
                    {
                        into.Add(new Token(s.Substring(start, i - start), start));
                    }
                    continue;
                }
                if (c == ')' && depth == 0)
                {
                    return inCall;
                }
                if (c == '"')
                {
                    if (!SkipQuoted(s, ref i))
                    {
                        return false;
                    }
                }
                else if (c == '(' || c == ')')
                {
                    depth += c == '(' ? 1 : -1;
                    i++;
                }
                else if (Operators.IndexOf(c) >= 0)
                {
                    i++;
                    if (i < s.Length && (c == '<' || c == '>') && (s[i] == '=' || (c == '<' && s[i] == '>')))
                    {
                        i++;
                    }
                }
                else
                {
                    if (!SkipOperand(s, ref i))
                    {
                        return false;
                    }
                    if (i < s.Length && s[i] == '(')
                    {
                        i++;
                        var call = new TokenContainer(start);
                        call.Children.Add(new Token(s.Substring(start, i - start), start));
                        if (!ParseSequence(s, ref i, true, keepWhitespace, call.Children))
                        {
                            return false;
                        }
                        call.Children.Add(new Token(")", i));
                        i++;
                        call.Text = s.Substring(start, i - start);
                        into.Add(call);
                        continue;
                    }
                }
                into.Add(new Token(s.Substring(start, i - start), start));
            }
            return !inCall && depth == 0;
        }

        /// <summary>
        /// Skips a name, number or reference: quoted and bracketed parts included, up to
        /// whitespace, an operator, a string or a parenthesis.
        /// </summary>
        private static bool SkipOperand(string s, ref int i)
        {
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '\'')
                {
                    if (!SkipQuoted(s, ref i))
                    {
                        return false;
                    }
                }
                else if (c == '[')
                {
                    int close = s.IndexOf(']', i);
                    if (close < 0)
                    {
                        return false;
                    }
                    i = close + 1;
                }
                else if (c == ']')
                {
                    return false;
                }
                else if (char.IsWhiteSpace(c) || c == '"' || c == '(' || c == ')' || Operators.IndexOf(c) >= 0)
                {
                    break;
                }
                else
                {
                    i++;
                }
            }
            return true;
        }

        /// <summary>
        /// Skips a run quoted by the character at i, a doubled quote standing for one.
        /// </summary>
        internal static bool SkipQuoted(string s, ref int i)
        {
            char quote = s[i];
            for (int j = i + 1; j < s.Length; j++)
            {
                if (s[j] != quote)
                {
                    continue;
                }
                if (j + 1 < s.Length && s[j + 1] == quote)
                {
                    j++;
                    continue;
                }
                i = j + 1;
                return true;
            }
            return false;
        }

        private sealed class ParsedFormula : IFormula
        {
            public ParsedFormula(List<IFormulaToken> tokens)
            {
                Tokens = tokens;
            }

            public IEnumerable<IFormulaToken> Tokens { get; }
        }
    }

    public static class FormulaTokenExtensions
    {
        /// <summary>
        /// The tokens in order; asked to, a whitespace token fills each gap between two tokens
        /// (whitespace that the parser dropped), so that offsets line up with the text.
        /// </summary>
        public static IEnumerable<IFormulaToken> SplitTokens(this IFormulaToken[] tokens, bool addEmptyWhitespaceTokensIfNeeded)
        {
            int end = tokens.Length > 0 ? tokens[0].TokenStart : 0;
            foreach (IFormulaToken token in tokens)
            {
                if (addEmptyWhitespaceTokensIfNeeded && token.TokenStart > end)
                {
                    yield return new Token(new string(' ', token.TokenStart - end), end);
                }
                yield return token;
                end = token.TokenStart + token.ToString().Length;
            }
        }

        /// <summary>
        /// Every token that is not a container, the containers' own ones included, in order.
        /// </summary>
        internal static IEnumerable<IFormulaToken> Leaves(this IEnumerable<IFormulaToken> tokens)
        {
            return tokens.SelectMany(t => t is IFormulaTokenContainer c ? c.Tokens.Leaves() : new[] { t });
        }
    }

    internal class Token : IFormulaToken
    {
        public Token(string text, int start)
        {
            Text = text;
            TokenStart = start;
        }

        public string Text { get; set; }

        public int TokenStart { get; }

        public override string ToString()
        {
            return Text;
        }
    }

    internal sealed class TokenContainer : Token, IFormulaTokenContainer
    {
        public TokenContainer(int start)
            : base(string.Empty, start)
        {
        }

        public List<IFormulaToken> Children { get; } = new List<IFormulaToken>();

        public IEnumerable<IFormulaToken> Tokens
        {
            get { return Children; }
        }
    }
}
