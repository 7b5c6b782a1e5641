// Stand-in for xNode (XNode): Node, a ScriptableObject whose ports are made from its [Input] and
// [Output] fields by reflection and keep their connections (in an asset: links, /work/tools/ASSETS.md).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace XNode
{
    [Serializable]
    public abstract class Node : ScriptableObject, IAssetKeyReader
    {
        public enum ShowBackingValue
        {
            Never,
            Unconnected,
            Always
        }

        public enum ConnectionType
        {
            Multiple,
            Override
        }

        public enum TypeConstraint
        {
            None,
            Inherited,
            Strict,
            InheritedInverse,
            InheritedAny
        }

        /// <summary>
        /// Set by NodeGraph.AddNode so that OnEnable already sees the graph.
        /// </summary>
        [ThreadStatic]
        internal static NodeGraph graphHotfix;

        public NodeGraph graph;
        public Vector2 position;
        [SerializeField]
        private NodePortDictionary ports = new NodePortDictionary();

        public IEnumerable<NodePort> Ports
        {
            get
            {
                EnsurePorts();
                return ports.Values;
            }
        }

        public IEnumerable<NodePort> Outputs => Ports.Where(p => p.IsOutput);
        public IEnumerable<NodePort> Inputs => Ports.Where(p => p.IsInput);

        protected virtual void OnEnable()
        {
            if (graphHotfix != null)
            {
                graph = graphHotfix;
            }
            graphHotfix = null;
            UpdatePorts();
            Init();
        }

        /// <summary>
        /// Brings the ports in line with the node's [Input]/[Output] fields, keeping the
        /// connections of ports that still exist.
        /// </summary>
        public void UpdatePorts()
        {
            if (ports == null || ports.Values.Any(p => p != null && p.node != null && p.node != this))
            {
                // A copied node still shares the original's ports: it starts with its own.
                ports = new NodePortDictionary();
            }
            NodeDataCache.UpdatePorts(this, ports);
        }

        protected virtual void Init()
        {
        }

        private void EnsurePorts()
        {
            if (ports == null || !ports.Built)
            {
                UpdatePorts();
            }
        }

        public NodePort GetOutputPort(string fieldName)
        {
            NodePort port = GetPort(fieldName);
            return port != null && port.IsOutput ? port : null;
        }

        public NodePort GetInputPort(string fieldName)
        {
            NodePort port = GetPort(fieldName);
            return port != null && port.IsInput ? port : null;
        }

        public NodePort GetPort(string fieldName)
        {
            EnsurePorts();
            return fieldName != null && ports.TryGetValue(fieldName, out NodePort port) ? port : null;
        }

        public bool HasPort(string fieldName)
        {
            return GetPort(fieldName) != null;
        }

        /// <summary>
        /// The value of the port connected to this input, or the fallback when it has no connection.
        /// </summary>
        public T GetInputValue<T>(string fieldName, T fallback = default)
        {
            NodePort port = GetPort(fieldName);
            if (port != null && port.IsConnected)
            {
                return port.GetInputValue<T>();
            }
            return fallback;
        }

        /// <summary>
        /// The values of every port connected to this input, or the fallback when it has none.
        /// </summary>
        public T[] GetInputValues<T>(string fieldName, params T[] fallback)
        {
            NodePort port = GetPort(fieldName);
            if (port != null && port.IsConnected)
            {
                return port.GetInputValues<T>();
            }
            return fallback;
        }

        /// <summary>
        /// What this node gives out through one of its output ports.
        /// </summary>
        public virtual object GetValue(NodePort port)
        {
            Debug.LogWarning("No GetValue(NodePort port) override defined for " + GetType());
            return null;
        }

        public virtual void OnCreateConnection(NodePort from, NodePort to)
        {
        }

        public virtual void OnRemoveConnection(NodePort port)
        {
        }

        public void ClearConnections()
        {
            foreach (NodePort port in Ports.ToArray())
            {
                port.ClearConnections();
            }
        }

        /// <summary>
        /// After a copy: gives this node ports like the original's, whose connections point at
        /// the copies of the nodes they reached (connections to other nodes are left out).
        /// </summary>
        internal void RedirectFrom(Node original, List<Node> oldNodes, List<Node> newNodes)
        {
            original.EnsurePorts();
            var copied = new NodePortDictionary();
            foreach (KeyValuePair<string, NodePort> pair in original.ports)
            {
                copied[pair.Key] = new NodePort(pair.Value, this, oldNodes, newNodes);
            }
            copied.Built = true;
            ports = copied;
        }

        /// <summary>
        /// In an asset, a port's field name with a link {"node": "#nodes/Other", "field": "from"} (or a
        /// list of links) connects that port to the named port of another node of the same asset.
        /// </summary>
        bool IAssetKeyReader.ReadKey(string key, JToken value, Func<JToken, Type, object> read)
        {
            static bool IsLink(JToken t) => t is JObject o && o["node"] != null;
            JToken[] links = value is JArray list ? list.ToArray() : new[] { value };
            if (links.Length == 0 || !links.All(IsLink) || GetPort(key) == null)
            {
                return false;
            }
            NodePort port = GetPort(key);
            foreach (JToken link in links)
            {
                Node other = read(link["node"], typeof(Node)) as Node;
                NodePort otherPort = other != null ? other.GetPort((string)link["field"]) : null;
                if (otherPort == null)
                {
                    Debug.LogWarning("Node " + name + ": port '" + key + "' links to no port '" + link["field"] + "' of " + link["node"] + ".");
                }
                else if (!port.IsConnectedTo(otherPort))
                {
                    port.Connect(otherPort);
                }
            }
            return true;
        }

        [AttributeUsage(AttributeTargets.Field)]
        public class InputAttribute : Attribute
        {
            public ShowBackingValue backingValue;
            public ConnectionType connectionType;
            public bool dynamicPortList;
            public TypeConstraint typeConstraint;

            public InputAttribute(ShowBackingValue backingValue = ShowBackingValue.Unconnected, ConnectionType connectionType = ConnectionType.Multiple, TypeConstraint typeConstraint = TypeConstraint.None, bool dynamicPortList = false)
            {
                this.backingValue = backingValue;
                this.connectionType = connectionType;
                this.typeConstraint = typeConstraint;
                this.dynamicPortList = dynamicPortList;
            }
        }

        [AttributeUsage(AttributeTargets.Field)]
        public class OutputAttribute : Attribute
        {
            public ShowBackingValue backingValue;
            public ConnectionType connectionType;
            public bool dynamicPortList;
            public TypeConstraint typeConstraint;

            public OutputAttribute(ShowBackingValue backingValue = ShowBackingValue.Never, ConnectionType connectionType = ConnectionType.Multiple, TypeConstraint typeConstraint = TypeConstraint.None, bool dynamicPortList = false)
            {
                this.backingValue = backingValue;
                this.connectionType = connectionType;
                this.typeConstraint = typeConstraint;
                this.dynamicPortList = dynamicPortList;
            }
        }

        /// <summary>
        /// Editor menu path of the node; kept for the record.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public class CreateNodeMenuAttribute : Attribute
        {
            public string menuName;
            public int order;

            public CreateNodeMenuAttribute(string menuName)
            {
                this.menuName = menuName;
                order = 0;
            }

            public CreateNodeMenuAttribute(string menuName, int order)
            {
                this.menuName = menuName;
                this.order = order;
            }
        }

        [AttributeUsage(AttributeTargets.Class)]
        public class NodeWidthAttribute : Attribute
        {
            public int width;

            public NodeWidthAttribute(int width)
            {
                this.width = width;
            }
        }
    }

    /// <summary>
    /// The node's ports by field name, serialized as two lists as xNode does. Built tells whether
    /// the node's fields were read yet.
    /// </summary>
    [Serializable]
    public class NodePortDictionary : Dictionary<string, NodePort>, ISerializationCallbackReceiver
    {
        [SerializeField]
        private List<string> keys = new List<string>();
        [SerializeField]
        private List<NodePort> values = new List<NodePort>();

        [NonSerialized]
        internal bool Built;

        public void OnBeforeSerialize()
        {
            keys.Clear();
            values.Clear();
            foreach (KeyValuePair<string, NodePort> pair in this)
            {
                keys.Add(pair.Key);
                values.Add(pair.Value);
            }
        }

        public void OnAfterDeserialize()
        {
            Clear();
            int count = Math.Min(keys?.Count ?? 0, values?.Count ?? 0);
            for (int i = 0; i < count; i++)
            {
                this[keys[i]] = values[i];
            }
            Built = false;
        }
    }
}
