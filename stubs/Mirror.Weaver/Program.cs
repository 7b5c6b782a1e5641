// Stand-in for Mirror's weaver. Every `stfld` of a [SyncVar] field becomes a call of its `Network<field>` setter,
// or of NetworkBehaviour.GeneratedSyncVarSetter_Field where the class has none, so the dirty bit is set and the hook
// runs, as in Unity; then the remote calls (RemoteCalls.cs), the SyncVars' serialization (SyncVars.cs) and the
// [Server]/[Client] checks (Guards.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Mirror.Weaver
{
    public static class Program
    {
        /// <summary>Mirror.Weaver ASSEMBLY [REFERENCE-DIR…]: weaves ASSEMBLY (and its .pdb) in place.</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Mirror.Weaver ASSEMBLY [REFERENCE-DIR...]");
                return 2;
            }
            string path = Path.GetFullPath(args[0]);
            try
            {
                // Another build of the same tree may be writing the files: read again after a moment.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        (int setters, int fieldSetters, int calls, int serialized, int guards) = WeaveFile(path, args.Skip(1));
                        int woven = setters + fieldSetters;
                        Console.WriteLine($"Mirror.Weaver: {Path.GetFileName(path)}: {woven} SyncVar writes woven"
                            + (woven == 0 ? " (none left to weave)" : $" ({setters} to Network<field> setters, {fieldSetters} to GeneratedSyncVarSetter_Field)")
                            + $", {calls} commands and RPCs, SyncVar serialization for {serialized} classes, {guards} [Server]/[Client] checks");
                        return 0;
                    }
                    catch (Exception e) when (attempt < 3 && (e is IOException || e is BadImageFormatException || e is SymbolsNotMatchingException))
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
            catch (Exception e)
            {
                // The canonical form, so MSBuild shows it as an error.
                Console.WriteLine($"Mirror.Weaver : error MW0001: {path}: {e.GetType().Name}: {e.Message}");
                return 1;
            }
        }

        /// <summary>Weaves the assembly at PATH and its .pdb in place; returns how many writes were woven (both kinds),
        /// how many remote calls, how many classes' SyncVar serialization and how many [Server]/[Client] checks.</summary>
        private static (int, int, int, int, int) WeaveFile(string path, IEnumerable<string> referenceDirs)
        {
            string pdbPath = Path.ChangeExtension(path, ".pdb");
            bool hasPdb = File.Exists(pdbPath);

            using DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(path));
            foreach (string dir in referenceDirs.Where(Directory.Exists).Distinct())
            {
                resolver.AddSearchDirectory(dir);
            }

            // Read from memory so the same files can be written back.
            using MemoryStream dll = new MemoryStream(File.ReadAllBytes(path));
            using MemoryStream pdb = hasPdb ? new MemoryStream(File.ReadAllBytes(pdbPath)) : null;
            ReaderParameters readerParameters = new ReaderParameters
            {
                AssemblyResolver = resolver,
                ReadingMode = ReadingMode.Immediate,
                ReadSymbols = hasPdb,
                SymbolStream = pdb,
                SymbolReaderProvider = hasPdb ? new PortablePdbReaderProvider() : null,
            };
            using ModuleDefinition module = ModuleDefinition.ReadModule(dll, readerParameters);

            (int setters, int fieldSetters) writes = Weave(module);
            (int, int, int, int, int) woven = (writes.setters, writes.fieldSetters, RemoteCalls.Weave(module), SyncVars.Weave(module), Guards.Weave(module));
            if (woven.Item1 + woven.Item2 + woven.Item3 + woven.Item4 + woven.Item5 == 0)
            {
                return woven;
            }
            // Write to memory, then beside the originals, then move over them, so no reader sees a half-written file.
            using MemoryStream dllOut = new MemoryStream();
            using MemoryStream pdbOut = new MemoryStream();
            module.Write(dllOut, new WriterParameters
            {
                WriteSymbols = hasPdb,
                SymbolWriterProvider = hasPdb ? new PortablePdbWriterProvider() : null,
                SymbolStream = hasPdb ? pdbOut : null,
            });
            string tmp = $"{path}.weaving{Environment.ProcessId}";
            try
            {
                if (hasPdb)
                {
                    File.WriteAllBytes(tmp, pdbOut.ToArray());
                    File.Move(tmp, pdbPath, true);
                }
                File.WriteAllBytes(tmp, dllOut.ToArray());
                File.Move(tmp, path, true);
            }
            finally
            {
                File.Delete(tmp);
            }
            return woven;
        }

        /// <summary>
        /// Replaces each SyncVar field write by its setter call, or where the class has no Network property by
        /// `ldtoken field; call NetworkBehaviour.GeneratedSyncVarSetter_Field<T>(owner, value, field)`;
        /// returns how many of each.
        /// </summary>
        private static (int, int) Weave(ModuleDefinition module)
        {
            Dictionary<FieldDefinition, MethodDefinition> setters = new Dictionary<FieldDefinition, MethodDefinition>();
            Dictionary<FieldDefinition, MethodDefinition> fieldSetters = new Dictionary<FieldDefinition, MethodDefinition>();
            int woven = 0;
            int wovenToField = 0;
            foreach (TypeDefinition type in module.GetTypes())
            {
                foreach (MethodDefinition method in type.Methods)
                {
                    if (!method.HasBody)
                    {
                        continue;
                    }
                    List<(Instruction, MethodReference)> toField = new List<(Instruction, MethodReference)>();
                    foreach (Instruction instruction in method.Body.Instructions)
                    {
                        if (instruction.OpCode.Code != Code.Stfld)
                        {
                            continue;
                        }
                        FieldReference fieldRef = (FieldReference)instruction.Operand;
                        FieldDefinition field = Resolve(fieldRef);
                        if (field == null || !IsSyncVar(field))
                        {
                            continue;
                        }
                        if (!setters.TryGetValue(field, out MethodDefinition setter))
                        {
                            setter = field.DeclaringType.Properties
                                .FirstOrDefault(p => p.Name == "Network" + field.Name && p.SetMethod != null && !p.SetMethod.IsStatic)?.SetMethod;
                            setters[field] = setter;
                        }
                        // The declaring type's constructors (field initializers) and the property itself keep the write.
                        if (method.DeclaringType == field.DeclaringType
                            && (method.IsConstructor || IsAccessorOf(method, field)))
                        {
                            continue;
                        }
                        if (setter != null)
                        {
                            instruction.OpCode = field.DeclaringType.IsValueType ? OpCodes.Call : OpCodes.Callvirt;
                            instruction.Operand = SetterReference(module, setter, fieldRef);
                            woven++;
                            continue;
                        }
                        if (!fieldSetters.TryGetValue(field, out MethodDefinition fieldSetter))
                        {
                            fieldSetter = field.DeclaringType.HasGenericParameters ? null : FieldSetterOf(field.DeclaringType);
                            fieldSetters[field] = fieldSetter;
                        }
                        if (fieldSetter != null)
                        {
                            GenericInstanceMethod call = new GenericInstanceMethod(module.ImportReference(fieldSetter));
                            call.GenericArguments.Add(module.ImportReference(field.FieldType));
                            toField.Add((instruction, call));
                        }
                    }
                    if (toField.Count == 0)
                    {
                        continue;
                    }
                    // The stack holds (owner, value): add the field's handle and call the helper. Long branch
                    // forms while the body grows, short ones again after.
                    method.Body.SimplifyMacros();
                    ILProcessor il = method.Body.GetILProcessor();
                    foreach ((Instruction instruction, MethodReference call) in toField)
                    {
                        // The field stays the operand: `stfld field` becomes `ldtoken field`.
                        instruction.OpCode = OpCodes.Ldtoken;
                        il.InsertAfter(instruction, il.Create(OpCodes.Call, call));
                        wovenToField++;
                    }
                    method.Body.OptimizeMacros();
                }
            }
            return (woven, wovenToField);
        }

        /// <summary>Mirror.NetworkBehaviour.GeneratedSyncVarSetter_Field, found among TYPE's bases; null outside a NetworkBehaviour.</summary>
        private static MethodDefinition FieldSetterOf(TypeDefinition type)
        {
            for (TypeDefinition baseType = type; baseType != null; baseType = Resolve(baseType.BaseType))
            {
                if (baseType.FullName == "Mirror.NetworkBehaviour")
                {
                    return baseType.Methods.FirstOrDefault(m => m.Name == "GeneratedSyncVarSetter_Field" && m.IsStatic);
                }
            }
            return null;
        }

        internal static TypeDefinition Resolve(TypeReference typeRef)
        {
            try
            {
                return typeRef?.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        /// <summary>Mirror.NetworkBehaviour among TYPE's bases (TYPE itself excluded); null if none.</summary>
        internal static TypeDefinition NetworkBehaviourOf(TypeDefinition type)
        {
            for (TypeDefinition baseType = Resolve(type.BaseType); baseType != null; baseType = Resolve(baseType.BaseType))
            {
                if (baseType.FullName == "Mirror.NetworkBehaviour")
                {
                    return baseType;
                }
            }
            return null;
        }

        internal static bool IsNetworkBehaviour(TypeDefinition type) => NetworkBehaviourOf(type) != null;

        /// <summary>How many base classes TYPE has (so base classes are woven first).</summary>
        internal static int Depth(TypeDefinition type)
        {
            int depth = 0;
            for (TypeDefinition t = Resolve(type.BaseType); t != null; t = Resolve(t.BaseType))
            {
                depth++;
            }
            return depth;
        }

        /// <summary>Mirror's 32-bit FNV-1a of the text's low bytes (Extensions.GetStableHashCode).</summary>
        internal static int GetStableHashCode(string text)
        {
            unchecked
            {
                uint hash = 0x811c9dc5;
                for (int i = 0; i < text.Length; ++i)
                {
                    hash ^= (byte)text[i];
                    hash *= 0x1000193;
                }
                return (int)hash;
            }
        }

        private static FieldDefinition Resolve(FieldReference fieldRef)
        {
            try
            {
                return fieldRef.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        internal static bool IsSyncVar(FieldDefinition field)
        {
            return !field.IsStatic && field.CustomAttributes.Any(a => a.AttributeType.FullName == "Mirror.SyncVarAttribute");
        }

        private static bool IsAccessorOf(MethodDefinition method, FieldDefinition field)
        {
            string name = "Network" + field.Name;
            return field.DeclaringType.Properties.Any(p => p.Name == name && (p.GetMethod == method || p.SetMethod == method));
        }

        /// <summary>The setter as the write's field names it: imported, and on the same generic instance if any.</summary>
        private static MethodReference SetterReference(ModuleDefinition module, MethodDefinition setter, FieldReference fieldRef)
        {
            if (fieldRef.DeclaringType is GenericInstanceType instance)
            {
                MethodReference onInstance = new MethodReference(setter.Name, setter.ReturnType, instance)
                {
                    HasThis = setter.HasThis,
                    ExplicitThis = setter.ExplicitThis,
                    CallingConvention = setter.CallingConvention,
                };
                foreach (ParameterDefinition parameter in setter.Parameters)
                {
                    onInstance.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
                }
                return module.ImportReference(onInstance);
            }
            return module.ImportReference(setter);
        }
    }
}
