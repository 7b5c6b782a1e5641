// Stand-in for the MiniScript interpreter (Miniscript namespace): splits source text into tokens.
using System.Collections.Generic;
using System.Globalization;

namespace Miniscript
{
    public class Token
    {
        public enum Type { Number, String, Identifier, Keyword, Op, EOL, EOF }

        public Type type;
        public string text;
        public double number;
        public int lineNum;
        /// <summary>
        /// Whitespace came right before this token (tells "f (x)" from "f(x)" in statements).
        /// </summary>
        public bool afterSpace;

        public override string ToString()
        {
            switch (type)
            {
                case Type.EOL: return "end of line";
                case Type.EOF: return "end of input";
                case Type.String: return "\"" + text + "\"";
                default: return "'" + text + "'";
            }
        }
    }

    public static class Lexer
    {
        /// <summary>
        /// The word "repeat" is not in this set, unlike MiniScript, which reserves it as a keyword,
        /// so this stub lexes it as an ordinary identifier.
        /// </summary>
        static readonly HashSet<string> keywords = new HashSet<string>
        {
            "and", "or", "not", "if", "then", "else", "end", "while", "for", "in", "break", "continue",
            "function", "return", "new", "isa", "true", "false", "null"
        };

        static readonly string[] twoCharOps = { "==", "!=", "<=", ">=", "+=", "-=", "*=", "/=", "%=", "^=" };

        /// <summary>
        /// Tokens after which a line break does not end the statement (the expression goes on).
        /// </summary>
        static readonly HashSet<string> continuing = new HashSet<string>
        {
            ",", "(", "[", "{", "+", "-", "*", "/", "%", "^", "==", "!=", "<", ">", "<=", ">=", "=",
            "+=", "-=", "*=", "/=", "%=", "^=", "and", "or"
        };

        public static bool IsKeyword(string text)
        {
            return keywords.Contains(text);
        }

        /// <summary>
        /// This stub turns the whole text into one list up front, always ending in an EOF token,
        /// unlike MiniScript's Lexer, which is an instance built on the source that hands out
        /// tokens one at a time through Peek and Dequeue.
        /// </summary>
        public static List<Token> Tokenize(string source, string errorContext = null)
        {
            var tokens = new List<Token>();
            source = source ?? "";
            int i = 0;
            int line = 1;
            int depth = 0;
            bool space = true;
            while (i < source.Length)
            {
                char c = source[i];
                if (c == ' ' || c == '\t' || c == '\r' || c == '\u00A0' || c == '\uFEFF')
                {
                    i++;
                    space = true;
                    continue;
                }
                if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
                {
                    while (i < source.Length && source[i] != '\n') i++;
                    continue;
                }
                if (c == '\n' || c == ';')
                {
                    Token last = tokens.Count > 0 ? tokens[tokens.Count - 1] : null;
                    bool continues = c == '\n' && (depth > 0 || (last != null && last.type != Token.Type.String && continuing.Contains(last.text)));
                    if (!continues && last != null && last.type != Token.Type.EOL) tokens.Add(new Token { type = Token.Type.EOL, text = "", lineNum = line });
                    if (c == '\n') line++;
                    i++;
                    space = true;
                    continue;
                }

                var tok = new Token { lineNum = line, afterSpace = space };
                space = false;
                if (char.IsDigit(c) || (c == '.' && i + 1 < source.Length && char.IsDigit(source[i + 1])))
                {
                    int start = i;
                    while (i < source.Length && char.IsDigit(source[i])) i++;
                    if (i < source.Length && source[i] == '.' && !(i + 1 < source.Length && char.IsLetter(source[i + 1])))
                    {
                        i++;
                        while (i < source.Length && char.IsDigit(source[i])) i++;
                    }
                    if (i < source.Length && (source[i] == 'e' || source[i] == 'E'))
                    {
                        int save = i;
                        i++;
                        if (i < source.Length && (source[i] == '+' || source[i] == '-')) i++;
                        if (i < source.Length && char.IsDigit(source[i]))
                        {
                            while (i < source.Length && char.IsDigit(source[i])) i++;
                        }
                        else
                        {
                            i = save;
                        }
                    }
                    tok.type = Token.Type.Number;
                    tok.text = source.Substring(start, i - start);
                    tok.number = double.Parse(tok.text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                else if (c == '"')
                {
                    var sb = new System.Text.StringBuilder();
                    i++;
                    while (true)
                    {
                        // An unterminated string throws CompilerException in this stub, unlike
                        // MiniScript's lexer, which raises LexerException for a missing closing
                        // quote.
                        if (i >= source.Length || source[i] == '\n')
                            throw new CompilerException(errorContext, line, "missing closing quote (\")");
                        if (source[i] == '"')
                        {
                            if (i + 1 < source.Length && source[i + 1] == '"')
                            {
                                sb.Append('"');
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        sb.Append(source[i++]);
                    }
                    tok.type = Token.Type.String;
                    tok.text = sb.ToString();
                }
                else if (char.IsLetter(c) || c == '_' || c > 127)
                {
                    int start = i;
                    while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '_' || source[i] > 127)) i++;
                    tok.text = source.Substring(start, i - start);
                    tok.type = keywords.Contains(tok.text) ? Token.Type.Keyword : Token.Type.Identifier;
                }
                else
                {
                    tok.type = Token.Type.Op;
                    string two = i + 1 < source.Length ? source.Substring(i, 2) : null;
                    if (two != null && System.Array.IndexOf(twoCharOps, two) >= 0)
                    {
                        tok.text = two;
                        i += 2;
                    }
                    else if ("+-*/%^=<>()[]{},:.@".IndexOf(c) >= 0)
                    {
                        tok.text = c.ToString();
                        i++;
                        if (c == '(' || c == '[' || c == '{') depth++;
                        else if ((c == ')' || c == ']' || c == '}') && depth > 0) depth--;
                    }
                    else
                    {
                        throw new CompilerException(errorContext, line, "invalid character '" + c + "'");
                    }
                }
                tokens.Add(tok);
            }
            if (tokens.Count > 0 && tokens[tokens.Count - 1].type != Token.Type.EOL)
                tokens.Add(new Token { type = Token.Type.EOL, text = "", lineNum = line });
            tokens.Add(new Token { type = Token.Type.EOF, text = "", lineNum = line });
            return tokens;
        }
    }
}
