// Stand-in for Mirror's weaver: its [Command], [ClientRpc] and [TargetRpc] part, done as Mirror's weaver does it.
// Each such method's body moves to UserCode_<name>__<argument types>; the method itself then writes its arguments
// with NetworkWriter.Write<T> and sends them (SendCommandInternal / SendRPCInternal / SendTargetRPCInternal); a
// static InvokeUserCode_<...> reads them back with NetworkReader.Read<T> and runs the body, and the class's static
// constructor registers it with RemoteProcedureCalls. Methods the source holds woven already (a UserCode_ method
// beside them) stay as they are; an InvokeUserCode_ method the source holds for a plain one gets the reading body.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Mirror.Weaver
{
    /// <summary>
    /// Moves each plain [Command], [ClientRpc] and [TargetRpc] body into a UserCode_ method,
    /// rewrites the original to write and send its arguments, fills an InvokeUserCode_ method that
    /// reads them back, and registers that method in the static constructor, as Mirror's weaver
    /// does. Unlike Mirror's weaver, it handles only these remote calls and leaves SyncVars and
    /// reader or writer generation alone.
    /// </summary>
    internal static class RemoteCalls
    {
        enum Kind
        {
            Command,
            ClientRpc,
            TargetRpc
        }

        /// <summary>The stand-in's types and methods the woven code calls, imported into the module.</summary>
        internal sealed class Mirror
        {
            public ModuleDefinition module;
            public TypeDefinition networkBehaviour;
            public TypeReference writerPooled;
            public MethodReference poolGet;
            public MethodReference poolReturn;
            public MethodDefinition write;
            public MethodDefinition read;
            public MethodReference sendCommand;
            public MethodReference sendRpc;
            public MethodReference sendTargetRpc;
            public MethodReference serverActive;
            public MethodReference clientActive;
            public MethodReference logError;
            public MethodReference logWarning;
            public MethodReference registerCommand;
            public MethodReference registerRpc;
            public MethodReference delegateCtor;
            public MethodReference getTypeFromHandle;
            public TypeReference behaviourRef;
            public TypeReference readerRef;
            public TypeReference connectionToClientRef;
            public TypeReference voidRef;
        }

        /// <summary>Weaves every plain remote call of the module's NetworkBehaviours; returns how many.</summary>
        internal static int Weave(ModuleDefinition module)
        {
            Mirror mirror = null;
            int woven = 0;
            // base classes first, so a derived body's base.Rpc() call finds the base's UserCode_ method
            foreach (TypeDefinition type in module.GetTypes().OrderBy(Program.Depth).ToList())
            {
                if (type.HasGenericParameters || !Program.IsNetworkBehaviour(type))
                {
                    continue;
                }
                List<(MethodDefinition method, Kind kind, CustomAttribute attribute)> calls = new List<(MethodDefinition, Kind, CustomAttribute)>();
                foreach (MethodDefinition method in type.Methods)
                {
                    foreach (CustomAttribute attribute in method.CustomAttributes)
                    {
                        switch (attribute.AttributeType.FullName)
                        {
                            case "Mirror.CommandAttribute":
                                calls.Add((method, Kind.Command, attribute));
                                break;
                            case "Mirror.ClientRpcAttribute":
                                calls.Add((method, Kind.ClientRpc, attribute));
                                break;
                            case "Mirror.TargetRpcAttribute":
                                calls.Add((method, Kind.TargetRpc, attribute));
                                break;
                        }
                    }
                }
                foreach ((MethodDefinition method, Kind kind, CustomAttribute attribute) in calls)
                {
                    // A static, generic or non-void method, or one with ref or out arguments, is
                    // silently skipped here, whereas Mirror's weaver reports a weaver error for
                    // each of these and fails the build.
                    if (!method.HasBody || method.IsStatic || method.HasGenericParameters || method.ReturnType.FullName != "System.Void"
                        || method.Parameters.Any(p => p.ParameterType.IsByReference)
                        || type.Methods.Any(m => m.Name == MethodName("UserCode_", method)))
                    {
                        continue;
                    }
                    mirror = mirror ?? Import(module, Program.NetworkBehaviourOf(type));
                    WeaveCall(mirror, type, method, kind, attribute);
                    woven++;
                }
            }
            return woven;
        }

        /// <summary>Mirror's names: prefix + name + "__" + each argument type's name ([] as Array).</summary>
        static string MethodName(string prefix, MethodDefinition method)
        {
            string name = prefix + method.Name;
            foreach (ParameterDefinition parameter in method.Parameters)
            {
                name += "__" + parameter.ParameterType.Name.Replace("[]", "Array").Replace('`', '_');
            }
            return name;
        }

        static void WeaveCall(Mirror mirror, TypeDefinition type, MethodDefinition method, Kind kind, CustomAttribute attribute)
        {
            ModuleDefinition module = mirror.module;
            string fullName = method.FullName;
            int hash = Program.GetStableHashCode(fullName);
            int channel = Argument(attribute, "channel", 0);

            MethodDefinition userCode = SubstituteMethod(type, method);

            // the call site: write the arguments, send them, hand the writer back
            MethodBody body = method.Body;
            body.InitLocals = true;
            VariableDefinition writer = new VariableDefinition(mirror.writerPooled);
            body.Variables.Add(writer);
            ILProcessor il = body.GetILProcessor();
            il.Emit(OpCodes.Call, mirror.poolGet);
            il.Emit(OpCodes.Stloc, writer);
            for (int i = 0; i < method.Parameters.Count; i++)
            {
                ParameterDefinition parameter = method.Parameters[i];
                if (IsSkipped(kind, method, i))
                {
                    continue;
                }
                il.Emit(OpCodes.Ldloc, writer);
                il.Emit(OpCodes.Ldarg, parameter);
                // Each argument goes through the generic NetworkWriter.Write<T>, and the invoker
                // reads it back with NetworkReader.Read<T>, so the delegate for each type is
                // looked up at run time; Mirror's weaver instead emits a direct call to the writer
                // or reader function it finds or generates for that type while weaving.
                GenericInstanceMethod write = new GenericInstanceMethod(module.ImportReference(mirror.write));
                write.GenericArguments.Add(parameter.ParameterType);
                il.Emit(OpCodes.Callvirt, write);
            }
            il.Emit(OpCodes.Ldarg_0);
            if (kind == Kind.TargetRpc)
            {
                if (HasConnectionParameter(method))
                {
                    il.Emit(OpCodes.Ldarg_1);
                }
                else
                {
                    il.Emit(OpCodes.Ldnull);
                }
            }
            il.Emit(OpCodes.Ldstr, fullName);
            il.Emit(OpCodes.Ldc_I4, hash);
            il.Emit(OpCodes.Ldloc, writer);
            il.Emit(OpCodes.Ldc_I4, channel);
            switch (kind)
            {
                case Kind.Command:
                    il.Emit(Argument(attribute, "requiresAuthority", true) ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                    il.Emit(OpCodes.Call, mirror.sendCommand);
                    break;
                case Kind.ClientRpc:
                    il.Emit(Argument(attribute, "includeOwner", true) ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                    il.Emit(OpCodes.Call, mirror.sendRpc);
                    break;
                case Kind.TargetRpc:
                    il.Emit(OpCodes.Call, mirror.sendTargetRpc);
                    break;
            }
            il.Emit(OpCodes.Ldloc, writer);
            il.Emit(OpCodes.Call, mirror.poolReturn);
            il.Emit(OpCodes.Ret);

            // the receiving side: read the arguments in the same order and run the body
            string invokerName = MethodName("InvokeUserCode_", method);
            MethodDefinition invoker = type.Methods.FirstOrDefault(m => m.Name == invokerName && m.IsStatic && m.Parameters.Count == 3);
            if (invoker == null)
            {
                invoker = new MethodDefinition(invokerName, MethodAttributes.Family | MethodAttributes.Static | MethodAttributes.HideBySig, mirror.voidRef);
                invoker.Parameters.Add(new ParameterDefinition("obj", ParameterAttributes.None, mirror.behaviourRef));
                invoker.Parameters.Add(new ParameterDefinition("reader", ParameterAttributes.None, mirror.readerRef));
                invoker.Parameters.Add(new ParameterDefinition("senderConnection", ParameterAttributes.None, mirror.connectionToClientRef));
                type.Methods.Add(invoker);
            }
            else
            {
                invoker.Body = new MethodBody(invoker);
                invoker.DebugInformation.SequencePoints.Clear();
            }
            il = invoker.Body.GetILProcessor();
            Instruction run = il.Create(OpCodes.Nop);
            il.Emit(OpCodes.Call, kind == Kind.Command ? mirror.serverActive : mirror.clientActive);
            il.Emit(OpCodes.Brtrue, run);
            il.Emit(OpCodes.Ldstr, kind == Kind.Command ? $"Command {method.Name} called on client."
                : kind == Kind.ClientRpc ? $"RPC {method.Name} called on server." : $"TargetRPC {method.Name} called on server.");
            il.Emit(OpCodes.Call, mirror.logError);
            il.Emit(OpCodes.Ret);
            il.Append(run);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, type);
            for (int i = 0; i < method.Parameters.Count; i++)
            {
                if (kind == Kind.Command && IsSenderConnection(method.Parameters[i]))
                {
                    il.Emit(OpCodes.Ldarg_2);
                }
                else if (kind == Kind.TargetRpc && i == 0 && HasConnectionParameter(method))
                {
                    // the client's own connection is not sent; the body gets null, as the woven files pass
                    il.Emit(OpCodes.Ldnull);
                }
                else
                {
                    il.Emit(OpCodes.Ldarg_1);
                    GenericInstanceMethod read = new GenericInstanceMethod(module.ImportReference(mirror.read));
                    read.GenericArguments.Add(method.Parameters[i].ParameterType);
                    il.Emit(OpCodes.Callvirt, read);
                }
            }
            il.Emit(OpCodes.Callvirt, userCode);
            il.Emit(OpCodes.Ret);

            Register(mirror, type, fullName, invoker, kind, Argument(attribute, "requiresAuthority", true));

            // an invoker the static constructor registers as a lambda runs the body too, not the sender
            foreach (MethodDefinition lambda in type.NestedTypes.SelectMany(n => n.Methods).Where(m => m.HasBody && m.Name.StartsWith("<.cctor>")))
            {
                foreach (Instruction instruction in lambda.Body.Instructions)
                {
                    if ((instruction.OpCode.Code == Code.Call || instruction.OpCode.Code == Code.Callvirt)
                        && instruction.Operand is MethodReference called && called.FullName == fullName)
                    {
                        instruction.Operand = userCode;
                    }
                }
            }
        }

        /// <summary>
        /// Mirror's SubstituteMethod: a new UserCode_ method with the original's arguments takes its body (and its
        /// debug information); the original is left with an empty body. A base.X() call in the body goes to the
        /// base's UserCode_X, so it runs the base's body instead of sending again.
        /// </summary>
        static MethodDefinition SubstituteMethod(TypeDefinition type, MethodDefinition method)
        {
            MethodDefinition userCode = new MethodDefinition(MethodName("UserCode_", method), method.Attributes, method.ReturnType);
            userCode.Attributes &= ~MethodAttributes.MemberAccessMask;
            userCode.Attributes |= MethodAttributes.Family;
            foreach (ParameterDefinition parameter in method.Parameters)
            {
                ParameterDefinition copy = new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType);
                if (parameter.HasConstant)
                {
                    copy.Constant = parameter.Constant;
                }
                userCode.Parameters.Add(copy);
            }
            // the body's argument operands are the original's parameters: point them at the copies
            MethodBody body = method.Body;
            foreach (Instruction instruction in body.Instructions)
            {
                if (instruction.Operand is ParameterDefinition parameter && parameter.Method == method)
                {
                    instruction.Operand = userCode.Parameters[parameter.Index];
                }
            }
            (userCode.Body, method.Body) = (method.Body, userCode.Body);
            foreach (SequencePoint point in method.DebugInformation.SequencePoints)
            {
                userCode.DebugInformation.SequencePoints.Add(point);
            }
            method.DebugInformation.SequencePoints.Clear();
            foreach (CustomDebugInformation information in method.CustomDebugInformations)
            {
                userCode.CustomDebugInformations.Add(information);
            }
            method.CustomDebugInformations.Clear();
            (method.DebugInformation.Scope, userCode.DebugInformation.Scope) = (userCode.DebugInformation.Scope, method.DebugInformation.Scope);
            type.Methods.Add(userCode);

            foreach (Instruction instruction in userCode.Body.Instructions)
            {
                if (instruction.OpCode.Code == Code.Call && instruction.Operand is MethodReference called && called.Name == method.Name
                    && called.DeclaringType.FullName != type.FullName)
                {
                    TypeDefinition baseType = Program.Resolve(called.DeclaringType);
                    MethodDefinition baseUserCode = baseType?.Methods.FirstOrDefault(m => m.Name == MethodName("UserCode_", method));
                    if (baseUserCode != null)
                    {
                        instruction.Operand = type.Module.ImportReference(baseUserCode);
                    }
                }
            }
            return userCode;
        }

        /// <summary>`ldtoken type; ldstr name; ldftn invoker; newobj RemoteCallDelegate; call Register…` at the start
        /// of the class's static constructor (made if it has none), unless the constructor registers the name already.</summary>
        static void Register(Mirror mirror, TypeDefinition type, string fullName, MethodDefinition invoker, Kind kind, bool requiresAuthority)
        {
            MethodDefinition cctor = type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic);
            if (cctor == null)
            {
                cctor = new MethodDefinition(".cctor", MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.SpecialName
                    | MethodAttributes.RTSpecialName | MethodAttributes.Static, mirror.voidRef);
                cctor.Body.GetILProcessor().Emit(OpCodes.Ret);
                type.Methods.Add(cctor);
                // so the registration runs before the first instance exists, as for a class with a static constructor
                type.Attributes &= ~TypeAttributes.BeforeFieldInit;
            }
            if (cctor.Body.Instructions.Any(i => i.OpCode.Code == Code.Ldstr && (string)i.Operand == fullName))
            {
                return;
            }
            cctor.Body.SimplifyMacros();
            ILProcessor il = cctor.Body.GetILProcessor();
            Instruction first = cctor.Body.Instructions[0];
            List<Instruction> code = new List<Instruction>
            {
                il.Create(OpCodes.Ldtoken, type),
                il.Create(OpCodes.Call, mirror.getTypeFromHandle),
                il.Create(OpCodes.Ldstr, fullName),
                il.Create(OpCodes.Ldnull),
                il.Create(OpCodes.Ldftn, invoker),
                il.Create(OpCodes.Newobj, mirror.delegateCtor),
            };
            if (kind == Kind.Command)
            {
                code.Add(il.Create(requiresAuthority ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
                code.Add(il.Create(OpCodes.Call, mirror.registerCommand));
            }
            else
            {
                code.Add(il.Create(OpCodes.Call, mirror.registerRpc));
            }
            foreach (Instruction instruction in code)
            {
                il.InsertBefore(first, instruction);
            }
            cctor.Body.OptimizeMacros();
        }

        /// <summary>A command's NetworkConnectionToClient argument is the sender, filled in on the server.</summary>
        static bool IsSenderConnection(ParameterDefinition parameter)
        {
            return IsOrDerives(parameter.ParameterType, "Mirror.NetworkConnectionToClient");
        }

        /// <summary>A target RPC whose first argument is a connection sends to that connection.</summary>
        static bool HasConnectionParameter(MethodDefinition method)
        {
            return method.HasParameters && IsOrDerives(method.Parameters[0].ParameterType, "Mirror.NetworkConnection");
        }

        static bool IsSkipped(Kind kind, MethodDefinition method, int index)
        {
            return (kind == Kind.Command && IsSenderConnection(method.Parameters[index]))
                || (kind == Kind.TargetRpc && index == 0 && HasConnectionParameter(method));
        }

        static bool IsOrDerives(TypeReference typeRef, string fullName)
        {
            for (TypeDefinition type = Program.Resolve(typeRef); type != null; type = Program.Resolve(type.BaseType))
            {
                if (type.FullName == fullName)
                {
                    return true;
                }
            }
            return false;
        }

        static T Argument<T>(CustomAttribute attribute, string name, T fallback)
        {
            foreach (CustomAttributeNamedArgument argument in attribute.Fields.Concat(attribute.Properties))
            {
                if (argument.Name == name)
                {
                    return (T)argument.Argument.Value;
                }
            }
            return fallback;
        }

        internal static Mirror Import(ModuleDefinition module, TypeDefinition networkBehaviour)
        {
            ModuleDefinition stubs = networkBehaviour.Module;
            TypeDefinition Type(string name) => stubs.GetType(name) ?? throw new System.InvalidOperationException("no " + name + " in " + stubs.Name);
            MethodDefinition Method(string typeName, string name, int parameters) =>
                Type(typeName).Methods.First(m => m.Name == name && m.Parameters.Count == parameters);

            TypeReference typeRef = new TypeReference("System", "Type", module, module.TypeSystem.CoreLibrary);
            TypeReference handleRef = new TypeReference("System", "RuntimeTypeHandle", module, module.TypeSystem.CoreLibrary, true);
            MethodReference getTypeFromHandle = new MethodReference("GetTypeFromHandle", typeRef, typeRef);
            getTypeFromHandle.Parameters.Add(new ParameterDefinition(handleRef));

            return new Mirror
            {
                module = module,
                networkBehaviour = networkBehaviour,
                writerPooled = module.ImportReference(Type("Mirror.NetworkWriterPooled")),
                poolGet = module.ImportReference(Method("Mirror.NetworkWriterPool", "Get", 0)),
                poolReturn = module.ImportReference(Method("Mirror.NetworkWriterPool", "Return", 1)),
                write = Type("Mirror.NetworkWriter").Methods.First(m => m.Name == "Write" && m.HasGenericParameters && m.Parameters.Count == 1),
                read = Type("Mirror.NetworkReader").Methods.First(m => m.Name == "Read" && m.HasGenericParameters && m.Parameters.Count == 0),
                sendCommand = module.ImportReference(Method("Mirror.NetworkBehaviour", "SendCommandInternal", 5)),
                sendRpc = module.ImportReference(Method("Mirror.NetworkBehaviour", "SendRPCInternal", 5)),
                sendTargetRpc = module.ImportReference(Method("Mirror.NetworkBehaviour", "SendTargetRPCInternal", 5)),
                serverActive = module.ImportReference(Type("Mirror.NetworkServer").Properties.First(p => p.Name == "active").GetMethod),
                clientActive = module.ImportReference(Type("Mirror.NetworkClient").Properties.First(p => p.Name == "active").GetMethod),
                logError = module.ImportReference(Type("UnityEngine.Debug").Methods.First(m => m.Name == "LogError" && m.Parameters.Count == 1
                    && m.Parameters[0].ParameterType.FullName == "System.Object")),
                logWarning = module.ImportReference(Type("UnityEngine.Debug").Methods.First(m => m.Name == "LogWarning" && m.Parameters.Count == 1
                    && m.Parameters[0].ParameterType.FullName == "System.Object")),
                registerCommand = module.ImportReference(Method("Mirror.RemoteCalls.RemoteProcedureCalls", "RegisterCommand", 4)),
                registerRpc = module.ImportReference(Method("Mirror.RemoteCalls.RemoteProcedureCalls", "RegisterRpc", 3)),
                delegateCtor = module.ImportReference(Type("Mirror.RemoteCalls.RemoteCallDelegate").Methods.First(m => m.IsConstructor)),
                getTypeFromHandle = module.ImportReference(getTypeFromHandle),
                behaviourRef = module.ImportReference(networkBehaviour),
                readerRef = module.ImportReference(Type("Mirror.NetworkReader")),
                connectionToClientRef = module.ImportReference(Type("Mirror.NetworkConnectionToClient")),
                voidRef = module.TypeSystem.Void,
            };
        }
    }
}
