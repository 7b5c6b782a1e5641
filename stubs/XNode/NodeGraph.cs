// Stand-in for xNode (XNode): NodeGraph, a ScriptableObject holding nodes (in an asset: written inline,
// /work/tools/ASSETS.md); Copy makes a copy of the graph whose nodes and connections are copies too.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XNode
{
    [Serializable]
    public abstract class NodeGraph : ScriptableObject, ISerializationCallbackReceiver
    {
        [SerializeField]
        public List<Node> nodes = new List<Node>();

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        /// <summary>
        /// Nodes read with the graph from an asset belong to it (a copy's nodes are set by Copy).
        /// </summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            foreach (Node node in nodes)
            {
                if (node != null && node.graph == null)
                {
                    node.graph = this;
                }
            }
        }

        public T AddNode<T>() where T : Node
        {
            return AddNode(typeof(T)) as T;
        }

        public virtual Node AddNode(Type type)
        {
            Node.graphHotfix = this;
            Node node = ScriptableObject.CreateInstance(type) as Node;
            Node.graphHotfix = null;
            node.graph = this;
            nodes.Add(node);
            return node;
        }

        /// <summary>
        /// Adds a copy of a node (without its connections) to this graph.
        /// </summary>
        public virtual Node CopyNode(Node original)
        {
            Node node = Instantiate(original);
            node.graph = this;
            node.RedirectFrom(original, new List<Node>(), new List<Node>());
            nodes.Add(node);
            return node;
        }

        public virtual void RemoveNode(Node node)
        {
            node.ClearConnections();
            nodes.Remove(node);
            if (Application.isPlaying)
            {
                Destroy(node);
            }
        }

        public virtual void Clear()
        {
            if (Application.isPlaying)
            {
                foreach (Node node in nodes)
                {
                    if (node != null)
                    {
                        Destroy(node);
                    }
                }
            }
            nodes.Clear();
        }

        /// <summary>
        /// A copy of the graph: each node is copied, and the copies' ports connect to each other as
        /// the originals do.
        /// </summary>
        public virtual NodeGraph Copy()
        {
            NodeGraph graph = Instantiate(this);
            graph.nodes = new List<Node>(nodes.Count);
            foreach (Node original in nodes)
            {
                if (original == null)
                {
                    graph.nodes.Add(null);
                    continue;
                }
                Node node = Instantiate(original);
                node.graph = graph;
                graph.nodes.Add(node);
            }
            for (int i = 0; i < graph.nodes.Count; i++)
            {
                if (graph.nodes[i] != null)
                {
                    graph.nodes[i].RedirectFrom(nodes[i], nodes, graph.nodes);
                }
            }
            return graph;
        }
    }
}
