// Stand-in for the MiniScript interpreter (Miniscript namespace): compiles source into three-address code.
using System.Collections.Generic;

namespace Miniscript
{
    public class Parser
    {
        /// <summary>
        /// Named in error messages (e.g. a script's name); may be null.
        /// </summary>
        public string errorContext;

        class LoopInfo
        {
            public int continueTarget;
            public readonly List<TAC.Line> breaks = new List<TAC.Line>();
        }

        /// <summary>
        /// The function whose code is being written (the main program at the outer level).
        /// </summary>
        class FuncState
        {
            public Function function;
            public int tempCount;
            public readonly List<LoopInfo> loops = new List<LoopInfo>();
        }

        static readonly Dictionary<string, TAC.Line.Op> comparisons = new Dictionary<string, TAC.Line.Op>
        {
            { "==", TAC.Line.Op.AEqualB }, { "!=", TAC.Line.Op.ANotEqualB },
            { ">", TAC.Line.Op.AGreaterThanB }, { ">=", TAC.Line.Op.AGreatOrEqualB },
            { "<", TAC.Line.Op.ALessThanB }, { "<=", TAC.Line.Op.ALessOrEqualB }
        };

        static readonly Dictionary<string, TAC.Line.Op> mathAssign = new Dictionary<string, TAC.Line.Op>
        {
            { "+=", TAC.Line.Op.APlusB }, { "-=", TAC.Line.Op.AMinusB }, { "*=", TAC.Line.Op.ATimesB },
            { "/=", TAC.Line.Op.ADividedByB }, { "%=", TAC.Line.Op.AModB }, { "^=", TAC.Line.Op.APowB }
        };

        List<Token> tokens;
        int pos;
        FuncState cur;
        Function program;

        /// <summary>
        /// Compiles a whole program; throws CompilerException on a syntax error.
        /// </summary>
        public void Parse(string sourceCode)
        {
            // This stub's Parse takes no replMode flag, unlike MiniScript's Parser.Parse, where
            // REPL mode can hold an unfinished block open for more input; here a block still open
            // at the end of input always throws CompilerException.
            tokens = Lexer.Tokenize(sourceCode, errorContext);
            pos = 0;
            program = new Function(null);
            cur = new FuncState { function = program };
            ParseBlock();
            Token t = Peek();
            if (t.type != Token.Type.EOF)
            {
                if (IsKeyword(t, "end")) throw Error("'end " + Peek(1).text + "' without matching '" + Peek(1).text + "'");
                if (IsKeyword(t, "else")) throw Error("'else' without matching 'if'");
                throw Error("got " + t + " where end of line is required");
            }
        }

        /// <summary>
        /// A machine ready to run the parsed program.
        /// </summary>
        public TAC.Machine CreateVM(TextOutputMethod standardOutput)
        {
            var root = new TAC.Context(program == null ? new List<TAC.Line>() : program.code);
            return new TAC.Machine(root, standardOutput);
        }

        #region Tokens

        Token Peek(int ahead = 0)
        {
            int i = pos + ahead;
            return i < tokens.Count ? tokens[i] : tokens[tokens.Count - 1];
        }

        Token Next()
        {
            Token t = Peek();
            if (pos < tokens.Count - 1) pos++;
            return t;
        }

        static bool IsKeyword(Token t, string kw)
        {
            return t.type == Token.Type.Keyword && t.text == kw;
        }

        static bool IsOp(Token t, string op)
        {
            return t.type == Token.Type.Op && t.text == op;
        }

        bool TryKeyword(string kw)
        {
            if (!IsKeyword(Peek(), kw)) return false;
            Next();
            return true;
        }

        bool TryOp(string op)
        {
            if (!IsOp(Peek(), op)) return false;
            Next();
            return true;
        }

        void ExpectKeyword(string kw, string context = null)
        {
            if (!TryKeyword(kw)) throw Error(context ?? "got " + Peek() + " where '" + kw + "' is required");
        }

        void ExpectOp(string op)
        {
            if (!TryOp(op)) throw Error("got " + Peek() + " where '" + op + "' is required");
        }

