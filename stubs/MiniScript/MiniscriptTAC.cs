// Stand-in for the MiniScript interpreter (Miniscript namespace): three-address code, call contexts and the machine that steps them.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Miniscript
{
    /// <summary>
    /// Runs compiled MiniScript lines on a stack of per-call contexts. Machine.Step takes the next
    /// line of the top context, first popping contexts that have run off their end, and handles
    /// jumps, function calls, intrinsic calls and returns itself; every other op is computed by
    /// Line.Evaluate and written back through Context.StoreValue. A call pushes a new context whose
    /// resultStorage is the calling line's lhs, and ReturnA or reaching the end pops it and stores
    /// the result there (null when the code simply ends). An intrinsic that reports it is not done
    /// leaves its partial result on the context and its line is stepped again, while variable reads
    /// search locals, outer variables, globals and then intrinsics, with ValNull turned into null
    /// on the way in and out.
    /// </summary>
    public static class TAC
    {
        /// <summary>
        /// One instruction: lhs = rhsA op rhsB.
        /// </summary>
        public class Line
        {
            public enum Op
            {
                Noop,
                AssignA,
                CopyA,
                MapA,
                BindAssignA,
                APlusB,
                AMinusB,
                ATimesB,
                ADividedByB,
                AModB,
                APowB,
                AEqualB,
                ANotEqualB,
                AGreaterThanB,
                AGreatOrEqualB,
                ALessThanB,
                ALessOrEqualB,
                AisaB,
                AAndB,
                AOrB,
                NotA,
                NegA,
                NewA,
                SliceA,
                ElemBofIterA,
                LengthOfA,
                GotoA,
                GotoAifB,
                GotoAifTrulyB,
                GotoAifNotB,
                CallFunctionA,
                CallIntrinsicA,
                ReturnA
            }

            public Value lhs;
            public Op op;
            public Value rhsA;
            public Value rhsB;
            public Value rhsC;
            public List<Value> args;
            public SourceLoc location;

            public Line(Value lhs, Op op, Value rhsA = null, Value rhsB = null)
            {
                this.lhs = lhs;
                this.op = op;
                this.rhsA = rhsA;
                this.rhsB = rhsB;
            }

            public override string ToString()
            {
                return (lhs == null ? "" : lhs + " := ") + op + " " + rhsA + " " + rhsB;
            }

            /// <summary>
            /// The value of a computing instruction (not jumps or calls).
            /// </summary>
            public Value Evaluate(Context context)
            {
                Value a = rhsA == null ? null : rhsA.Val(context);
                if (a is ValNull) a = null;
                switch (op)
                {
                    case Op.AssignA:
                        return a;
                    case Op.CopyA:
                        {
                            var src = (ValList)rhsA;
                            var result = new List<Value>(src.values.Count);
                            foreach (var v in src.values) result.Add(Norm(v == null ? null : v.Val(context)));
                            return new ValList(result);
                        }
                    case Op.MapA:
                        {
                            var src = (ValList)rhsA;
                            var result = new ValMap();
                            for (int i = 0; i + 1 < src.values.Count; i += 2)
                            {
                                result.SetElem(Norm(src.values[i].Val(context)), Norm(src.values[i + 1].Val(context)));
                            }
                            return result;
                        }
                    case Op.BindAssignA:
                        {
                            var f = (ValFunction)rhsA;
                            return new ValFunction(f.function, context.parent == null ? null : context.variables);
                        }
                    case Op.NotA:
                        return ValNumber.Truth(1.0 - Fuzzy(a));
                    case Op.NegA:
                        return a is ValNumber na ? new ValNumber(-na.value) : null;
                    case Op.NewA:
                        {
                            if (!(a is ValMap)) throw new TypeException("Type Error: argument to 'new' must be a map");
                            var result = new ValMap();
                            result.map[Intrinsics.IsaKey] = a;
                            return result;
                        }
                    case Op.LengthOfA:
                        return new ValNumber(Length(a));
                }

                Value b = rhsB == null ? null : rhsB.Val(context);
                if (b is ValNull) b = null;
                switch (op)
                {
                    case Op.AEqualB:
                        return ValNumber.Truth(Value.Equal(a, b));
                    case Op.ANotEqualB:
                        return ValNumber.Truth(!Value.Equal(a, b));
                    case Op.AisaB:
                        return ValNumber.Truth(a == null ? b == null : a.IsA(b, context.vm));
                    case Op.AAndB:
                        return ValNumber.Truth(Fuzzy(a) * Fuzzy(b));
                    case Op.AOrB:
                        {
                            double fa = Fuzzy(a), fb = Fuzzy(b);
                            return ValNumber.Truth(fa + fb - fa * fb);
                        }
                    case Op.ElemBofIterA:
                        return IterElem(a, b.IntValue());
                    case Op.SliceA:
                        {
                            Value c = rhsC == null ? null : rhsC.Val(context);
                            return Intrinsics.Slice(a, b, c is ValNull ? null : c);
                        }
                }
                return Arithmetic(op, a, b);
            }

            static Value Norm(Value v)
            {
                return v is ValNull ? null : v;
            }

            /// <summary>
            /// MiniScript's fuzzy truth: numbers clamped to 0..1, other values 0 or 1.
            /// </summary>
            static double Fuzzy(Value v)
            {
                if (v is ValNumber n)
                {
                    double d = Math.Abs(n.value);
                    return d > 1 ? 1 : d;
                }
                return v != null && v.BoolValue() ? 1 : 0;
            }

            internal static int Length(Value v)
            {
                if (v is ValList l) return l.values.Count;
                if (v is ValString s) return s.value.Length;
                if (v is ValMap m) return m.map.Count;
                return 0;
            }

            static Value IterElem(Value seq, int i)
            {
                if (seq is ValList l) return l.values[i];
                if (seq is ValString s) return new ValString(s.value.Substring(i, 1));
                if (seq is ValMap m)
                {
                    int n = 0;
                    foreach (var kv in m.map)
                    {
                        if (n++ != i) continue;
                        var pair = new ValMap();
                        pair["key"] = kv.Key is ValNull ? null : kv.Key;
                        pair["value"] = kv.Value;
                        return pair;
                    }
                }
                return null;
            }

            static Value Arithmetic(Op op, Value a, Value b)
            {
                if (a is ValNumber na && (b is ValNumber || b == null))
                {
                    double x = na.value;
                    double y = b == null ? 0 : ((ValNumber)b).value;
                    switch (op)
                    {
                        case Op.APlusB: return new ValNumber(x + y);
                        case Op.AMinusB: return new ValNumber(x - y);
                        case Op.ATimesB: return new ValNumber(x * y);
                        case Op.ADividedByB: return new ValNumber(x / y);
                        case Op.AModB: return new ValNumber(x % y);
                        case Op.APowB: return new ValNumber(Math.Pow(x, y));
                        case Op.AGreaterThanB: return b == null ? null : ValNumber.Truth(x > y);
                        case Op.AGreatOrEqualB: return b == null ? null : ValNumber.Truth(x >= y);
                        case Op.ALessThanB: return b == null ? null : ValNumber.Truth(x < y);
                        case Op.ALessOrEqualB: return b == null ? null : ValNumber.Truth(x <= y);
                    }
                    return null;
                }
                if (op == Op.APlusB && (a is ValString || b is ValString) && a != null)
                {
                    return new ValString(a.ToString() + (b == null ? "" : b.ToString()));
                }
                if (a is ValString sa)
                {
                    switch (op)
                    {
                        case Op.AMinusB:
                            {
                                string suffix = b == null ? "" : b.ToString();
                                return suffix.Length > 0 && sa.value.EndsWith(suffix, StringComparison.Ordinal)
                                    ? new ValString(sa.value.Substring(0, sa.value.Length - suffix.Length)) : sa;
                            }
                        case Op.ATimesB:
                        case Op.ADividedByB:
                            {
                                if (!(b is ValNumber nb)) return null;
                                double factor = op == Op.ATimesB ? nb.value : 1.0 / nb.value;
                                int whole = (int)factor;
                                if (factor <= 0 || double.IsNaN(factor)) return ValString.empty;
                                var sb = new System.Text.StringBuilder();
                                for (int i = 0; i < whole; i++) sb.Append(sa.value);
                                sb.Append(sa.value.Substring(0, (int)(sa.value.Length * (factor - whole))));
                                return new ValString(sb.ToString());
                            }
                    }
                    if (b is ValString sb2)
                    {
                        int c = string.CompareOrdinal(sa.value, sb2.value);
                        switch (op)
                        {
                            case Op.AGreaterThanB: return ValNumber.Truth(c > 0);
                            case Op.AGreatOrEqualB: return ValNumber.Truth(c >= 0);
                            case Op.ALessThanB: return ValNumber.Truth(c < 0);
                            case Op.ALessOrEqualB: return ValNumber.Truth(c <= 0);
                        }
                    }
                    return null;
                }
                if (a is ValList la)
                {
                    if (op == Op.APlusB && b is ValList lb)
                    {
                        var result = new List<Value>(la.values);
                        result.AddRange(lb.values);
                        return new ValList(result);
                    }
                    if ((op == Op.ATimesB || op == Op.ADividedByB) && b is ValNumber nb)
                    {
                        double factor = op == Op.ATimesB ? nb.value : 1.0 / nb.value;
                        var result = new List<Value>();
                        if (factor > 0 && !double.IsNaN(factor))
                        {
                            int count = (int)(la.values.Count * factor);
                            for (int i = 0; i < count; i++) result.Add(la.values[i % la.values.Count]);
                        }
                        return new ValList(result);
                    }
                    return null;
                }
                if (a is ValMap ma && op == Op.APlusB && b is ValMap mb)
                {
                    var result = new ValMap();
                    foreach (var kv in ma.map) result.map[kv.Key] = kv.Value;
                    foreach (var kv in mb.map) result.map[kv.Key] = kv.Value;
                    return result;
                }
                return null;
            }
        }

        /// <summary>
        /// One running call: its code, position, locals and temporaries.
        /// </summary>
        public class Context
        {
            public List<Line> code;
            public int lineNum;
            public ValMap variables;
            public ValMap outerVars;
            public Context parent;
            public Value resultStorage;
            public Machine vm;
            public Intrinsic.Result partialResult;
            List<Value> temps;

            public Context(List<Line> code)
            {
                this.code = code;
                variables = new ValMap();
            }

            public bool done { get { return lineNum >= code.Count; } }

            /// <summary>
            /// The global context.
            /// </summary>
            public Context root
            {
                get
                {
                    Context c = this;
                    while (c.parent != null) c = c.parent;
                    return c;
                }
            }

            public Interpreter interpreter
            {
                get { return vm == null || vm.interpreter == null ? null : vm.interpreter.Target as Interpreter; }
            }

            /// <summary>
            /// The object a method was called on (the local 'self'), or null.
            /// </summary>
            public Value self
            {
                get { return GetLocal("self"); }
            }

            public void Reset(bool clearVariables = true)
            {
                lineNum = 0;
                temps = null;
                partialResult = null;
                if (clearVariables) variables = new ValMap();
            }

            public void JumpToEnd()
            {
                lineNum = code.Count;
                temps = null;
                partialResult = null;
            }

            public Value GetTemp(int tempNum)
            {
                return temps == null || tempNum >= temps.Count ? null : temps[tempNum];
            }

            public void SetTemp(int tempNum, Value value)
            {
                if (temps == null) temps = new List<Value>();
                while (temps.Count <= tempNum) temps.Add(null);
                temps[tempNum] = value;
            }

            /// <summary>
            /// Looks a variable up in locals, outer variables, globals, then intrinsics.
            /// </summary>
            public Value GetVar(string identifier)
            {
                if (TryGetVar(identifier, out Value result)) return result;
                throw new UndefinedIdentifierException(identifier);
            }

            internal bool TryGetVar(string identifier, out Value result)
            {
                switch (identifier)
                {
                    case "globals":
                        result = root.variables;
                        return true;
                    case "locals":
                        result = variables;
                        return true;
                    case "outer":
                        result = outerVars ?? root.variables;
                        return true;
                }
                if (variables.TryGetValue(identifier, out result)
                    || (outerVars != null && outerVars.TryGetValue(identifier, out result))
                    || root.variables.TryGetValue(identifier, out result))
                {
                    if (result is ValNull) result = null;
                    return true;
                }
                Intrinsic intrinsic = Intrinsic.GetByName(identifier);
                result = intrinsic == null ? null : intrinsic.GetFunc();
                return intrinsic != null;
            }

            public void SetVar(string identifier, Value value)
            {
                if (identifier == "globals" || identifier == "locals")
                    throw new RuntimeException("can't assign to " + identifier);
                variables[identifier] = value is ValNull ? null : value;
            }

            public Value GetLocal(string identifier, Value defaultValue = null)
            {
                return variables.TryGetValue(identifier, out Value result) ? result : defaultValue;
            }

            public int GetLocalInt(string identifier, int defaultValue = 0)
            {
                if (!variables.TryGetValue(identifier, out Value result)) return defaultValue;
                return result == null ? 0 : result.IntValue();
            }

            public bool GetLocalBool(string identifier, bool defaultValue = false)
            {
                if (!variables.TryGetValue(identifier, out Value result)) return defaultValue;
                return result != null && result.BoolValue();
            }

            public float GetLocalFloat(string identifier, float defaultValue = 0)
            {
                if (!variables.TryGetValue(identifier, out Value result)) return defaultValue;
                return result == null ? 0 : result.FloatValue();
            }

            public double GetLocalDouble(string identifier, double defaultValue = 0)
            {
                if (!variables.TryGetValue(identifier, out Value result)) return defaultValue;
                return result == null ? 0 : result.DoubleValue();
            }

            public string GetLocalString(string identifier, string defaultValue = null)
            {
                if (!variables.TryGetValue(identifier, out Value result)) return defaultValue;
                return result == null ? null : result.ToString();
            }

            /// <summary>
            /// Stores a value into a temporary, a variable or an element of a list or map.
            /// </summary>
            public void StoreValue(Value lhs, Value value)
            {
                if (value is ValNull) value = null;
                if (lhs is ValTemp t)
                {
                    SetTemp(t.tempNum, value);
                }
                else if (lhs is ValVar v)
                {
                    SetVar(v.identifier, value);
                }
                else if (lhs is ValSeqElem se)
                {
                    Value seq = se.sequence.Val(this);
                    if (seq == null) throw new RuntimeException("Null Reference Exception: can't set indexed element of null");
                    if (!seq.CanSetElem()) throw new RuntimeException("can't set an indexed element in this type");
                    Value index = se.index.Val(this);
                    seq.SetElem(index is ValNull ? null : index, value);
                }
            }
        }

        /// <summary>
        /// Runs a program one line at a time on a stack of call contexts.
        /// </summary>
        public class Machine
        {
            const int MaxCallDepth = 10000;

            public WeakReference interpreter;
            public TextOutputMethod standardOutput;
            public bool yielding;

            readonly Stack<Context> stack = new Stack<Context>();
            readonly Context global;
            Stopwatch stopwatch;

            public Machine(Context globalContext, TextOutputMethod standardOutput)
            {
                global = globalContext;
                global.vm = this;
                stack.Push(global);
                this.standardOutput = standardOutput;
            }

            public Context globalContext { get { return global; } }

            /// <summary>
            /// Seconds since the program started running.
            /// </summary>
            public double runTime { get { return stopwatch == null ? 0 : stopwatch.Elapsed.TotalSeconds; } }

            public bool done { get { return stack.Count <= 1 && stack.Peek().done; } }

            public Context GetTopContext()
            {
                return stack.Peek();
            }

            public void Stop()
            {
                while (stack.Count > 1) stack.Pop();
                stack.Peek().JumpToEnd();
            }

            /// <summary>
            /// Back to the first line, keeping the globals.
            /// </summary>
            public void Reset()
            {
                while (stack.Count > 1) stack.Pop();
                stack.Peek().Reset(false);
            }

            public void Step()
            {
                if (stopwatch == null) stopwatch = Stopwatch.StartNew();
                Context context = stack.Peek();
                while (context.done)
                {
                    if (stack.Count == 1) return;
                    PopContext(null);
                    context = stack.Peek();
                }
                Line line = context.code[context.lineNum++];
                try
                {
                    DoOneLine(line, context);
                }
                catch (MiniscriptException mse)
                {
                    if (mse.location == null) mse.location = line.location;
                    throw;
                }
            }

            void DoOneLine(Line line, Context context)
            {
                switch (line.op)
                {
                    case Line.Op.Noop:
                        return;
                    case Line.Op.GotoA:
                        context.lineNum = line.rhsA.IntValue();
                        return;
                    case Line.Op.GotoAifB:
                        if (Truthy(line.rhsB.Val(context))) context.lineNum = line.rhsA.IntValue();
                        return;
                    case Line.Op.GotoAifNotB:
                        if (!Truthy(line.rhsB.Val(context))) context.lineNum = line.rhsA.IntValue();
                        return;
                    case Line.Op.GotoAifTrulyB:
                        {
                            Value v = line.rhsB.Val(context);
                            bool truly = v is ValNumber n ? Math.Abs(n.value) >= 1 : Truthy(v);
                            if (truly) context.lineNum = line.rhsA.IntValue();
                            return;
                        }
                    case Line.Op.CallFunctionA:
                        CallFunction(line, context);
                        return;
                    case Line.Op.CallIntrinsicA:
                        {
                            Intrinsic.Result result = Intrinsic.Execute(line.rhsA.IntValue(), context, context.partialResult);
                            if (result == null || result.done)
                            {
                                context.partialResult = null;
                                context.StoreValue(line.lhs, result == null ? null : result.result);
                            }
                            else
                            {
                                // Not finished: keep the partial result and run this line again next step.
                                context.partialResult = result;
                                context.lineNum--;
                            }
                            return;
                        }
                    case Line.Op.ReturnA:
                        {
                            Value result = line.rhsA == null ? null : line.rhsA.Val(context);
                            if (stack.Count <= 1) context.JumpToEnd();
                            else PopContext(result);
                            return;
                        }
                }
                context.StoreValue(line.lhs, line.Evaluate(context));
            }

            static bool Truthy(Value v)
            {
                return v != null && v.BoolValue();
            }

            /// <summary>
            /// Calls a function value (pushing its context), or stores a non-function value as is.
            /// </summary>
            void CallFunction(Line line, Context context)
            {
                Value self = null;
                Value callee;
                if (line.rhsA is ValSeqElem se)
                {
                    self = se.sequence.Val(context);
                    Value index = se.index.Val(context);
                    callee = ValSeqElem.Resolve(self, index is ValNull ? null : index);
                }
                else
                {
                    callee = line.rhsA.Val(context);
                }
                if (callee is ValNull) callee = null;
                int argCount = line.args == null ? 0 : line.args.Count;

                if (!(callee is ValFunction func))
                {
                    if (argCount > 0) throw new TooManyArgumentsException();
                    context.StoreValue(line.lhs, callee);
                    return;
                }

                var args = new List<Value>(argCount + 1);
                for (int i = 0; i < argCount; i++)
                {
                    Value v = line.args[i].Val(context);
                    args.Add(v is ValNull ? null : v);
                }
                Function f = func.function;
                var next = new Context(f.code)
                {
                    vm = this,
                    parent = context,
                    outerVars = func.outerVars,
                    resultStorage = line.lhs
                };
                if (self != null)
                {
                    if (f.parameters.Count > 0 && f.parameters[0].name == "self") args.Insert(0, self);
                    else next.variables["self"] = self;
                }
                if (args.Count > f.parameters.Count) throw new TooManyArgumentsException();
                for (int i = 0; i < f.parameters.Count; i++)
                {
                    Function.Param p = f.parameters[i];
                    Value v = i < args.Count ? args[i] : p.defaultValue;
                    next.variables[p.name] = v is ValNull ? null : v;
                }
                if (stack.Count >= MaxCallDepth) throw new RuntimeException("Stack Overflow: too many nested calls");
                stack.Push(next);
            }

            void PopContext(Value result)
            {
                Context done = stack.Pop();
                stack.Peek().StoreValue(done.resultStorage, result);
            }
        }
    }
}
