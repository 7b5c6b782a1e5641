// Stand-in for the Unity engine (UnityEngine): LayerMask and the project's layer-name table.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;

        // The project's layers (Unity's built-in ones, then the names the game asks for).
        static readonly string[] s_Names = BuildNames();

        /// <summary>
        /// The names are fixed here rather than read from the project's settings as in Unity:
        /// layers 6 to 20 take the game's names in order, so NameToLayer("Tile") gives 13.
        /// </summary>
        static string[] BuildNames()
        {
            string[] names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            string[] game =
            {
                "TopdownWorld_1F", "TopdownWorld_1.5F", "TopdownWorld_2F", "TopdownWorld_2.5F", "TopdownWorld_3F",
                "TopdownWorld_Hidden", "TopdownWorld_Corpse", "Tile", "Cliff", "Pit", "Pit_Water", "OnewayTile",
                "Blockable", "Clickable", "CreatureTrigger"
            };
            for (int i = 0; i < game.Length; i++) names[6 + i] = game[i];
            return names;
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask;
            mask.m_Mask = intVal;
            return mask;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] ?? "" : "";

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
            {
                if (s_Names[i] != null && s_Names[i] == layerName) return i;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
