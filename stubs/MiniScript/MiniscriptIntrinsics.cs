// Stand-in for the MiniScript interpreter (Miniscript namespace): intrinsic (host) functions and the built-ins scripts use.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Miniscript
{
    /// <summary>
    /// A function written in C# that scripts call by name. The host registers its own with Create.
    /// </summary>
    public class Intrinsic
    {
        /// <summary>
        /// What an intrinsic returns; done = false means "not finished, call me again with this".
        /// </summary>
        public class Result
        {
            public bool done;
            public Value result;

            public Result(Value result, bool done = true)
            {
                this.done = done;
                this.result = result;
            }

            public Result(double resultNum)
            {
                done = true;
                result = new ValNumber(resultNum);
            }

            public Result(string resultStr)
            {
                done = true;
                result = string.IsNullOrEmpty(resultStr) ? ValString.empty : new ValString(resultStr);
            }

            static readonly Result _null = new Result(null, true);
            static readonly Result _emptyString = new Result(ValString.empty);
            static readonly Result _true = new Result(ValNumber.one, true);
            static readonly Result _false = new Result(ValNumber.zero, true);
            static readonly Result _waiting = new Result(null, false);

            public static Result Null { get { return _null; } }

            public static Result EmptyString { get { return _emptyString; } }

            public static Result True { get { return _true; } }

            public static Result False { get { return _false; } }

            public static Result Waiting { get { return _waiting; } }

            public override string ToString()
            {
                return "Result(" + result + (done ? "" : "; not done") + ")";
            }
        }

        public string name;
        public IntrinsicCode code;
        public int id { get { return numericID; } }

        int numericID;
        Function function;
        ValFunction valFunction;

        static readonly List<Intrinsic> all = new List<Intrinsic>();
        static readonly Dictionary<string, Intrinsic> nameMap = new Dictionary<string, Intrinsic>();

        /// <summary>
        /// Makes a new intrinsic; a named one is visible to every script under that name (a later one of
        /// the same name replaces it).
        /// </summary>
        public static Intrinsic Create(string name)
        {
            Intrinsics.InitIfNeeded();
            var result = new Intrinsic();
            result.name = name;
            result.numericID = all.Count;
            result.function = new Function(null);
            result.function.code.Add(new TAC.Line(new ValTemp(0), TAC.Line.Op.CallIntrinsicA, new ValNumber(result.numericID)));
            result.function.code.Add(new TAC.Line(null, TAC.Line.Op.ReturnA, new ValTemp(0)));
            result.valFunction = new ValFunction(result.function);
            all.Add(result);
            if (!string.IsNullOrEmpty(name)) nameMap[name] = result;
            return result;
        }

        public static Intrinsic GetByID(int id)
        {
            return id >= 0 && id < all.Count ? all[id] : null;
        }

        public static Intrinsic GetByName(string name)
        {
            Intrinsics.InitIfNeeded();
            return name != null && nameMap.TryGetValue(name, out Intrinsic result) ? result : null;
        }

        public void AddParam(string name, Value defaultValue = null)
        {
            function.parameters.Add(new Function.Param(name, defaultValue));
        }

        public void AddParam(string name, double defaultValue)
        {
            function.parameters.Add(new Function.Param(name, new ValNumber(defaultValue)));
        }

        public void AddParam(string name, string defaultValue)
        {
            function.parameters.Add(new Function.Param(name, defaultValue == null ? null : new ValString(defaultValue)));
        }

        public ValFunction GetFunc()
        {
            return valFunction;
        }

        public static Result Execute(int id, TAC.Context context, Result partialResult)
        {
            Intrinsic item = GetByID(id);
            if (item == null || item.code == null) throw new RuntimeException("intrinsic " + (item == null ? "#" + id : item.name) + " has no code");
            return item.code(context, partialResult);
        }
    }

    /// <summary>
    /// The built-in functions (a small set: what the game's scripts use) and the type maps their
    /// methods are found in (list.push, str.len, ...).
    /// </summary>
    public static class Intrinsics
    {
        internal static readonly ValString IsaKey = new ValString("__isa");

        static bool initialized;
        static Random random = new Random();
        static ValMap numberType, stringType, listType, mapType, functionType;

        public static void InitIfNeeded()
        {
            if (initialized) return;
            initialized = true;
            Intrinsic f;

            // Output and time.
            f = Intrinsic.Create("print");
            f.AddParam("s", ValString.empty);
            f.code = (context, partialResult) =>
            {
                Value s = context.GetLocal("s");
                context.vm.standardOutput?.Invoke(s == null ? "null" : s.ToString(context.vm));
                return Intrinsic.Result.Null;
            };

            f = Intrinsic.Create("time");
            f.code = (context, partialResult) => new Intrinsic.Result(context.vm.runTime);

            f = Intrinsic.Create("wait");
            f.AddParam("seconds", 1);
            f.code = (context, partialResult) =>
            {
                double now = context.vm.runTime;
                if (partialResult == null)
                {
                    // Start waiting: the partial result holds the time to wake up.
                    return new Intrinsic.Result(new ValNumber(now + context.GetLocalDouble("seconds")), false);
                }
                return now >= partialResult.result.DoubleValue() ? Intrinsic.Result.Null : partialResult;
            };

            f = Intrinsic.Create("yield");
            f.code = (context, partialResult) =>
            {
                context.vm.yielding = true;
                return Intrinsic.Result.Null;
            };

            // Numbers.
            AddMath("abs", Math.Abs);
            AddMath("floor", Math.Floor);
            AddMath("ceil", Math.Ceiling);
            AddMath("sqrt", Math.Sqrt);
            AddMath("sign", x => Math.Sign(x));

            f = Intrinsic.Create("round");
            f.AddParam("x", 0);
            f.AddParam("decimalPlaces", 0);
            f.code = (context, partialResult) =>
            {
                double x = context.GetLocalDouble("x");
                int places = context.GetLocalInt("decimalPlaces");
                if (places >= 0) return new Intrinsic.Result(Math.Round(x, Math.Min(places, 15), MidpointRounding.AwayFromZero));
                double pow10 = Math.Pow(10, -places);
                return new Intrinsic.Result(Math.Round(x / pow10, MidpointRounding.AwayFromZero) * pow10);
            };

            f = Intrinsic.Create("rnd");
            f.AddParam("seed");
            f.code = (context, partialResult) =>
            {
                Value seed = context.GetLocal("seed");
                if (seed != null) random = new Random(seed.IntValue());
                return new Intrinsic.Result(random.NextDouble());
            };

            f = Intrinsic.Create("range");
            f.AddParam("from", 0);
            f.AddParam("to", 0);
            f.AddParam("step");
            f.code = (context, partialResult) =>
            {
                double from = context.GetLocalDouble("from");
                double to = context.GetLocalDouble("to");
                Value stepVal = context.GetLocal("step");
                double step = stepVal == null ? (to >= from ? 1 : -1) : stepVal.DoubleValue();
                if (step == 0) throw new RuntimeException("range() error (step==0)");
                var values = new List<Value>();
                int count = (int)((to - from) / step) + 1;
                if (count > 16777216) throw new RuntimeException("list too large");
                for (int i = 0; i < count; i++) values.Add(new ValNumber(from + i * step));
                return new Intrinsic.Result(new ValList(values));
            };

            // Conversion.
            f = Intrinsic.Create("str");
            f.AddParam("x", ValString.empty);
            f.code = (context, partialResult) =>
            {
                Value x = context.GetLocal("x");
                return x == null ? Intrinsic.Result.EmptyString : new Intrinsic.Result(x.ToString(context.vm));
            };

            f = Intrinsic.Create("val");
            f.AddParam("self", 0);
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                if (self == null || self is ValNumber) return new Intrinsic.Result(self);
                // A list or map reaches this parse and yields 0 here; MiniScript's val returns
                // null for anything that is neither a number nor a string.
                double.TryParse(self.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
                return new Intrinsic.Result(d);
            };

            // Sequences (also found as methods: list.push, map.hasIndex, s.len, ...).
            f = Intrinsic.Create("len");
            f.AddParam("self");
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                if (self is ValList || self is ValString || self is ValMap) return new Intrinsic.Result(TAC.Line.Length(self));
                return Intrinsic.Result.Null;
            };

            f = Intrinsic.Create("push");
            f.AddParam("self");
            f.AddParam("value");
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                Value value = context.GetLocal("value");
                if (self is ValList list) list.values.Add(value);
                else if (self is ValMap map) map.SetElem(value, ValNumber.one);
                else throw new TypeException("Type Error: push requires a list or map");
                return new Intrinsic.Result(self);
            };

            f = Intrinsic.Create("pop");
            f.AddParam("self");
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                if (self is ValList list)
                {
                    if (list.values.Count == 0) return Intrinsic.Result.Null;
                    Value last = list.values[list.values.Count - 1];
                    list.values.RemoveAt(list.values.Count - 1);
                    return new Intrinsic.Result(last);
                }
                if (self is ValMap map)
                {
                    foreach (var key in map.map.Keys)
                    {
                        map.map.Remove(key);
                        return new Intrinsic.Result(key is ValNull ? null : key);
                    }
                }
                return Intrinsic.Result.Null;
            };

            f = Intrinsic.Create("pull");
            f.AddParam("self");
            f.code = (context, partialResult) =>
            {
                // A map gives null and keeps all its keys here; MiniScript's pull removes and
                // returns a map's first key, as pop does above.
                if (context.self is ValList list && list.values.Count > 0)
                {
                    Value first = list.values[0];
                    list.values.RemoveAt(0);
                    return new Intrinsic.Result(first);
                }
                return Intrinsic.Result.Null;
            };

            f = Intrinsic.Create("insert");
            f.AddParam("self");
            f.AddParam("index");
            f.AddParam("value");
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                int index = context.GetLocalInt("index");
                Value value = context.GetLocal("value");
                if (self is ValList list)
                {
                    if (index < 0) index += list.values.Count + 1;
                    if (index < 0 || index > list.values.Count) throw new IndexException("Index Error (list index " + index + " out of range)");
                    list.values.Insert(index, value);
                    return new Intrinsic.Result(list);
                }
                if (self is ValString s)
                {
                    if (index < 0) index += s.value.Length + 1;
                    if (index < 0 || index > s.value.Length) throw new IndexException("Index Error (string index " + index + " out of range)");
                    return new Intrinsic.Result(s.value.Insert(index, value == null ? "" : value.ToString()));
                }
                throw new TypeException("Type Error: insert requires a list or string");
            };

            f = Intrinsic.Create("remove");
            f.AddParam("self");
            f.AddParam("k");
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                Value k = context.GetLocal("k");
                if (self is ValMap map) return ValNumberResult(map.map.Remove(k ?? ValNull.instance));
                if (self is ValList list)
                {
                    int i = k == null ? 0 : k.IntValue();
                    if (i < 0) i += list.values.Count;
                    if (i < 0 || i >= list.values.Count) throw new IndexException("Index Error (list index " + (k == null ? 0 : k.IntValue()) + " out of range)");
                    list.values.RemoveAt(i);
                    return Intrinsic.Result.Null;
                }
                if (self is ValString s)
                {
                    string sub = k == null ? "" : k.ToString();
                    int at = sub.Length == 0 ? -1 : s.value.IndexOf(sub, StringComparison.Ordinal);
                    return new Intrinsic.Result(at < 0 ? s : new ValString(s.value.Remove(at, sub.Length)));
                }
                throw new TypeException("Type Error: remove requires a list, map or string");
            };

            f = Intrinsic.Create("indexOf");
            f.AddParam("self");
            f.AddParam("value");
            f.AddParam("after");
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                Value value = context.GetLocal("value");
                Value after = context.GetLocal("after");
                if (self is ValList list)
                {
                    int start = after == null ? 0 : after.IntValue() + 1;
                    if (start < 0) start += list.values.Count;
                    for (int i = Math.Max(0, start); i < list.values.Count; i++)
                    {
                        if (Value.Equal(list.values[i], value)) return new Intrinsic.Result(i);
                    }
                    return Intrinsic.Result.Null;
                }
                if (self is ValString s)
                {
                    if (value == null) return Intrinsic.Result.Null;
                    int start = after == null ? 0 : after.IntValue() + 1;
                    if (start < 0) start += s.value.Length;
                    if (start > s.value.Length) return Intrinsic.Result.Null;
                    int at = s.value.IndexOf(value.ToString(), Math.Max(0, start), StringComparison.Ordinal);
                    return at < 0 ? Intrinsic.Result.Null : new Intrinsic.Result(at);
                }
                if (self is ValMap map)
                {
                    // The after argument is ignored for a map here; MiniScript's indexOf only
                    // checks keys that come after the key given as after.
                    foreach (var kv in map.map)
                    {
                        if (Value.Equal(kv.Value, value)) return new Intrinsic.Result(kv.Key is ValNull ? null : kv.Key);
                    }
                }
                return Intrinsic.Result.Null;
            };

            f = Intrinsic.Create("hasIndex");
            f.AddParam("self");
            f.AddParam("index");
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                Value index = context.GetLocal("index");
                if (self is ValMap map) return ValNumberResult(map.ContainsKey(index));
                if ((self is ValList || self is ValString) && index is ValNumber)
                {
                    int i = index.IntValue();
                    int n = TAC.Line.Length(self);
                    return ValNumberResult(i >= -n && i < n);
                }
                return Intrinsic.Result.False;
            };

            f = Intrinsic.Create("indexes");
            f.AddParam("self");
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                var values = new List<Value>();
                if (self is ValMap map)
                {
                    foreach (var key in map.map.Keys) values.Add(key is ValNull ? null : key);
                }
                else
                {
                    int n = TAC.Line.Length(self);
                    for (int i = 0; i < n; i++) values.Add(new ValNumber(i));
                }
                return new Intrinsic.Result(new ValList(values));
            };

            f = Intrinsic.Create("values");
            f.AddParam("self");
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                if (self is ValMap map) return new Intrinsic.Result(new ValList(new List<Value>(map.map.Values)));
                if (self is ValString s)
                {
                    var chars = new List<Value>();
                    foreach (char c in s.value) chars.Add(new ValString(c.ToString()));
                    return new Intrinsic.Result(new ValList(chars));
                }
                return new Intrinsic.Result(self);
            };

            f = Intrinsic.Create("sum");
            f.AddParam("self");
            f.code = (context, partialResult) =>
            {
                Value self = context.self;
                IEnumerable<Value> items = self is ValList list ? list.values : self is ValMap map ? map.map.Values : null;
                double total = 0;
                if (items != null)
                {
                    foreach (var v in items) total += v == null ? 0 : v.DoubleValue();
                }
                return new Intrinsic.Result(total);
            };

            f = Intrinsic.Create("slice");
            f.AddParam("seq");
            f.AddParam("from", 0);
            f.AddParam("to");
            f.code = (context, partialResult) =>
                new Intrinsic.Result(Slice(context.GetLocal("seq"), context.GetLocal("from"), context.GetLocal("to")));

            // Strings.
            f = Intrinsic.Create("join");
            f.AddParam("self");
            f.AddParam("delimiter", " ");
            f.code = (context, partialResult) =>
            {
                if (!(context.self is ValList list)) return new Intrinsic.Result(context.self);
                var parts = new List<string>();
                foreach (var v in list.values) parts.Add(v == null ? "" : v.ToString(context.vm));
                return new Intrinsic.Result(string.Join(context.GetLocalString("delimiter") ?? "", parts));
            };

            f = Intrinsic.Create("split");
            f.AddParam("self");
            f.AddParam("delimiter", " ");
            f.AddParam("maxCount", -1);
            f.code = (context, partialResult) =>
            {
                string self = context.self == null ? "" : context.self.ToString();
                string delimiter = context.GetLocalString("delimiter") ?? "";
                int maxCount = context.GetLocalInt("maxCount");
                var values = new List<Value>();
                if (delimiter.Length == 0)
                {
                    foreach (char c in self) values.Add(new ValString(c.ToString()));
                }
                else
                {
                    string[] parts = maxCount > 0
                        ? self.Split(new[] { delimiter }, maxCount, StringSplitOptions.None)
                        : self.Split(new[] { delimiter }, StringSplitOptions.None);
                    foreach (string p in parts) values.Add(new ValString(p));
                }
                return new Intrinsic.Result(new ValList(values));
            };

            f = Intrinsic.Create("upper");
            f.AddParam("self");
            f.code = (context, partialResult) =>
                context.self is ValString s ? new Intrinsic.Result(s.value.ToUpperInvariant()) : new Intrinsic.Result(context.self);

            f = Intrinsic.Create("lower");
            f.AddParam("self");
            f.code = (context, partialResult) =>
                context.self is ValString s ? new Intrinsic.Result(s.value.ToLowerInvariant()) : new Intrinsic.Result(context.self);

            // Types, for 'isa'.
            f = Intrinsic.Create("number");
            f.code = (context, partialResult) => new Intrinsic.Result(NumberType());
            f = Intrinsic.Create("string");
            f.code = (context, partialResult) => new Intrinsic.Result(StringType());
            f = Intrinsic.Create("list");
            f.code = (context, partialResult) => new Intrinsic.Result(ListType());
            f = Intrinsic.Create("map");
            f.code = (context, partialResult) => new Intrinsic.Result(MapType());
            f = Intrinsic.Create("funcRef");
            f.code = (context, partialResult) => new Intrinsic.Result(FunctionType());
        }

        static void AddMath(string name, Func<double, double> op)
        {
            Intrinsic f = Intrinsic.Create(name);
            f.AddParam("x", 0);
            f.code = (context, partialResult) => new Intrinsic.Result(op(context.GetLocalDouble("x")));
        }

        static Intrinsic.Result ValNumberResult(bool value)
        {
            return value ? Intrinsic.Result.True : Intrinsic.Result.False;
        }

        /// <summary>
        /// seq[from:to] of a list or string, with negative and missing bounds as in MiniScript.
        /// </summary>
        public static Value Slice(Value seq, Value from, Value to)
        {
            int n = TAC.Line.Length(seq);
            int start = from == null ? 0 : from.IntValue();
            int end = to == null ? n : to.IntValue();
            if (start < 0) start += n;
            if (end < 0) end += n;
            start = Math.Max(0, Math.Min(n, start));
            end = Math.Max(start, Math.Min(n, end));
            if (seq is ValList list) return new ValList(list.values.GetRange(start, end - start));
            if (seq is ValString s) return new ValString(s.value.Substring(start, end - start));
            return null;
        }

        static ValMap TypeMap(params string[] methods)
        {
            InitIfNeeded();
            var result = new ValMap();
            foreach (string m in methods) result[m] = Intrinsic.GetByName(m).GetFunc();
            return result;
        }

        public static ValMap NumberType()
        {
            return numberType ?? (numberType = TypeMap());
        }

        public static ValMap StringType()
        {
            return stringType ?? (stringType = TypeMap("hasIndex", "indexes", "indexOf", "insert", "len", "lower", "remove", "split", "upper", "val", "values"));
        }

        public static ValMap ListType()
        {
            return listType ?? (listType = TypeMap("hasIndex", "indexes", "indexOf", "insert", "join", "len", "pop", "pull", "push", "remove", "sum", "values"));
        }

        public static ValMap MapType()
        {
            return mapType ?? (mapType = TypeMap("hasIndex", "indexes", "indexOf", "len", "pop", "push", "remove", "sum", "values"));
        }

        public static ValMap FunctionType()
        {
            return functionType ?? (functionType = TypeMap());
        }
    }
}