        string ExpectIdentifier()
        {
            Token t = Next();
            if (t.type != Token.Type.Identifier) throw Error("got " + t + " where an identifier is required");
            return t.text;
        }

        bool AtEOL()
        {
            Token t = Peek();
            return t.type == Token.Type.EOL || t.type == Token.Type.EOF;
        }

        /// <summary>
        /// End of a simple statement: end of line, or the 'else' of a one-line if.
        /// </summary>
        bool AtStatementEnd()
        {
            return AtEOL() || IsKeyword(Peek(), "else");
        }

        void RequireEOL()
        {
            if (!AtEOL()) throw Error("got " + Peek() + " where end of line is required");
        }

        CompilerException Error(string message)
        {
            return new CompilerException(errorContext, Peek().lineNum, message);
        }

        #endregion

        #region Emitting

        List<TAC.Line> Code { get { return cur.function.code; } }

        int Here { get { return Code.Count; } }

        ValTemp NewTemp()
        {
            return new ValTemp(cur.tempCount++);
        }

        TAC.Line Emit(Value lhs, TAC.Line.Op op, Value a = null, Value b = null)
        {
            var line = new TAC.Line(lhs, op, a, b);
            line.location = new SourceLoc(errorContext, tokens[System.Math.Max(0, pos - 1)].lineNum);
            Code.Add(line);
            return line;
        }

        TAC.Line EmitCall(Value lhs, Value callee, List<Value> args)
        {
            TAC.Line line = Emit(lhs, TAC.Line.Op.CallFunctionA, callee);
            if (args != null && args.Count > 0) line.args = args;
            return line;
        }

        static void Patch(TAC.Line jump, int target)
        {
            jump.rhsA = new ValNumber(target);
        }

        #endregion

        #region Statements

        /// <summary>
        /// Statements up to an 'end' or 'else' (left for the caller) or the end of input.
        /// </summary>
        void ParseBlock()
        {
            while (true)
            {
                while (Peek().type == Token.Type.EOL) Next();
                Token t = Peek();
                if (t.type == Token.Type.EOF || IsKeyword(t, "end") || IsKeyword(t, "else")) return;
                ParseStatement();
                RequireEOL();
            }
        }

        void ParseStatement()
        {
            Token t = Peek();
            if (t.type == Token.Type.Keyword)
            {
                switch (t.text)
                {
                    case "if":
                        Next();
                        ParseIf();
                        return;
                    case "while":
                        Next();
                        ParseWhile();
                        return;
                    case "for":
                        Next();
                        ParseFor();
                        return;
                    case "break":
                        {
                            Next();
                            if (cur.loops.Count == 0) throw Error("'break' without open loop block");
                            cur.loops[cur.loops.Count - 1].breaks.Add(Emit(null, TAC.Line.Op.GotoA));
                            return;
                        }
                    case "continue":
                        {
                            Next();
                            if (cur.loops.Count == 0) throw Error("'continue' without open loop block");
                            Emit(null, TAC.Line.Op.GotoA, new ValNumber(cur.loops[cur.loops.Count - 1].continueTarget));
                            return;
                        }
                    case "return":
                        {
                            Next();
                            Value result = AtStatementEnd() ? null : ParseExpr();
                            Emit(null, TAC.Line.Op.ReturnA, result);
                            return;
                        }
                    case "end":
                        throw Error("'end " + Peek(1).text + "' without matching '" + Peek(1).text + "'");
                }
            }
            ParseAssignmentOrCall();
        }

