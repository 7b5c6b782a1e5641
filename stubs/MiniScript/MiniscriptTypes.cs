// Stand-in for the MiniScript interpreter (Miniscript namespace): the values a script works with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Miniscript
{
    /// <summary>
    /// Any MiniScript value. MiniScript's null is a C# null.
    /// </summary>
    public abstract class Value
    {
        /// <summary>
        /// The value this stands for in a context (variables and temporaries look themselves up).
        /// </summary>
        public virtual Value Val(TAC.Context context)
        {
            return this;
        }

        public override string ToString()
        {
            return ToString(null);
        }

        public abstract string ToString(TAC.Machine vm);

        /// <summary>
        /// The value as it would be written in source (strings quoted).
        /// </summary>
        public virtual string CodeForm(TAC.Machine vm, int recursionLimit = -1)
        {
            return ToString(vm);
        }

        public virtual int IntValue()
        {
            return 0;
        }

        public virtual uint UIntValue()
        {
            return 0;
        }

        public virtual float FloatValue()
        {
            return 0;
        }

        public virtual double DoubleValue()
        {
            return 0;
        }

        public virtual bool BoolValue()
        {
            return false;
        }

        public virtual bool IsA(Value type, TAC.Machine vm)
        {
            return false;
        }

        public abstract int Hash();

        /// <summary>
        /// 1 when equal, 0 when not.
        /// </summary>
        public abstract double Equality(Value rhs);

        public virtual bool CanSetElem()
        {
            return false;
        }

        public virtual void SetElem(Value index, Value value)
        {
        }

        /// <summary>
        /// Equality of two values that may be null (MiniScript's null).
        /// </summary>
        public static bool Equal(Value a, Value b)
        {
            if (a is ValNull) a = null;
            if (b is ValNull) b = null;
            if (a == null || b == null) return a == null && b == null;
            return a.Equality(b) == 1;
        }

        internal static string CodeFormOf(Value v, TAC.Machine vm, int recursionLimit)
        {
            return v == null ? "null" : v.CodeForm(vm, recursionLimit);
        }
    }

    /// <summary>
    /// Null as a value object, for hosts that need a non-null instance; scripts see it as null.
    /// </summary>
    public class ValNull : Value
    {
        public static readonly ValNull instance = new ValNull();

        private ValNull() { }

        public override Value Val(TAC.Context context)
        {
            return null;
        }

        public override string ToString(TAC.Machine vm)
        {
            return "null";
        }

        public override int Hash()
        {
            return -1;
        }

        public override double Equality(Value rhs)
        {
            return rhs == null || rhs is ValNull ? 1 : 0;
        }
    }

    public class ValNumber : Value
    {
        public double value;

        static readonly ValNumber _zero = new ValNumber(0);
        static readonly ValNumber _one = new ValNumber(1);

        public static ValNumber zero { get { return _zero; } }

        public static ValNumber one { get { return _one; } }

        public ValNumber(double value)
        {
            this.value = value;
        }

        public static ValNumber Truth(bool truthValue)
        {
            return truthValue ? one : zero;
        }

        public static ValNumber Truth(double truthValue)
        {
            if (truthValue == 0) return zero;
            if (truthValue == 1) return one;
            return new ValNumber(truthValue);
        }

        public override string ToString(TAC.Machine vm)
        {
            // Integers as integers, very large or small numbers in exponent form, others with up to 6 decimals.
            if (value % 1.0 == 0.0)
            {
                string result = value.ToString("0", CultureInfo.InvariantCulture);
                return result == "-0" ? "0" : result;
            }
            if (value > 1E10 || value < -1E10 || (value < 1E-6 && value > -1E-6))
            {
                return value.ToString("E6", CultureInfo.InvariantCulture).Replace("E-00", "E-0");
            }
            string s = value.ToString("0.0#####", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }

        public override int IntValue()
        {
            return (int)value;
        }

        public override uint UIntValue()
        {
            return (uint)value;
        }

        public override float FloatValue()
        {
            return (float)value;
        }

        public override double DoubleValue()
        {
            return value;
        }

        public override bool BoolValue()
        {
            return value != 0;
        }

        public override bool IsA(Value type, TAC.Machine vm)
        {
            return type == Intrinsics.NumberType();
        }

        public override int Hash()
        {
            return value.GetHashCode();
        }

        public override double Equality(Value rhs)
        {
            return rhs is ValNumber n && n.value == value ? 1 : 0;
        }
    }

    public class ValString : Value
    {
        public string value;

        static readonly ValString _empty = new ValString("");

        public static ValString empty { get { return _empty; } }

        public ValString(string value)
        {
            this.value = value ?? "";
        }

        public override string ToString(TAC.Machine vm)
        {
            return value;
        }

        public override string CodeForm(TAC.Machine vm, int recursionLimit = -1)
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        public override bool BoolValue()
        {
            return !string.IsNullOrEmpty(value);
        }

        public override bool IsA(Value type, TAC.Machine vm)
        {
            return type == Intrinsics.StringType();
        }

        public override int Hash()
        {
            return value.GetHashCode();
        }

        public override double Equality(Value rhs)
        {
            return rhs is ValString s && s.value == value ? 1 : 0;
        }
    }

    public class ValList : Value
    {
        public List<Value> values;

        public ValList(List<Value> values = null)
        {
            this.values = values ?? new List<Value>();
        }

        public override string ToString(TAC.Machine vm)
        {
            return CodeForm(vm, 3);
        }

        public override string CodeForm(TAC.Machine vm, int recursionLimit = -1)
        {
            if (recursionLimit == 0) return "[...]";
            var sb = new StringBuilder("[");
            for (int i = 0; i < values.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(CodeFormOf(values[i], vm, recursionLimit - 1));
            }
            return sb.Append(']').ToString();
        }

        public override bool BoolValue()
        {
            return values.Count > 0;
        }

        public override bool IsA(Value type, TAC.Machine vm)
        {
            return type == Intrinsics.ListType();
        }

        public override int Hash()
        {
            int result = values.Count.GetHashCode();
            for (int i = 0; i < values.Count && i < 10; i++)
            {
                if (values[i] != null && !(values[i] is ValList) && !(values[i] is ValMap)) result ^= values[i].Hash();
            }
            return result;
        }

        public override double Equality(Value rhs)
        {
            return DeepEqual(this, rhs, 16) ? 1 : 0;
        }

        internal static bool DeepEqual(Value a, Value b, int depth)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is ValNull) a = null;
            if (b is ValNull) b = null;
            if (a == null || b == null) return a == null && b == null;
            if (depth <= 0) return false;
            if (a is ValList la)
            {
                if (!(b is ValList lb) || la.values.Count != lb.values.Count) return false;
                for (int i = 0; i < la.values.Count; i++)
                {
                    if (!DeepEqual(la.values[i], lb.values[i], depth - 1)) return false;
                }
                return true;
            }
            if (a is ValMap ma)
            {
                if (!(b is ValMap mb) || ma.map.Count != mb.map.Count) return false;
                foreach (var kv in ma.map)
                {
                    if (!mb.map.TryGetValue(kv.Key, out Value other)) return false;
                    if (!DeepEqual(kv.Value, other, depth - 1)) return false;
                }
                return true;
            }
            return a.Equality(b) == 1;
        }

        public override bool CanSetElem()
        {
            return true;
        }

        public override void SetElem(Value index, Value value)
        {
            values[IndexOf(index)] = value;
        }

        public Value GetElem(Value index)
        {
            return values[IndexOf(index)];
        }

        int IndexOf(Value index)
        {
            if (!(index is ValNumber)) throw new TypeException("Type Error: list index must be a number");
            int i = index.IntValue();
            if (i < 0) i += values.Count;
            if (i < 0 || i >= values.Count)
                throw new IndexException("Index Error (list index " + index.IntValue() + " out of range)");
            return i;
        }
    }

    public class ValMap : Value
    {
        public Dictionary<Value, Value> map;

        public ValMap()
        {
            map = new Dictionary<Value, Value>(RValueEqualityComparer.instance);
        }

        public int Count { get { return map.Count; } }

        public Dictionary<Value, Value>.KeyCollection Keys { get { return map.Keys; } }

        public Dictionary<Value, Value>.ValueCollection Values { get { return map.Values; } }

        /// <summary>
        /// Gets a value by string key (following __isa), null when missing; sets it directly.
        /// </summary>
        public Value this[string identifier]
        {
            get { return Lookup(new ValString(identifier), out _); }
            set { map[new ValString(identifier)] = value; }
        }

        public bool ContainsKey(string identifier)
        {
            return map.ContainsKey(new ValString(identifier));
        }

        public bool ContainsKey(Value key)
        {
            return map.ContainsKey(key ?? ValNull.instance);
        }

        public bool TryGetValue(string identifier, out Value value)
        {
            return map.TryGetValue(new ValString(identifier), out value);
        }

        public bool TryGetValue(Value key, out Value value)
        {
            return map.TryGetValue(key ?? ValNull.instance, out value);
        }

        /// <summary>
        /// Looks a key up here and then up the __isa chain; null when not found.
        /// </summary>
        public Value Lookup(Value key, out ValMap valueFoundIn)
        {
            key = key ?? ValNull.instance;
            ValMap obj = this;
            for (int depth = 0; obj != null && depth < 256; depth++)
            {
                if (obj.map.TryGetValue(key, out Value result))
                {
                    valueFoundIn = obj;
                    return result;
                }
                obj.map.TryGetValue(Intrinsics.IsaKey, out Value parent);
                obj = parent as ValMap;
            }
            valueFoundIn = null;
            return null;
        }

        public override bool CanSetElem()
        {
            return true;
        }

        public override void SetElem(Value index, Value value)
        {
            map[index ?? ValNull.instance] = value;
        }

        public override string ToString(TAC.Machine vm)
        {
            return CodeForm(vm, 3);
        }

        public override string CodeForm(TAC.Machine vm, int recursionLimit = -1)
        {
            if (recursionLimit == 0) return "{...}";
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in map)
            {
                if (!first) sb.Append(", ");
                first = false;
                sb.Append(CodeFormOf(kv.Key, vm, recursionLimit - 1)).Append(": ").Append(CodeFormOf(kv.Value, vm, recursionLimit - 1));
            }
            return sb.Append('}').ToString();
        }

        public override bool BoolValue()
        {
            return map.Count > 0;
        }

        public override bool IsA(Value type, TAC.Machine vm)
        {
            if (type == Intrinsics.MapType()) return true;
            map.TryGetValue(Intrinsics.IsaKey, out Value parent);
            for (int depth = 0; parent is ValMap p && depth < 256; depth++)
            {
                if (p == type) return true;
                p.map.TryGetValue(Intrinsics.IsaKey, out parent);
            }
            return false;
        }

        public override int Hash()
        {
            // Only the entry count goes into this stub's hash, so any two maps of the same size
            // get the same hash; real MiniScript hashes a map's keys and values.
            return map.Count.GetHashCode();
        }

        public override double Equality(Value rhs)
        {
            return ValList.DeepEqual(this, rhs, 16) ? 1 : 0;
        }
    }

    /// <summary>
    /// A function's code and parameters.
    /// </summary>
    public class Function
    {
        public class Param
        {
            public string name;
            public Value defaultValue;

            public Param(string name, Value defaultValue)
            {
                this.name = name;
                this.defaultValue = defaultValue;
            }
        }

        public List<Param> parameters;
        public List<TAC.Line> code;

        public Function(List<TAC.Line> code)
        {
            this.code = code ?? new List<TAC.Line>();
            parameters = new List<Param>();
        }

        public string ToString(TAC.Machine vm)
        {
            var sb = new StringBuilder("FUNCTION(");
            for (int i = 0; i < parameters.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(parameters[i].name);
                if (parameters[i].defaultValue != null) sb.Append('=').Append(parameters[i].defaultValue.CodeForm(vm));
            }
            return sb.Append(')').ToString();
        }
    }

    public class ValFunction : Value
    {
        public Function function;
        public ValMap outerVars;

        public ValFunction(Function function, ValMap outerVars = null)
        {
            this.function = function;
            this.outerVars = outerVars;
        }

        public ValFunction BindAndCopy(ValMap contextVariables)
        {
            return new ValFunction(function, contextVariables);
        }

        public override string ToString(TAC.Machine vm)
        {
            return function.ToString(vm);
        }

        public override bool BoolValue()
        {
            return true;
        }

        public override bool IsA(Value type, TAC.Machine vm)
        {
            return type == Intrinsics.FunctionType();
        }

        public override int Hash()
        {
            return function.GetHashCode();
        }

        public override double Equality(Value rhs)
        {
            return rhs is ValFunction f && f.function == function ? 1 : 0;
        }
    }

    /// <summary>
    /// A temporary slot of the running context.
    /// </summary>
    public class ValTemp : Value
    {
        public int tempNum;

        public ValTemp(int tempNum)
        {
            this.tempNum = tempNum;
        }

        public override Value Val(TAC.Context context)
        {
            return context.GetTemp(tempNum);
        }

        public override string ToString(TAC.Machine vm)
        {
            return "_" + tempNum;
        }

        public override int Hash()
        {
            return tempNum.GetHashCode();
        }

        public override double Equality(Value rhs)
        {
            return rhs is ValTemp t && t.tempNum == tempNum ? 1 : 0;
        }
    }

    /// <summary>
    /// A variable reference, looked up locals, outer, globals, then intrinsics.
    /// </summary>
    public class ValVar : Value
    {
        public string identifier;

        public ValVar(string identifier)
        {
            this.identifier = identifier;
        }

        public override Value Val(TAC.Context context)
        {
            return context.GetVar(identifier);
        }

        public override string ToString(TAC.Machine vm)
        {
            return identifier;
        }

        public override int Hash()
        {
            return identifier.GetHashCode();
        }

        public override double Equality(Value rhs)
        {
            return rhs is ValVar v && v.identifier == identifier ? 1 : 0;
        }
    }

    /// <summary>
    /// An element of a sequence: seq[index], or seq.name for a string index.
    /// </summary>
    public class ValSeqElem : Value
    {
        public Value sequence;
        public Value index;

        public ValSeqElem(Value sequence, Value index)
        {
            this.sequence = sequence;
            this.index = index;
        }

        public override Value Val(TAC.Context context)
        {
            return Resolve(sequence.Val(context), index.Val(context));
        }

        /// <summary>
        /// Looks up an element of a list, string or map, or a method of the value's type.
        /// </summary>
        public static Value Resolve(Value container, Value idx)
        {
            if (container == null) throw new RuntimeException("Null Reference Exception: can't index into null");
            if (container is ValMap m)
            {
                Value result = m.Lookup(idx, out ValMap foundIn);
                if (foundIn != null) return result;
                if (idx is ValString && Intrinsics.MapType().map.TryGetValue(idx, out result)) return result;
                throw new KeyException(idx == null ? "null" : idx.ToString());
            }
            if (container is ValList list)
            {
                if (idx is ValNumber) return list.GetElem(idx);
                return TypeMember(Intrinsics.ListType(), idx);
            }
            if (container is ValString str)
            {
                if (idx is ValNumber)
                {
                    int i = idx.IntValue();
                    if (i < 0) i += str.value.Length;
                    if (i < 0 || i >= str.value.Length)
                        throw new IndexException("Index Error (string index " + idx.IntValue() + " out of range)");
                    return new ValString(str.value.Substring(i, 1));
                }
                return TypeMember(Intrinsics.StringType(), idx);
            }
            if (container is ValNumber) return TypeMember(Intrinsics.NumberType(), idx);
            if (container is ValFunction) return TypeMember(Intrinsics.FunctionType(), idx);
            throw new TypeException("Type Exception: can't index into this type");
        }

        static Value TypeMember(ValMap type, Value idx)
        {
            if (idx != null && type.map.TryGetValue(idx, out Value result)) return result;
            throw new KeyException(idx == null ? "null" : idx.ToString());
        }

        public override string ToString(TAC.Machine vm)
        {
            return sequence + "[" + index + "]";
        }

        public override int Hash()
        {
            return sequence.Hash() ^ index.Hash();
        }

        public override double Equality(Value rhs)
        {
            return rhs is ValSeqElem e && e.sequence == sequence && e.index == index ? 1 : 0;
        }
    }

    /// <summary>
    /// Compares map keys by MiniScript equality.
    /// </summary>
    public class RValueEqualityComparer : IEqualityComparer<Value>
    {
        public static readonly RValueEqualityComparer instance = new RValueEqualityComparer();

        public bool Equals(Value a, Value b)
        {
            return Value.Equal(a, b);
        }

        public int GetHashCode(Value v)
        {
            return v == null ? -1 : v.Hash();
        }
    }
}
