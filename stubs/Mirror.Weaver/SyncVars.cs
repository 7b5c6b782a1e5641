// Stand-in for Mirror's weaver: the serialization of [SyncVar] fields, as Mirror's weaver generates it. Each
// NetworkBehaviour class that declares SyncVars (and no SerializeSyncVars of its own, as the woven files have)
// gets SerializeSyncVars/DeserializeSyncVars overrides: the base class's first; then, with forceAll/initialState,
// every field of the class; otherwise the dirty mask and the fields whose bit is set. A field's bit is the number of
// SyncVars in the base classes plus its index among its class's, or the one its Network<field> setter sets where the
// source holds one (woven against base classes whose SyncVars are not all here). Values go through NetworkWriter.Write<T> /
// NetworkReader.Read<T>; a received value is stored by NetworkBehaviour.GeneratedSyncVarDeserialize_Field, which
// runs the field's hook when it changed.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mirror.Weaver
{
    internal static class SyncVars
    {
        /// <summary>Generates the overrides; returns how many classes got them.</summary>
        internal static int Weave(ModuleDefinition module)
        {
            int woven = 0;
            foreach (TypeDefinition type in module.GetTypes().OrderBy(Program.Depth).ToList())
            {
                if (type.HasGenericParameters || !Program.IsNetworkBehaviour(type))
                {
                    continue;
                }
                List<FieldDefinition> fields = type.Fields.Where(Program.IsSyncVar).ToList();
                MethodDefinition serialize = type.Methods.FirstOrDefault(m => m.Name == "SerializeSyncVars");
                bool deserialize = type.Methods.Any(m => m.Name == "DeserializeSyncVars");
                if (fields.Count == 0 || (serialize != null && deserialize))
                {
                    continue;
                }
                TypeDefinition networkBehaviour = Program.NetworkBehaviourOf(type);
                List<FieldDefinition> all = fields;
                List<ulong> bits = Bits(type, fields);
                List<FieldDefinition> dirty = fields;
                if (serialize == null)
                {
                    GenerateSerialize(module, type, networkBehaviour, fields, bits);
                }
                else
                {
                    // a woven class whose source lacks the reading side: read in the order and under the bits it writes
                    (all, dirty, bits) = Written(type, serialize, fields);
                }
                if (!deserialize)
                {
                    GenerateDeserialize(module, type, networkBehaviour, all, dirty, bits);
                }
                woven++;
            }
            // A woven class compiled base.SerializeSyncVars() against the nearest class that declared it then; a
            // class between them may have one now.
            foreach (TypeDefinition type in module.GetTypes())
            {
                foreach (MethodDefinition method in type.Methods.Where(m => m.HasBody && (m.Name == "SerializeSyncVars" || m.Name == "DeserializeSyncVars")))
                {
                    MethodDefinition nearest = NearestBase(type, method.Name);
                    foreach (Instruction instruction in method.Body.Instructions)
                    {
                        if (instruction.OpCode.Code == Code.Call && instruction.Operand is MethodReference called && called.Name == method.Name
                            && nearest != null && called.DeclaringType.FullName != nearest.DeclaringType.FullName)
                        {
                            instruction.Operand = module.ImportReference(nearest);
                        }
                    }
                }
            }
            return woven;
        }

        /// <summary>The SyncVars of the base classes below NetworkBehaviour.</summary>
        static int BaseCount(TypeDefinition type)
        {
            int count = 0;
            for (TypeDefinition t = Program.Resolve(type.BaseType); t != null && t.FullName != "Mirror.NetworkBehaviour"; t = Program.Resolve(t.BaseType))
            {
                count += t.Fields.Count(Program.IsSyncVar);
            }
            return count;
        }

        static MethodDefinition NearestBase(TypeDefinition type, string name)
        {
            for (TypeDefinition t = Program.Resolve(type.BaseType); t != null; t = Program.Resolve(t.BaseType))
            {
                MethodDefinition method = t.Methods.FirstOrDefault(m => m.Name == name && m.Parameters.Count == 2);
                if (method != null)
                {
                    return method;
                }
            }
            return null;
        }

        static MethodDefinition Override(ModuleDefinition module, TypeDefinition type, string name, TypeReference first, string firstName, string secondName)
        {
            MethodDefinition method = new MethodDefinition(name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, module.TypeSystem.Void);
            method.Parameters.Add(new ParameterDefinition(firstName, ParameterAttributes.None, first));
            method.Parameters.Add(new ParameterDefinition(secondName, ParameterAttributes.None, module.TypeSystem.Boolean));
            type.Methods.Add(method);
            return method;
        }

        static void GenerateSerialize(ModuleDefinition module, TypeDefinition type, TypeDefinition networkBehaviour, List<FieldDefinition> fields, List<ulong> bits)
        {
            ModuleDefinition stubs = networkBehaviour.Module;
            MethodDefinition write = stubs.GetType("Mirror.NetworkWriter").Methods.First(m => m.Name == "Write" && m.HasGenericParameters);
            MethodReference writeVarULong = module.ImportReference(stubs.GetType("Mirror.NetworkWriterExtensions").Methods.First(m => m.Name == "WriteVarULong"));
            MethodReference dirtyBits = module.ImportReference(networkBehaviour.Properties.First(p => p.Name == "syncVarDirtyBits").GetMethod);
            MethodDefinition method = Override(module, type, "SerializeSyncVars", module.ImportReference(stubs.GetType("Mirror.NetworkWriter")), "writer", "forceAll");
            ILProcessor il = method.Body.GetILProcessor();

            void WriteField(FieldDefinition field)
            {
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldfld, field);
                GenericInstanceMethod call = new GenericInstanceMethod(module.ImportReference(write));
                call.GenericArguments.Add(field.FieldType);
                il.Emit(OpCodes.Callvirt, call);
            }

            FullOrDirty(il, module.ImportReference(NearestBase(type, "SerializeSyncVars")), fields, fields, bits, WriteField,
                () =>
                {
                    il.Emit(OpCodes.Ldarg_1);
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Call, dirtyBits);
                    il.Emit(OpCodes.Call, writeVarULong);
                },
                () =>
                {
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Call, dirtyBits);
                });
        }

        static void GenerateDeserialize(ModuleDefinition module, TypeDefinition type, TypeDefinition networkBehaviour, List<FieldDefinition> all,
            List<FieldDefinition> fields, List<ulong> bits)
        {
            ModuleDefinition stubs = networkBehaviour.Module;
            MethodDefinition read = stubs.GetType("Mirror.NetworkReader").Methods.First(m => m.Name == "Read" && m.HasGenericParameters);
            MethodReference readVarULong = module.ImportReference(stubs.GetType("Mirror.NetworkReaderExtensions").Methods.First(m => m.Name == "ReadVarULong"));
            MethodDefinition store = networkBehaviour.Methods.First(m => m.Name == "GeneratedSyncVarDeserialize_Field");
            MethodDefinition method = Override(module, type, "DeserializeSyncVars", module.ImportReference(stubs.GetType("Mirror.NetworkReader")), "reader", "initialState");
            method.Body.InitLocals = true;
            VariableDefinition mask = new VariableDefinition(module.TypeSystem.UInt64);
            method.Body.Variables.Add(mask);
            ILProcessor il = method.Body.GetILProcessor();

            void ReadField(FieldDefinition field)
            {
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldarg_1);
                GenericInstanceMethod call = new GenericInstanceMethod(module.ImportReference(read));
                call.GenericArguments.Add(field.FieldType);
                il.Emit(OpCodes.Callvirt, call);
                il.Emit(OpCodes.Ldtoken, field);
                GenericInstanceMethod storeCall = new GenericInstanceMethod(module.ImportReference(store));
                storeCall.GenericArguments.Add(field.FieldType);
                il.Emit(OpCodes.Call, storeCall);
            }

            FullOrDirty(il, module.ImportReference(NearestBase(type, "DeserializeSyncVars")), all, fields, bits, ReadField,
                () =>
                {
                    il.Emit(OpCodes.Ldarg_1);
                    il.Emit(OpCodes.Call, readVarULong);
                    il.Emit(OpCodes.Stloc, mask);
                },
                () => il.Emit(OpCodes.Ldloc, mask));
        }

        /// <summary>
        /// The body both woven methods share: the base method's call; with the second argument (forceAll,
        /// initialState) every field of all; else the mask's start (written or read), then each field whose bit the
        /// mask holds.
        /// </summary>
        static void FullOrDirty(ILProcessor il, MethodReference baseMethod, List<FieldDefinition> all, List<FieldDefinition> fields,
            List<ulong> bits, Action<FieldDefinition> each, Action startMask, Action loadMask)
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Call, baseMethod);
            Instruction dirty = il.Create(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Brfalse, dirty);
            all.ForEach(each);
            il.Emit(OpCodes.Ret);
            il.Append(dirty);
            startMask();
            for (int i = 0; i < fields.Count; i++)
            {
                Instruction skip = il.Create(OpCodes.Nop);
                loadMask();
                il.Emit(OpCodes.Ldc_I8, (long)bits[i]);
                il.Emit(OpCodes.And);
                il.Emit(OpCodes.Brfalse, skip);
                each(fields[i]);
                il.Append(skip);
            }
            il.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// What a woven SerializeSyncVars writes: the fields of its full write in order, and those of its dirty write
        /// with the bit each is written under (a field is loaded directly or through its Network&lt;field&gt; getter).
        /// </summary>
        static (List<FieldDefinition>, List<FieldDefinition>, List<ulong>) Written(TypeDefinition type, MethodDefinition serialize, List<FieldDefinition> fields)
        {
            List<FieldDefinition> all = new List<FieldDefinition>();
            List<FieldDefinition> dirty = new List<FieldDefinition>();
            List<ulong> bits = new List<ulong>();
            bool maskWritten = false;
            ulong bit = 0;
            foreach (Instruction instruction in serialize.Body.Instructions)
            {
                ulong? constant = Constant(instruction);
                if (constant != null && constant != 0)
                {
                    bit = constant.Value;
                    continue;
                }
                FieldDefinition field = null;
                if (instruction.OpCode.Code == Code.Ldfld && instruction.Operand is FieldReference fieldRef)
                {
                    field = fields.FirstOrDefault(f => f.Name == fieldRef.Name);
                }
                else if (instruction.OpCode.Code == Code.Call && instruction.Operand is MethodReference called)
                {
                    if (called.Name == "WriteVarULong" || called.Name == "WriteULong")
                    {
                        maskWritten = true;
                    }
                    else if (called.Name.StartsWith("get_Network"))
                    {
                        field = fields.FirstOrDefault(f => f.Name == called.Name.Substring("get_Network".Length));
                    }
                }
                if (field == null)
                {
                    continue;
                }
                if (!maskWritten)
                {
                    all.Add(field);
                }
                else
                {
                    dirty.Add(field);
                    bits.Add(bit);
                }
            }
            return (all, dirty, bits);
        }

        /// <summary>Each field's dirty bit: its Network&lt;field&gt; setter's where the source holds one, else the weaver's.</summary>
        static List<ulong> Bits(TypeDefinition type, List<FieldDefinition> fields)
        {
            int start = BaseCount(type);
            List<ulong> bits = new List<ulong>();
            for (int i = 0; i < fields.Count; i++)
            {
                MethodDefinition setter = type.Properties.FirstOrDefault(p => p.Name == "Network" + fields[i].Name)?.SetMethod;
                bits.Add((setter != null && setter.HasBody ? BitOf(setter) : null) ?? 1UL << (start + i));
            }
            return bits;
        }

        /// <summary>The first 64-bit constant of the setter (ldc.i8, or a 32-bit one widened to 64).</summary>
        static ulong? BitOf(MethodDefinition setter)
        {
            return setter.Body.Instructions.Select(Constant).FirstOrDefault(c => c != null && c != 0);
        }

        /// <summary>The 64-bit constant an instruction loads (ldc.i8, or a 32-bit one widened to 64); null for others.</summary>
        static ulong? Constant(Instruction instruction)
        {
            if (instruction.OpCode.Code == Code.Ldc_I8)
            {
                return (ulong)(long)instruction.Operand;
            }
            if (instruction.Next != null && (instruction.Next.OpCode.Code == Code.Conv_I8 || instruction.Next.OpCode.Code == Code.Conv_U8))
            {
                int? value = instruction.OpCode.Code switch
                {
                    Code.Ldc_I4 => (int)instruction.Operand,
                    Code.Ldc_I4_S => (sbyte)instruction.Operand,
                    Code.Ldc_I4_0 => 0,
                    Code.Ldc_I4_1 => 1,
                    Code.Ldc_I4_2 => 2,
                    Code.Ldc_I4_4 => 4,
                    Code.Ldc_I4_8 => 8,
                    _ => null,
                };
                if (value != null)
                {
                    return instruction.Next.OpCode.Code == Code.Conv_U8 ? (uint)value.Value : (ulong)(long)value.Value;
                }
            }
            return null;
        }
    }
}