        void ParseIf()
        {
            Value cond = ParseExpr();
            ExpectKeyword("then");
            if (!AtEOL())
            {
                // One-line form: if cond then statement [else statement]
                TAC.Line skip = Emit(null, TAC.Line.Op.GotoAifNotB, null, cond);
                ParseStatement();
                if (TryKeyword("else"))
                {
                    TAC.Line toEnd = Emit(null, TAC.Line.Op.GotoA);
                    Patch(skip, Here);
                    ParseStatement();
                    Patch(toEnd, Here);
                }
                else
                {
                    Patch(skip, Here);
                }
                return;
            }

            var toEnds = new List<TAC.Line>();
            TAC.Line next = Emit(null, TAC.Line.Op.GotoAifNotB, null, cond);
            ParseBlock();
            while (true)
            {
                if (TryKeyword("else"))
                {
                    toEnds.Add(Emit(null, TAC.Line.Op.GotoA));
                    Patch(next, Here);
                    next = null;
                    if (TryKeyword("if"))
                    {
                        cond = ParseExpr();
                        ExpectKeyword("then");
                        RequireEOL();
                        next = Emit(null, TAC.Line.Op.GotoAifNotB, null, cond);
                        ParseBlock();
                        continue;
                    }
                    RequireEOL();
                    ParseBlock();
                    if (IsKeyword(Peek(), "else")) throw Error("'else' after 'else' in 'if' block");
                }
                if (!TryKeyword("end")) throw Error("'if' without matching 'end if'");
                ExpectKeyword("if", "got 'end " + Peek().text + "' where 'end if' is required");
                break;
            }
            if (next != null) Patch(next, Here);
            foreach (var line in toEnds) Patch(line, Here);
        }

        void ParseWhile()
        {
            int top = Here;
            Value cond = ParseExpr();
            RequireEOL();
            TAC.Line exit = Emit(null, TAC.Line.Op.GotoAifNotB, null, cond);
            var loop = new LoopInfo { continueTarget = top };
            cur.loops.Add(loop);
            ParseBlock();
            if (!TryKeyword("end")) throw Error("'while' without matching 'end while'");
            ExpectKeyword("while", "got 'end " + Peek().text + "' where 'end while' is required");
            cur.loops.RemoveAt(cur.loops.Count - 1);
            Emit(null, TAC.Line.Op.GotoA, new ValNumber(top));
            Patch(exit, Here);
            foreach (var line in loop.breaks) Patch(line, Here);
        }

        void ParseFor()
        {
            string varName = ExpectIdentifier();
            ExpectKeyword("in");
            Value seq = ParseExpr();
            RequireEOL();

            ValTemp tSeq = NewTemp();
            ValTemp tIdx = NewTemp();
            ValTemp tLen = NewTemp();
            ValTemp tCond = NewTemp();
            Emit(tSeq, TAC.Line.Op.AssignA, seq);
            Emit(tIdx, TAC.Line.Op.AssignA, new ValNumber(-1));
            int top = Here;
            Emit(tIdx, TAC.Line.Op.APlusB, tIdx, ValNumber.one);
            Emit(tLen, TAC.Line.Op.LengthOfA, tSeq);
            Emit(tCond, TAC.Line.Op.ALessThanB, tIdx, tLen);
            TAC.Line exit = Emit(null, TAC.Line.Op.GotoAifNotB, null, tCond);
            Emit(new ValVar(varName), TAC.Line.Op.ElemBofIterA, tSeq, tIdx);

            var loop = new LoopInfo { continueTarget = top };
            cur.loops.Add(loop);
            ParseBlock();
            if (!TryKeyword("end")) throw Error("'for' without matching 'end for'");
            ExpectKeyword("for", "got 'end " + Peek().text + "' where 'end for' is required");
            cur.loops.RemoveAt(cur.loops.Count - 1);
            Emit(null, TAC.Line.Op.GotoA, new ValNumber(top));
            Patch(exit, Here);
            foreach (var line in loop.breaks) Patch(line, Here);
        }

        /// <summary>
        /// x = expr, x.y[i] += expr, f, f(args), command-style calls (print "hi", list.push 3), or any
        /// other expression.
        /// </summary>
        void ParseAssignmentOrCall()
        {
            if (Peek().type == Token.Type.Identifier)
            {
                int savePos = pos, saveCode = Here, saveTemps = cur.tempCount;
                Value head = ParseCallChain(false, true);
                bool isRef = head is ValVar || head is ValSeqElem;
                Token t = Peek();
                if (IsOp(t, "="))
                {
                    if (!isRef) throw Error("can't assign to " + head);
                    Next();
                    Value rhs = ParseExpr();
                    Emit(head, TAC.Line.Op.AssignA, rhs);
                    return;
                }
                if (t.type == Token.Type.Op && mathAssign.TryGetValue(t.text, out TAC.Line.Op op))
                {
                    if (!isRef) throw Error("can't assign to " + head);
                    Next();
                    ValTemp old = NewTemp();
                    EmitCall(old, head, null);
                    Value rhs = ParseExpr();
                    ValTemp result = NewTemp();
                    Emit(result, op, old, rhs);
                    Emit(head, TAC.Line.Op.AssignA, result);
                    return;
                }
                if (isRef && AtStatementEnd())
                {
                    EmitCall(null, head, null);
                    return;
                }
                if (isRef && StartsArgument())
                {
                    var args = new List<Value>();
                    do
                    {
                        args.Add(ParseExpr());
                    }
                    while (TryOp(","));
                    EmitCall(null, head, args);
                    return;
                }
                if (!isRef && AtStatementEnd()) return;

                // An expression statement such as "x + 1": parse it again as a whole.
                pos = savePos;
                Code.RemoveRange(saveCode, Code.Count - saveCode);
                cur.tempCount = saveTemps;
            }
            ParseExpr();
        }

