// Stand-in for Mirror: the table of commands and RPCs the weaver registers, and the invoke path (Mirror.RemoteCalls).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror.RemoteCalls
{
    /// <summary>The weaver's invoker: reads the arguments and runs the UserCode_ method.</summary>
    public delegate void RemoteCallDelegate(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection);

    public enum RemoteCallType
    {
        Command,
        ClientRpc
    }

    internal class Invoker
    {
        public Type componentType;
        public RemoteCallType callType;
        public RemoteCallDelegate function;
        public bool cmdRequiresAuthority;

        public bool AreEqual(Type componentType, RemoteCallType remoteCallType, RemoteCallDelegate invokeFunction)
        {
            return this.componentType == componentType && callType == remoteCallType && function == invokeFunction;
        }
    }

    /// <summary>
    /// Registered by the weaved classes' static constructors; keyed by the 16-bit hash of the full name. Two calls
    /// whose names share a hash are told apart by their kind and the component they run on (the receiver knows both).
    /// </summary>
    public static class RemoteProcedureCalls
    {
        public const string InvokeRpcPrefix = "InvokeUserCode_";

        static readonly Dictionary<ushort, List<Invoker>> remoteCallDelegates = new Dictionary<ushort, List<Invoker>>();

        static bool CheckIfDelegateExists(Type componentType, RemoteCallType remoteCallType, RemoteCallDelegate func, ushort functionHash)
        {
            if (remoteCallDelegates.TryGetValue(functionHash, out List<Invoker> invokers))
            {
                foreach (Invoker oldInvoker in invokers)
                {
                    if (oldInvoker.AreEqual(componentType, remoteCallType, func))
                    {
                        return true;
                    }
                    // Unlike Mirror, which keeps one invoker per hash and logs any second,
                    // different registration under it as a collision, this stub logs only when the
                    // kind matches and one component type derives from the other; in any other
                    // case the new invoker is stored beside the old one.
                    if (oldInvoker.callType == remoteCallType && (oldInvoker.componentType.IsAssignableFrom(componentType) || componentType.IsAssignableFrom(oldInvoker.componentType)))
                    {
                        Debug.LogError($"Function {oldInvoker.componentType}.{oldInvoker.function.Method.Name} and {componentType}.{func.Method.Name} have the same hash. Please rename one of them. To save bandwidth, we only use 2 bytes for the hash, which has a small chance of collisions.");
                        return true;
                    }
                }
            }
            return false;
        }

        internal static ushort RegisterDelegate(Type componentType, string functionFullName, RemoteCallType remoteCallType, RemoteCallDelegate func, bool cmdRequiresAuthority = true)
        {
            ushort hash = (ushort)(functionFullName.GetStableHashCode() & 0xFFFF);
            if (CheckIfDelegateExists(componentType, remoteCallType, func, hash))
            {
                return hash;
            }
            if (!remoteCallDelegates.TryGetValue(hash, out List<Invoker> invokers))
            {
                invokers = remoteCallDelegates[hash] = new List<Invoker>();
            }
            invokers.Add(new Invoker
            {
                callType = remoteCallType,
                componentType = componentType,
                function = func,
                cmdRequiresAuthority = cmdRequiresAuthority
            });
            return hash;
        }

        public static void RegisterCommand(Type componentType, string functionFullName, RemoteCallDelegate func, bool requiresAuthority)
        {
            RegisterDelegate(componentType, functionFullName, RemoteCallType.Command, func, requiresAuthority);
        }

        public static void RegisterRpc(Type componentType, string functionFullName, RemoteCallDelegate func)
        {
            RegisterDelegate(componentType, functionFullName, RemoteCallType.ClientRpc, func);
        }

        internal static bool GetFunctionMethodName(ushort functionHash, out string methodName)
        {
            if (remoteCallDelegates.TryGetValue(functionHash, out List<Invoker> invokers))
            {
                methodName = invokers[0].function.Method.Name.Replace(InvokeRpcPrefix, "");
                return true;
            }
            methodName = "";
            return false;
        }

        static bool GetInvokerForHash(ushort functionHash, RemoteCallType remoteCallType, NetworkBehaviour component, out Invoker invoker)
        {
            invoker = null;
            if (remoteCallDelegates.TryGetValue(functionHash, out List<Invoker> invokers))
            {
                // With a null component this stub takes the first invoker of that kind stored
                // under the hash, while Mirror's component type check fails for null.
                invoker = invokers.Find(i => i.callType == remoteCallType && (component == null || i.componentType.IsInstanceOfType(component)));
            }
            return invoker != null;
        }

        /// <summary>Runs the registered invoker for the hash on the component; false when none fits.</summary>
        internal static bool Invoke(ushort functionHash, RemoteCallType remoteCallType, NetworkReader reader, NetworkBehaviour component, NetworkConnectionToClient senderConnection = null)
        {
            if (GetInvokerForHash(functionHash, remoteCallType, component, out Invoker invoker))
            {
                invoker.function(component, reader, senderConnection);
                return true;
            }
            return false;
        }

        internal static bool CommandRequiresAuthority(ushort cmdHash, NetworkBehaviour component = null)
        {
            return GetInvokerForHash(cmdHash, RemoteCallType.Command, component, out Invoker invoker) && invoker.cmdRequiresAuthority;
        }

    }
}
