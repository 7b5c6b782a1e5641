using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using UnityEngine;

/// <summary>
/// Loads grid room presets for procedural floors from Resources/Rooms/&lt;directory&gt; XML text
/// assets and caches them by directory. The baker makes itself on first use, so a floor can be
/// generated without a scene object holding it.
/// </summary>
/// <remarks>
/// A preset file:
/// <code>
/// &lt;room type="TWO_H" tag="" spawnMonster="true" teleportPoint="26,9" customLight="false"&gt;
///   &lt;customSpawnArea lb="2,2" rt="50,16"/&gt;                (optional)
///   &lt;mainLayer&gt;&lt;ground&gt;…&lt;/ground&gt;&lt;upperGround&gt;…&lt;/upperGround&gt;&lt;wall&gt;…&lt;/wall&gt;&lt;cliff&gt;…&lt;/cliff&gt;
///     &lt;props&gt;&lt;PropId position="3,4" localScale="1,1,1"&gt;&lt;options&gt;…&lt;/options&gt;&lt;/PropId&gt;&lt;/props&gt;&lt;/mainLayer&gt;
///   &lt;passages&gt;
///     &lt;passage index="0" area="11,14,4,4"&gt;&lt;ground&gt;…&lt;/ground&gt;…&lt;props/&gt;&lt;/passage&gt;
///   &lt;/passages&gt;
/// &lt;/room&gt;
/// </code>
/// The main layer covers the whole room (its type's tile size); a passage's layer covers its area,
/// given in room tiles. A room has a passage slot wherever it lists a passage.
/// </remarks>
public class ProceduralFloorMetadataBaker : MonoBehaviour
{
    static ProceduralFloorMetadataBaker instance;

    public static ProceduralFloorMetadataBaker Instance
    {
        get
        {
            if (!instance)
            {
                instance = new GameObject("ProceduralFloorMetadataBaker").AddComponent<ProceduralFloorMetadataBaker>();
                DontDestroyOnLoad(instance.gameObject);
            }
            return instance;
        }
    }

    void Awake()
    {
        // The most recently awakened instance replaces any earlier one.
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Cache entries are never evicted; each directory is read at most once per instance.
    /// </summary>
    readonly Dictionary<string, List<TestRoomMetadata>> baked = new Dictionary<string, List<TestRoomMetadata>>();

    /// <summary>
    /// The presets of a directory in name order, so every peer sees them in the same order. The
    /// cached list itself is returned.
    /// </summary>
    public List<TestRoomMetadata> GetPreset(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return new List<TestRoomMetadata>();
        }
        if (!baked.TryGetValue(directory, out var list))
        {
            list = new List<TestRoomMetadata>();
            baked.Add(directory, list);

            var assets = new List<TextAsset>(Resources.LoadAll<TextAsset>("Rooms/" + directory));
            assets.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            foreach (var asset in assets)
            {
                try
                {
                    var metadata = ImportFromXml(XDocument.Parse(asset.text));
                    metadata.name = asset.name;
                    list.Add(metadata);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[ProceduralFloorMetadataBaker] {directory}/{asset.name} could not be read: {e.Message}");
                }
            }
        }
        return list;
    }