        /// <summary>
        /// Whether the next token starts the first argument of a call without parentheses.
        /// </summary>
        bool StartsArgument()
        {
            Token t = Peek();
            switch (t.type)
            {
                case Token.Type.Number:
                case Token.Type.String:
                case Token.Type.Identifier:
                    return true;
                case Token.Type.Keyword:
                    return t.text == "not" || t.text == "function" || t.text == "true" || t.text == "false"
                        || t.text == "null" || t.text == "new";
                case Token.Type.Op:
                    if (t.text == "@" || t.text == "{") return true;
                    if (t.text == "(" || t.text == "[") return t.afterSpace;
                    if (t.text == "-") return t.afterSpace && !Peek(1).afterSpace;
                    return false;
            }
            return false;
        }

        #endregion

        #region Expressions

        Value ParseExpr()
        {
            return ParseOr();
        }

        Value ParseOr()
        {
            Value a = ParseAnd();
            if (!IsKeyword(Peek(), "or")) return a;
            ValTemp r = NewTemp();
            Emit(r, TAC.Line.Op.AssignA, a);
            var shortCuts = new List<TAC.Line>();
            while (TryKeyword("or"))
            {
                shortCuts.Add(Emit(null, TAC.Line.Op.GotoAifTrulyB, null, r));
                Value b = ParseAnd();
                Emit(r, TAC.Line.Op.AOrB, r, b);
            }
            TAC.Line toEnd = Emit(null, TAC.Line.Op.GotoA);
            foreach (var line in shortCuts) Patch(line, Here);
            Emit(r, TAC.Line.Op.AssignA, ValNumber.one);
            Patch(toEnd, Here);
            return r;
        }

        Value ParseAnd()
        {
            Value a = ParseNot();
            if (!IsKeyword(Peek(), "and")) return a;
            ValTemp r = NewTemp();
            Emit(r, TAC.Line.Op.AssignA, a);
            var shortCuts = new List<TAC.Line>();
            while (TryKeyword("and"))
            {
                shortCuts.Add(Emit(null, TAC.Line.Op.GotoAifNotB, null, r));
                Value b = ParseNot();
                Emit(r, TAC.Line.Op.AAndB, r, b);
            }
            TAC.Line toEnd = Emit(null, TAC.Line.Op.GotoA);
            foreach (var line in shortCuts) Patch(line, Here);
            Emit(r, TAC.Line.Op.AssignA, ValNumber.zero);
            Patch(toEnd, Here);
            return r;
        }

        Value ParseNot()
        {
            if (!TryKeyword("not")) return ParseIsa();
            Value a = ParseNot();
            ValTemp r = NewTemp();
            Emit(r, TAC.Line.Op.NotA, a);
            return r;
        }

        Value ParseIsa()
        {
            Value a = ParseComparison();
            if (!TryKeyword("isa")) return a;
            Value b = ParseComparison();
            ValTemp r = NewTemp();
            Emit(r, TAC.Line.Op.AisaB, a, b);
            return r;
        }

