// Stand-in for xNode (XNode): NodeDataCache, which reads each node type's [Input]/[Output] fields
// once by reflection and makes the node's static ports from them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace XNode
{
    public static class NodeDataCache
    {
        private static readonly Dictionary<Type, List<NodePort>> portTemplates = new Dictionary<Type, List<NodePort>>();

        /// <summary>
        /// Makes a port for each [Input]/[Output] field of the node's type (its base types'
        /// included). A port that already exists with the same direction and value type stays,
        /// with its connections; static ports whose field is gone are dropped.
        /// </summary>
        public static void UpdatePorts(Node node, NodePortDictionary ports)
        {
            List<NodePort> templates = GetTemplates(node.GetType());
            var wanted = new HashSet<string>();
            foreach (NodePort template in templates)
            {
                wanted.Add(template.fieldName);
                if (ports.TryGetValue(template.fieldName, out NodePort existing) && existing != null)
                {
                    if (existing.direction == template.direction && (existing.ValueType == null || existing.ValueType == template.ValueType))
                    {
                        // The same port object stays, so what holds it sees the new settings.
                        existing.Adopt(template, node);
                        continue;
                    }
                    existing.ClearConnections();
                }
                ports[template.fieldName] = new NodePort(template.fieldName, template.ValueType, template.direction, template.connectionType, template.typeConstraint, node);
            }
            var stale = new List<string>();
            foreach (KeyValuePair<string, NodePort> pair in ports)
            {
                if (!wanted.Contains(pair.Key) && (pair.Value == null || pair.Value.IsStatic))
                {
                    stale.Add(pair.Key);
                }
            }
            foreach (string key in stale)
            {
                ports[key]?.ClearConnections();
                ports.Remove(key);
            }
            ports.Built = true;
        }

        private static List<NodePort> GetTemplates(Type nodeType)
        {
            lock (portTemplates)
            {
                if (portTemplates.TryGetValue(nodeType, out List<NodePort> cached))
                {
                    return cached;
                }
                var templates = new List<NodePort>();
                var seen = new HashSet<string>();
                for (Type type = nodeType; type != null && type != typeof(Node); type = type.BaseType)
                {
                    FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    foreach (FieldInfo field in fields)
                    {
                        if (!seen.Add(field.Name))
                        {
                            continue;
                        }
                        var input = field.GetCustomAttribute<Node.InputAttribute>();
                        var output = field.GetCustomAttribute<Node.OutputAttribute>();
                        if (input != null)
                        {
                            templates.Add(new NodePort(field.Name, field.FieldType, NodePort.IO.Input, input.connectionType, input.typeConstraint, null));
                        }
                        else if (output != null)
                        {
                            templates.Add(new NodePort(field.Name, field.FieldType, NodePort.IO.Output, output.connectionType, output.typeConstraint, null));
                        }
                    }
                }
                portTemplates[nodeType] = templates;
                return templates;
            }
        }
    }
}