    public static TestRoomMetadata ImportFromXml(XDocument document)
    {
        var root = document.Root;
        var metadata = new TestRoomMetadata();

        var typeAttribute = root.Attribute("type");
        if (typeAttribute != null)
        {
            metadata.type = (EGridRoomType)Enum.Parse(typeof(EGridRoomType), typeAttribute.Value.Trim(), true);
        }
        var roomSize = GridDungeonGenerator.GetTileSizeFromType(metadata.type);

        var tagAttribute = root.Attribute("tag");
        if (tagAttribute != null)
        {
            metadata.tag = tagAttribute.Value;
        }
        var spawnMonsterAttribute = root.Attribute("spawnMonster");
        if (spawnMonsterAttribute != null)
        {
            metadata.spawnMonster = bool.Parse(spawnMonsterAttribute.Value);
        }
        var teleportPointAttribute = root.Attribute("teleportPoint");
        metadata.teleportPoint = teleportPointAttribute != null
            ? BratavexUtility.ParseToVector2(teleportPointAttribute.Value)
            : (Vector2)roomSize / 2f;
        var customLightAttribute = root.Attribute("customLight");
        if (customLightAttribute != null)
        {
            metadata.isCustomLightEnabled = bool.Parse(customLightAttribute.Value);
        }

        var customSpawnAreaElement = root.Element("customSpawnArea");
        if (customSpawnAreaElement != null)
        {
            metadata.isCustomSpawnAreaEnabled = true;
            metadata.customSpawnArea_LB = BratavexUtility.ParseToVector2(customSpawnAreaElement.Attribute("lb").Value);
            metadata.customSpawnArea_RT = BratavexUtility.ParseToVector2(customSpawnAreaElement.Attribute("rt").Value);
        }

        var mainLayerElement = root.Element("mainLayer");
        metadata.mainLayer = new TileLayer(roomSize.x, roomSize.y);
        metadata.mainLayer.Parse(mainLayerElement);
        metadata.mainProps = ParseProps(mainLayerElement.Element("props"));

        var passagesElement = root.Element("passages");
        if (passagesElement != null)
        {
            foreach (var passageElement in passagesElement.Elements("passage"))
            {
                int index = int.Parse(passageElement.Attribute("index").Value, CultureInfo.InvariantCulture);
                if (index < 0 || index >= GridDungeonGenerator.GetPassageCount(metadata.type))
                {
                    continue;
                }

                var area = ParseRectInt(passageElement.Attribute("area").Value);
                var areaLayer = new TileLayer(area.width, area.height);
                areaLayer.Parse(passageElement);

                // The passage layer is room-sized, so it is read with room tile coordinates.
                var layer = new TileLayer(roomSize.x, roomSize.y);
                for (int x = 0; x < area.width; x++)
                {
                    for (int y = 0; y < area.height; y++)
                    {
                        int rx = area.x + x;
                        int ry = area.y + y;
                        if (rx < 0 || ry < 0 || rx >= roomSize.x || ry >= roomSize.y)
                        {
                            continue;
                        }
                        layer.SetGroundTile(rx, ry, areaLayer.GetGroundTile(x, y));
                        layer.SetUpperGroundTile(rx, ry, areaLayer.GetUpperGroundTile(x, y));
                        layer.SetWallTile(rx, ry, areaLayer.GetWallTile(x, y));
                        layer.SetCliffTile(rx, ry, areaLayer.GetCliffTile(x, y));
                    }
                }

                metadata.hasPassage[index] = true;
                metadata.passageArea[index] = area;
                metadata.passageLayer[index] = layer;
                metadata.passageProps[index] = ParseProps(passageElement.Element("props"));
            }
        }
        return metadata;
    }

    static RectInt ParseRectInt(string text)
    {
        var parts = text.Split(',');
        return new RectInt(
            int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture),
            int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture),
            int.Parse(parts[2].Trim(), CultureInfo.InvariantCulture),
            int.Parse(parts[3].Trim(), CultureInfo.InvariantCulture));
    }

    static PropMetadata[] ParseProps(XElement propsElement)
    {
        var props = new List<PropMetadata>();
        if (propsElement == null)
        {
            return props.ToArray();
        }
        foreach (XElement item in propsElement.Elements())
        {
            var prop = new PropMetadata();
            // The element's tag name is the prop id.
            prop.id = item.Name + "";
            var position = BratavexUtility.ParseToVector2(item.Attribute("position").Value);
            prop.x = position.x;
            prop.y = position.y;
            var localScaleAttribute = item.Attribute("localScale");
            if (localScaleAttribute != null)
            {
                prop.localScale = BratavexUtility.ParseToVector3(localScaleAttribute.Value);
            }
            prop.options = item.Element("options");
            props.Add(prop);
        }
        return props.ToArray();
    }

    /// <summary>
    /// One grid room preset. Arrays indexed by passage slot have room for the largest room type.
    /// </summary>
    public class TestRoomMetadata
    {
        public const int MaxPassageCount = 8;

        public string name = "";
        public string tag = "";
        public EGridRoomType type = EGridRoomType.ONE;
        /// <summary>
        /// Room-local point players are teleported to (and where the map icon sits).
        /// </summary>
        public Vector2 teleportPoint;

        public TileLayer mainLayer;
        public PropMetadata[] mainProps = new PropMetadata[0];

        public bool[] hasPassage = new bool[MaxPassageCount];
        public RectInt[] passageArea = new RectInt[MaxPassageCount];
        public TileLayer[] passageLayer = new TileLayer[MaxPassageCount];
        public PropMetadata[][] passageProps = new PropMetadata[MaxPassageCount][];

        public bool spawnMonster;
        public bool isCustomSpawnAreaEnabled;
        public Vector2 customSpawnArea_LB;
        public Vector2 customSpawnArea_RT;
        public bool isCustomLightEnabled;
    }

    public class PropMetadata
    {
        public string id;
        public float x;
        public float y;
        /// <summary>
        /// Used when the prop has no localScale attribute.
        /// </summary>
        public Vector3 localScale = Vector3.one;
        public XElement options;
    }
}