        Value ParseComparison()
        {
            Value a = ParseAdd();
            Value result = null;
            // Chained comparisons (a < b < c) mean (a < b) and (b < c).
            while (Peek().type == Token.Type.Op && comparisons.TryGetValue(Peek().text, out TAC.Line.Op op))
            {
                Next();
                Value b = ParseAdd();
                ValTemp t = NewTemp();
                Emit(t, op, a, b);
                if (result == null)
                {
                    result = t;
                }
                else
                {
                    ValTemp both = NewTemp();
                    Emit(both, TAC.Line.Op.AAndB, result, t);
                    result = both;
                }
                a = b;
            }
            return result ?? a;
        }

        Value ParseAdd()
        {
            Value a = ParseMult();
            while (IsOp(Peek(), "+") || IsOp(Peek(), "-"))
            {
                var op = Next().text == "+" ? TAC.Line.Op.APlusB : TAC.Line.Op.AMinusB;
                Value b = ParseMult();
                ValTemp r = NewTemp();
                Emit(r, op, a, b);
                a = r;
            }
            return a;
        }

        Value ParseMult()
        {
            Value a = ParseUnaryMinus();
            while (IsOp(Peek(), "*") || IsOp(Peek(), "/") || IsOp(Peek(), "%"))
            {
                string text = Next().text;
                var op = text == "*" ? TAC.Line.Op.ATimesB : text == "/" ? TAC.Line.Op.ADividedByB : TAC.Line.Op.AModB;
                Value b = ParseUnaryMinus();
                ValTemp r = NewTemp();
                Emit(r, op, a, b);
                a = r;
            }
            return a;
        }

        Value ParseUnaryMinus()
        {
            if (!TryOp("-")) return ParseNew();
            Value a = ParseUnaryMinus();
            if (a is ValNumber n) return new ValNumber(-n.value);
            ValTemp r = NewTemp();
            Emit(r, TAC.Line.Op.NegA, a);
            return r;
        }

        Value ParseNew()
        {
            if (!TryKeyword("new")) return ParseAddressOf();
            Value a = ParseNew();
            ValTemp r = NewTemp();
            Emit(r, TAC.Line.Op.NewA, a);
            return r;
        }

        Value ParseAddressOf()
        {
            if (!TryOp("@")) return ParsePower();
            // @f: the function itself, not the result of calling it.
            Value a = ParseCallChain(false, false);
            if (!(a is ValVar || a is ValSeqElem)) return a;
            ValTemp r = NewTemp();
            Emit(r, TAC.Line.Op.AssignA, a);
            return r;
        }

        Value ParsePower()
        {
            Value a = ParseCallChain(true, false);
            while (TryOp("^"))
            {
                Value b = ParseUnaryMinus();
                ValTemp r = NewTemp();
                Emit(r, TAC.Line.Op.APowB, a, b);
                a = r;
            }
            return a;
        }

        /// <summary>
        /// An atom followed by .name, [index], [from:to] and (args). Names and elements are references:
        /// with invokeFinal the last one is fetched (calling it if it is a function), else it is returned
        /// as a reference for assignment or a command-style call.
        /// </summary>
        Value ParseCallChain(bool invokeFinal, bool statementHead)
        {
            Value v = ParseAtom();
            bool isRef = v is ValVar;
            while (true)
            {
                Token t = Peek();
                if (IsOp(t, "."))
                {
                    Next();
                    Token name = Next();
                    if (name.type != Token.Type.Identifier && name.type != Token.Type.Keyword)
                        throw Error("got " + name + " where an identifier is required");
                    v = new ValSeqElem(Fetch(v, isRef), new ValString(name.text));
                    isRef = true;
                }
                else if (IsOp(t, "[") && !(statementHead && t.afterSpace))
                {
                    Next();
                    Value container = Fetch(v, isRef);
                    Value from = IsOp(Peek(), ":") ? null : ParseExpr();
                    if (TryOp(":"))
                    {
                        Value to = IsOp(Peek(), "]") ? null : ParseExpr();
                        ExpectOp("]");
                        ValTemp r = NewTemp();
                        TAC.Line line = Emit(r, TAC.Line.Op.SliceA, container, from ?? ValNull.instance);
                        line.rhsC = to;
                        v = r;
                        isRef = false;
                    }
                    else
                    {
                        ExpectOp("]");
                        v = new ValSeqElem(container, from);
                        isRef = true;
                    }
                }
                else if (IsOp(t, "(") && !(statementHead && t.afterSpace))
                {
                    Next();
                    var args = new List<Value>();
                    if (!IsOp(Peek(), ")"))
                    {
                        do
                        {
                            args.Add(ParseExpr());
                        }
                        while (TryOp(","));
                    }
                    ExpectOp(")");
                    ValTemp r = NewTemp();
                    EmitCall(r, v, args);
                    v = r;
                    isRef = false;
                }
                else
                {
                    break;
                }
            }
            return invokeFinal ? Fetch(v, isRef) : v;
        }

