// Stand-in for Mirror: the attributes the weaver reads (SyncVar, Command, ClientRpc, TargetRpc, Server, Client, ...).
using System;

namespace Mirror
{
    /// <summary>Marks a field whose value the server sends to clients; hook names an (old, new) method.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    /// <summary>A method a client calls and the server runs.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public int channel = Channels.Reliable;
        public bool requiresAuthority = true;
    }

    /// <summary>A method the server calls and every observing client runs.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
        public int channel = Channels.Reliable;
        public bool includeOwner = true;
    }

    /// <summary>A method the server calls and one client runs.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute
    {
        public int channel = Channels.Reliable;
    }

    /// <summary>Only runs on an active server (the weaver adds the check).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute
    {
    }

    /// <summary>Like Server, without the warning.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerCallbackAttribute : Attribute
    {
    }

    /// <summary>Only runs on an active client (the weaver adds the check).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientAttribute : Attribute
    {
    }

    /// <summary>Like Client, without the warning.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientCallbackAttribute : Attribute
    {
    }

    /// <summary>Channel ids the transports use.</summary>
    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }
}
