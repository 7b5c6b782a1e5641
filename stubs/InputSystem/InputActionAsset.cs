// Stand-in for Unity's Input System (UnityEngine.InputSystem): InputActionMap, InputActionAsset, its control
// schemes and InputActionReference, with the setup calls (AddActionMap, AddAction, AddControlScheme) the start uses
// to build the game's actions in code, and the binding overrides the options panel saves.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionMap
    {
        internal readonly List<InputAction> m_Actions = new List<InputAction>();

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(m_Actions.ToArray());

        // Every callback of every action of the map.
        public event Action<InputAction.CallbackContext> actionTriggered;

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public bool enabled => m_Actions.Exists(a => a.enabled);

        public void Enable()
        {
            foreach (InputAction action in m_Actions) action.Enable();
        }

        public void Disable()
        {
            foreach (InputAction action in m_Actions) action.Disable();
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = m_Actions.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || a.id.ToString() == actionNameOrId);
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'", nameof(actionNameOrId));
            return found;
        }

        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId) ?? throw new KeyNotFoundException("Cannot find action '" + actionNameOrId + "'");

        internal void Notify(InputAction.CallbackContext context)
        {
            actionTriggered?.Invoke(context);
        }

        public override string ToString() => asset != null ? asset.name + ":" + name : name;
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> m_Maps = new List<InputActionMap>();
        internal readonly List<InputControlScheme> m_ControlSchemes = new List<InputControlScheme>();

        InputBinding? m_BindingMask;

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(m_Maps.ToArray());

        public ReadOnlyArray<InputControlScheme> controlSchemes => new ReadOnlyArray<InputControlScheme>(m_ControlSchemes.ToArray());

        public InputControlScheme? FindControlScheme(string name)
        {
            int index = m_ControlSchemes.FindIndex(s => string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? m_ControlSchemes[index] : (InputControlScheme?)null;
        }

        // Only the bindings of the mask's group count (PlayerInput sets its control scheme's); a binding in no
        // group matches no group mask, as in Unity.
        public InputBinding? bindingMask
        {
            get => m_BindingMask;
            set
            {
                m_BindingMask = value;
                InputAction.ControlsChanged();
            }
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // Only names are compared here, so a map's id string finds nothing; Unity's
            // FindActionMap also accepts the map's id.
            InputActionMap found = m_Maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException("Cannot find action map '" + nameOrId + "' in '" + name + "'", nameof(nameOrId));
            return found;
        }

        // "Map/Action" names the map; a bare name is looked up in every map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            int slash = actionNameOrId.IndexOf('/');
            if (slash >= 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else
            {
                foreach (InputActionMap map in m_Maps)
                {
                    found = map.FindAction(actionNameOrId);
                    if (found != null) break;
                }
            }
            if (found == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'", nameof(actionNameOrId));
            return found;
        }

        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId) ?? throw new KeyNotFoundException("Cannot find action '" + actionNameOrId + "' in '" + name + "'");

        public void Enable()
        {
            foreach (InputActionMap map in m_Maps) map.Enable();
        }

        public void Disable()
        {
            foreach (InputActionMap map in m_Maps) map.Disable();
        }

        // The overridden bindings as Unity writes them: {"bindings":[{"action":"Map/Action","id":..,"path":..,...}]}.
        public string SaveBindingOverridesAsJson()
        {
            JArray bindings = new JArray();
            foreach (InputActionMap map in m_Maps)
            {
                foreach (InputAction action in map.m_Actions)
                {
                    foreach (InputBinding binding in action.m_Bindings)
                    {
                        if (binding.overridePath == null) continue;
                        bindings.Add(new JObject
                        {
                            ["action"] = map.name + "/" + action.name,
                            ["id"] = binding.id.ToString(),
                            ["path"] = binding.overridePath,
                            ["interactions"] = "",
                            ["processors"] = ""
                        });
                    }
                }
            }
            return new JObject { ["bindings"] = bindings }.ToString(Newtonsoft.Json.Formatting.None);
        }

        public void RemoveAllBindingOverrides()
        {
            foreach (InputActionMap map in m_Maps)
            {
                foreach (InputAction action in map.m_Actions) action.RemoveAllBindingOverrides();
            }
        }
    }

    // A control scheme: the devices it plays with ("<Keyboard>", "<Mouse>"; "<Gamepad>").
    public struct InputControlScheme
    {
        internal string[] m_DevicePaths;

        public string name { get; internal set; }

        public bool SupportsDevice(InputDevice device)
        {
            foreach (string path in m_DevicePaths ?? new string[0])
            {
                if (InputSystem.IsFirstLayoutBasedOnSecond(device.layout, path.Trim('<', '>'))) return true;
            }
            return false;
        }

        public static InputControlScheme? FindControlSchemeForDevice<TSchemes>(InputDevice device, TSchemes schemes) where TSchemes : IEnumerable<InputControlScheme>
        {
            foreach (InputControlScheme scheme in schemes)
            {
                if (scheme.SupportsDevice(device)) return scheme;
            }
            return null;
        }
    }

    // Unity's reference names the asset and the action's id; the project's asset is built in code here, so a
    // reference kept in data/ names the action by its path ("Map/Action", m_ActionPath) and finds it in the
    // actions asset that exists.
    public class InputActionReference : ScriptableObject
    {
        InputAction m_Action;
        [SerializeField] string m_ActionPath;

        public InputAction action
        {
            get
            {
                if (m_Action == null && !string.IsNullOrEmpty(m_ActionPath))
                {
                    foreach (InputActionAsset asset in FindObjectsOfType<InputActionAsset>())
                    {
                        m_Action = asset.FindAction(m_ActionPath);
                        if (m_Action != null) break;
                    }
                }
                return m_Action;
            }
        }

        public InputAction ToInputAction() => action;

        public void Set(InputAction action)
        {
            // Any action is accepted here, even one in no map or asset; Unity's Set throws
            // InvalidOperationException for an action that belongs to no asset. After Set(null),
            // the action getter looks up m_ActionPath again on its next read.
            m_Action = action;
            name = action != null ? action.ToString() : "";
        }

        public static InputActionReference Create(InputAction action)
        {
            InputActionReference reference = CreateInstance<InputActionReference>();
            reference.Set(action);
            return reference;
        }

        public static implicit operator InputAction(InputActionReference reference) => reference?.action;
    }

    // Unity's setup calls for building actions in code.
    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            // A second map with an existing name is added beside the first, and FindActionMap then
            // returns the earlier one. Unity's AddActionMap throws for a duplicate name and for a
            // null or empty one.
            InputActionMap map = new InputActionMap(name) { asset = asset };
            asset.m_Maps.Add(map);
            return map;
        }

        /// <summary>
        /// After binding, the fourth parameter here is groups; Unity's AddAction takes
        /// interactions, processors and groups in that order, so a fourth positional argument lands
        /// in interactions in Unity. No duplicate check is made, whereas Unity throws
        /// InvalidOperationException when the map already has an action with that name.
        /// </summary>
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null, string groups = null)
        {
            InputAction action = new InputAction(name, type) { actionMap = map };
            if (!string.IsNullOrEmpty(binding)) action.m_Bindings.Add(new InputBinding(binding, name, groups));
            map.m_Actions.Add(action);
            return action;
        }

        public static void AddBinding(this InputAction action, string path, string groups = null)
        {
            // Returns nothing and takes groups as its second argument; Unity's AddBinding returns
            // a BindingSyntax and takes interactions, processors and groups after the path.
            action.m_Bindings.Add(new InputBinding(path, action.name, groups));
            action.BindingsChanged();
        }

        public static ControlSchemeSyntax AddControlScheme(this InputActionAsset asset, string name)
        {
            asset.m_ControlSchemes.Add(new InputControlScheme { name = name, m_DevicePaths = new string[0] });
            return new ControlSchemeSyntax(asset, asset.m_ControlSchemes.Count - 1);
        }

        public readonly struct ControlSchemeSyntax
        {
            readonly InputActionAsset m_Asset;
            readonly int m_Index;

            internal ControlSchemeSyntax(InputActionAsset asset, int index)
            {
                m_Asset = asset;
                m_Index = index;
            }

            public ControlSchemeSyntax WithRequiredDevice(string controlPath)
            {
                InputControlScheme scheme = m_Asset.m_ControlSchemes[m_Index];
                List<string> paths = new List<string>(scheme.m_DevicePaths) { controlPath };
                scheme.m_DevicePaths = paths.ToArray();
                m_Asset.m_ControlSchemes[m_Index] = scheme;
                return this;
            }
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            InputBinding binding = action.m_Bindings[bindingIndex];
            binding.overridePath = path;
            action.m_Bindings[bindingIndex] = binding;
            action.BindingsChanged();
        }

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            for (int i = 0; i < action.m_Bindings.Count; i++)
            {
                InputBinding binding = action.m_Bindings[i];
                binding.overridePath = null;
                action.m_Bindings[i] = binding;
            }
            action.BindingsChanged();
        }
    }
}