        /// <summary>
        /// The value of a reference (calling it with no arguments if it is a function).
        /// </summary>
        Value Fetch(Value v, bool isRef)
        {
            if (!isRef) return v;
            ValTemp r = NewTemp();
            EmitCall(r, v, null);
            return r;
        }

        Value ParseAtom()
        {
            Token t = Next();
            switch (t.type)
            {
                case Token.Type.Number:
                    return new ValNumber(t.number);
                case Token.Type.String:
                    return new ValString(t.text);
                case Token.Type.Identifier:
                    return new ValVar(t.text);
                case Token.Type.Keyword:
                    switch (t.text)
                    {
                        case "true": return ValNumber.one;
                        case "false": return ValNumber.zero;
                        case "null": return ValNull.instance;
                        case "function": return ParseFunction();
                    }
                    break;
                case Token.Type.Op:
                    switch (t.text)
                    {
                        case "(":
                            {
                                Value v = ParseExpr();
                                ExpectOp(")");
                                return v;
                            }
                        case "[":
                            {
                                var items = new List<Value>();
                                while (!IsOp(Peek(), "]"))
                                {
                                    items.Add(ParseExpr());
                                    if (!TryOp(",")) break;
                                }
                                ExpectOp("]");
                                ValTemp r = NewTemp();
                                Emit(r, TAC.Line.Op.CopyA, new ValList(items));
                                return r;
                            }
                        case "{":
                            {
                                var items = new List<Value>();
                                while (!IsOp(Peek(), "}"))
                                {
                                    items.Add(ParseExpr());
                                    ExpectOp(":");
                                    items.Add(ParseExpr());
                                    if (!TryOp(",")) break;
                                }
                                ExpectOp("}");
                                ValTemp r = NewTemp();
                                Emit(r, TAC.Line.Op.MapA, new ValList(items));
                                return r;
                            }
                    }
                    break;
            }
            pos--;
            throw Error("got " + t + " where a value is required");
        }

        /// <summary>
        /// function(a, b=1) ... end function: compiled into its own code, bound to the defining scope when run.
        /// </summary>
        Value ParseFunction()
        {
            var function = new Function(null);
            if (TryOp("("))
            {
                if (!IsOp(Peek(), ")"))
                {
                    do
                    {
                        string name = ExpectIdentifier();
                        Value defaultValue = null;
                        if (TryOp("=")) defaultValue = ParseDefaultValue();
                        function.parameters.Add(new Function.Param(name, defaultValue));
                    }
                    while (TryOp(","));
                }
                ExpectOp(")");
            }
            RequireEOL();

            FuncState outer = cur;
            cur = new FuncState { function = function };
            ParseBlock();
            if (!TryKeyword("end")) throw Error("'function' without matching 'end function'");
            ExpectKeyword("function", "got 'end " + Peek().text + "' where 'end function' is required");
            cur = outer;

            ValTemp r = NewTemp();
            Emit(r, TAC.Line.Op.BindAssignA, new ValFunction(function));
            return r;
        }

        Value ParseDefaultValue()
        {
            bool negative = TryOp("-");
            Token t = Next();
            if (t.type == Token.Type.Number) return new ValNumber(negative ? -t.number : t.number);
            if (!negative)
            {
                if (t.type == Token.Type.String) return new ValString(t.text);
                if (IsKeyword(t, "null")) return null;
                if (IsKeyword(t, "true")) return ValNumber.one;
                if (IsKeyword(t, "false")) return ValNumber.zero;
            }
            pos--;
            throw Error("got " + t + " where a literal default value is required");
        }

        #endregion
    }
}
