// Stand-in for xNode (XNode): NodePort, one input or output of a node, with its connections to the
// ports of other nodes; values flow from an output's node GetValue to the inputs connected to it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XNode
{
    [Serializable]
    public class NodePort
    {
        public enum IO
        {
            Input,
            Output
        }

        [SerializeField]
        private string _fieldName;
        [SerializeField]
        private Node _node;
        [SerializeField]
        private string _typeQualifiedName;
        [SerializeField]
        private List<PortConnection> connections = new List<PortConnection>();
        [SerializeField]
        private IO _direction;
        [SerializeField]
        private Node.ConnectionType _connectionType;
        [SerializeField]
        private Node.TypeConstraint _typeConstraint;
        [SerializeField]
        private bool _dynamic;

        [NonSerialized]
        private Type valueType;

        public string fieldName => _fieldName;
        public Node node => _node;
        public IO direction => _direction;
        public Node.ConnectionType connectionType
        {
            get => _connectionType;
            internal set => _connectionType = value;
        }
        public Node.TypeConstraint typeConstraint
        {
            get => _typeConstraint;
            internal set => _typeConstraint = value;
        }
        public bool IsDynamic => _dynamic;
        public bool IsStatic => !_dynamic;
        public bool IsInput => _direction == IO.Input;
        public bool IsOutput => _direction == IO.Output;

        public Type ValueType
        {
            get
            {
                if (valueType == null && !string.IsNullOrEmpty(_typeQualifiedName))
                {
                    valueType = Type.GetType(_typeQualifiedName, false);
                }
                return valueType;
            }
            set
            {
                valueType = value;
                _typeQualifiedName = value?.AssemblyQualifiedName;
            }
        }

        /// <summary>
        /// Reading the count drops every connection whose port can no longer be found, so this
        /// getter changes the list. Connection, GetConnection, GetConnections and IsConnected prune
        /// the same way in this stub, while xNode's ConnectionCount only returns the list's count.
        /// </summary>
        public int ConnectionCount
        {
            get
            {
                RemoveBrokenConnections();
                return connections.Count;
            }
        }

        public bool IsConnected => ConnectionCount != 0;

        /// <summary>
        /// The first port this one is connected to, or null.
        /// </summary>
        public NodePort Connection
        {
            get
            {
                RemoveBrokenConnections();
                return connections.Count > 0 ? connections[0].Port : null;
            }
        }

        /// <summary>
        /// A static port made from a node field.
        /// </summary>
        public NodePort(string fieldName, Type type, IO direction, Node.ConnectionType connectionType, Node.TypeConstraint typeConstraint, Node node)
        {
            _fieldName = fieldName;
            ValueType = type;
            _direction = direction;
            _connectionType = connectionType;
            _typeConstraint = typeConstraint;
            _node = node;
        }

        /// <summary>
        /// A copy of a port for another node, its connections pointed at the copies of the nodes.
        /// </summary>
        internal NodePort(NodePort source, Node node, List<Node> oldNodes, List<Node> newNodes)
        {
            _fieldName = source._fieldName;
            _typeQualifiedName = source._typeQualifiedName;
            valueType = source.valueType;
            _direction = source._direction;
            _connectionType = source._connectionType;
            _typeConstraint = source._typeConstraint;
            _dynamic = source._dynamic;
            _node = node;
            foreach (PortConnection connection in source.connections)
            {
                int index = oldNodes.IndexOf(connection.node);
                if (index >= 0)
                {
                    connections.Add(new PortConnection(connection.fieldName, newNodes[index]));
                }
            }
        }

        /// <summary>
        /// Takes the settings of the field's port template (a port read back from data keeps its
        /// connections).
        /// </summary>
        internal void Adopt(NodePort template, Node owner)
        {
            ValueType = template.ValueType;
            _connectionType = template._connectionType;
            _typeConstraint = template._typeConstraint;
            _node = owner;
            if (connections == null)
            {
                connections = new List<PortConnection>();
            }
        }

        /// <summary>
        /// An index outside the list gives null in this stub, unlike xNode, which indexes the list
        /// directly and throws ArgumentOutOfRangeException.
        /// </summary>
        public NodePort GetConnection(int i)
        {
            RemoveBrokenConnections();
            return i >= 0 && i < connections.Count ? connections[i].Port : null;
        }

        public List<NodePort> GetConnections()
        {
            RemoveBrokenConnections();
            var result = new List<NodePort>(connections.Count);
            foreach (PortConnection connection in connections)
            {
                result.Add(connection.Port);
            }
            return result;
        }

        public int GetConnectionIndex(NodePort port)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                if (connections[i].Port == port)
                {
                    return i;
                }
            }
            return -1;
        }

        public bool IsConnectedTo(NodePort port)
        {
            return GetConnectionIndex(port) >= 0;
        }

        /// <summary>
        /// Whether the two ports fit: one input and one output, and the value types meet both
        /// ports' constraints.
        /// </summary>
        public bool CanConnectTo(NodePort port)
        {
            if (port == null || port == this || port.direction == direction)
            {
                return false;
            }
            NodePort input = IsInput ? this : port;
            NodePort output = IsOutput ? this : port;
            return Fits(input.typeConstraint, input.ValueType, output.ValueType)
                && Fits(output.typeConstraint, input.ValueType, output.ValueType);
        }

        private static bool Fits(Node.TypeConstraint constraint, Type input, Type output)
        {
            if (input == null || output == null)
            {
                return true;
            }
            switch (constraint)
            {
                case Node.TypeConstraint.Inherited:
                    return input.IsAssignableFrom(output);
                case Node.TypeConstraint.Strict:
                    return input == output;
                case Node.TypeConstraint.InheritedInverse:
                    return output.IsAssignableFrom(input);
                case Node.TypeConstraint.InheritedAny:
                    return input.IsAssignableFrom(output) || output.IsAssignableFrom(input);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Connects this port to another. A port of ConnectionType.Override drops its earlier
        /// connections first.
        /// </summary>
        public void Connect(NodePort port)
        {
            if (port == null)
            {
                Debug.LogWarning("Cannot connect to null port");
                return;
            }
            if (port == this)
            {
                Debug.LogWarning("Cannot connect port to self.");
                return;
            }
            if (IsConnectedTo(port))
            {
                Debug.LogWarning("Port already connected. ");
                return;
            }
            if (direction == port.direction)
            {
                Debug.LogWarning("Cannot connect two " + (direction == IO.Input ? "input" : "output") + " connections");
                return;
            }
            if (port.connectionType == Node.ConnectionType.Override && port.ConnectionCount != 0)
            {
                port.ClearConnections();
            }
            if (connectionType == Node.ConnectionType.Override && ConnectionCount != 0)
            {
                ClearConnections();
            }
            connections.Add(new PortConnection(port));
            if (!port.IsConnectedTo(this))
            {
                port.connections.Add(new PortConnection(this));
            }
            node.OnCreateConnection(this, port);
            port.node.OnCreateConnection(this, port);
        }

        public void Disconnect(NodePort port)
        {
            for (int i = connections.Count - 1; i >= 0; i--)
            {
                if (connections[i].Port == port)
                {
                    connections.RemoveAt(i);
                }
            }
            if (port != null)
            {
                for (int i = port.connections.Count - 1; i >= 0; i--)
                {
                    if (port.connections[i].Port == this)
                    {
                        port.connections.RemoveAt(i);
                    }
                }
                port.node.OnRemoveConnection(port);
            }
            node.OnRemoveConnection(this);
        }

        public void ClearConnections()
        {
            while (connections.Count > 0)
            {
                NodePort other = connections[0].Port;
                if (other == null)
                {
                    connections.RemoveAt(0);
                    continue;
                }
                Disconnect(other);
            }
        }

        /// <summary>
        /// For an output: what its node gives out through it.
        /// </summary>
        public object GetOutputValue()
        {
            if (direction == IO.Input)
            {
                return null;
            }
            return node.GetValue(this);
        }

        /// <summary>
        /// For an input: the value of the first output connected to it, or null.
        /// </summary>
        public object GetInputValue()
        {
            NodePort connectedPort = Connection;
            if (connectedPort == null)
            {
                return null;
            }
            return connectedPort.GetOutputValue();
        }

        public object[] GetInputValues()
        {
            List<NodePort> connected = GetConnections();
            var values = new object[connected.Count];
            for (int i = 0; i < connected.Count; i++)
            {
                values[i] = connected[i].GetOutputValue();
            }
            return values;
        }

        public T GetInputValue<T>()
        {
            object value = GetInputValue();
            return value is T typed ? typed : default;
        }

        public T[] GetInputValues<T>()
        {
            object[] values = GetInputValues();
            var typed = new T[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] is T value)
                {
                    typed[i] = value;
                }
            }
            return typed;
        }

        private void RemoveBrokenConnections()
        {
            for (int i = connections.Count - 1; i >= 0; i--)
            {
                if (connections[i].Port == null)
                {
                    connections.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// One end of a connection as stored on a port: the other node and the field name of its port.
    /// </summary>
    [Serializable]
    public class PortConnection
    {
        [SerializeField]
        public string fieldName;
        [SerializeField]
        public Node node;

        public PortConnection()
        {
        }

        /// <summary>
        /// Only the other node and its field name are kept here. xNode also caches the given port
        /// and returns it from Port, while this stub looks the port up by field name on every read.
        /// </summary>
        public PortConnection(NodePort port)
        {
            node = port.node;
            fieldName = port.fieldName;
        }

        public PortConnection(string fieldName, Node node)
        {
            this.fieldName = fieldName;
            this.node = node;
        }

        /// <summary>
        /// The port at the other end, looked up by field name; null once that node is gone.
        /// </summary>
        public NodePort Port => node != null ? node.GetPort(fieldName) : null;
    }
}
