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

    /// <summary>Registered by the weaved classes' static constructors; keyed by the 16-bit hash of the full name.</summary>
    public static class RemoteProcedureCalls
    {
        public const string InvokeRpcPrefix = "InvokeUserCode_";

        static readonly Dictionary<ushort, Invoker> remoteCallDelegates = new Dictionary<ushort, Invoker>();

        static bool CheckIfDelegateExists(Type componentType, RemoteCallType remoteCallType, RemoteCallDelegate func, ushort functionHash)
        {
            if (remoteCallDelegates.ContainsKey(functionHash))
            {
                Invoker oldInvoker = remoteCallDelegates[functionHash];
                if (oldInvoker.AreEqual(componentType, remoteCallType, func))
                {
                    return true;
                }
                Debug.LogError($"Function {oldInvoker.componentType}.{oldInvoker.function.Method.Name} and {componentType}.{func.Method.Name} have the same hash. Please rename one of them. To save bandwidth, we only use 2 bytes for the hash, which has a small chance of collisions.");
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
            remoteCallDelegates[hash] = new Invoker
            {
                callType = remoteCallType,
                componentType = componentType,
                function = func,
                cmdRequiresAuthority = cmdRequiresAuthority
            };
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
            if (remoteCallDelegates.TryGetValue(functionHash, out Invoker invoker))
            {
                methodName = invoker.function.Method.Name.Replace(InvokeRpcPrefix, "");
                return true;
            }
            methodName = "";
            return false;
        }

        static bool GetInvokerForHash(ushort functionHash, RemoteCallType remoteCallType, out Invoker invoker)
        {
            if (remoteCallDelegates.TryGetValue(functionHash, out invoker) && invoker != null && invoker.callType == remoteCallType)
            {
                return true;
            }
            return false;
        }

        /// <summary>Runs the registered invoker for the hash on the component; false when none fits.</summary>
        internal static bool Invoke(ushort functionHash, RemoteCallType remoteCallType, NetworkReader reader, NetworkBehaviour component, NetworkConnectionToClient senderConnection = null)
        {
            if (GetInvokerForHash(functionHash, remoteCallType, out Invoker invoker) && invoker.componentType.IsInstanceOfType(component))
            {
                invoker.function(component, reader, senderConnection);
                return true;
            }
            return false;
        }

        internal static bool CommandRequiresAuthority(ushort cmdHash)
        {
            return GetInvokerForHash(cmdHash, RemoteCallType.Command, out Invoker invoker) && invoker.cmdRequiresAuthority;
        }

    }
}
