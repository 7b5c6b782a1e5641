// Stand-in for Mirror's weaver: its [Server], [ServerCallback], [Client] and [ClientCallback] part. Each such method
// begins with `if (!NetworkServer.active)` (NetworkClient.active for the client ones) returning its type's default,
// after a warning naming the method for [Server] and [Client]. A method that begins with that check already (woven
// before) stays as it is.
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Mirror.Weaver
{
    internal static class Guards
    {
        /// <summary>Weaves the check into every method of the module that has one of the attributes; returns how many.</summary>
        internal static int Weave(ModuleDefinition module)
        {
            RemoteCalls.Mirror mirror = null;
            int woven = 0;
            foreach (TypeDefinition type in module.GetTypes())
            {
                foreach (MethodDefinition method in type.Methods.Where(m => m.HasBody))
                {
                    string name = method.CustomAttributes.Select(a => a.AttributeType.FullName).FirstOrDefault(a => a is "Mirror.ServerAttribute"
                        or "Mirror.ServerCallbackAttribute" or "Mirror.ClientAttribute" or "Mirror.ClientCallbackAttribute");
                    if (name == null)
                    {
                        continue;
                    }
                    mirror = mirror ?? RemoteCalls.Import(module, Program.Resolve(method.CustomAttributes.First(a => a.AttributeType.FullName == name)
                        .AttributeType).Module.GetType("Mirror.NetworkBehaviour"));
                    bool server = name.StartsWith("Mirror.Server");
                    MethodReference active = server ? mirror.serverActive : mirror.clientActive;
                    Instruction run = method.Body.Instructions[0];
                    if (run.Operand is MethodReference called && called.FullName == active.FullName && run.Next?.OpCode.FlowControl == FlowControl.Cond_Branch)
                    {
                        continue;
                    }
                    method.Body.SimplifyMacros();
                    ILProcessor il = method.Body.GetILProcessor();
                    il.InsertBefore(run, il.Create(OpCodes.Call, active));
                    il.InsertBefore(run, il.Create(OpCodes.Brtrue, run));
                    if (!name.Contains("Callback"))
                    {
                        string side = server ? "Server" : "Client";
                        il.InsertBefore(run, il.Create(OpCodes.Ldstr, $"[{side}] function '{method.FullName}' called when {side.ToLower()} was not active"));
                        il.InsertBefore(run, il.Create(OpCodes.Call, mirror.logWarning));
                    }
                    if (method.ReturnType.FullName != "System.Void")
                    {
                        // a fresh local, zeroed: the type's default
                        VariableDefinition result = new VariableDefinition(method.ReturnType);
                        method.Body.Variables.Add(result);
                        method.Body.InitLocals = true;
                        il.InsertBefore(run, il.Create(OpCodes.Ldloc, result));
                    }
                    il.InsertBefore(run, il.Create(OpCodes.Ret));
                    method.Body.OptimizeMacros();
                    woven++;
                }
            }
            return woven;
        }
    }
}
