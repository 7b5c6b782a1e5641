/*
 * Loads room layouts from XML text assets and turns them into RoomMetadata objects for whichever
 * floor asks for them. GetPreset loads every text asset under Resources/Rooms/<floor> once, runs
 * each through ImportFromXml and keeps the result in a per-floor cache, so later calls return the
 * same list without parsing again. ImportFromXml reads root attributes for size, teleport point
 * and spawning options, hands the mainLayer element to a TileLayer sized from the room size,
 * collects props through ParseProps and gathers passage points. The scene's instance is exposed
 * through Instance between Awake and OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using Mirror;
using System.Runtime.CompilerServices;
using System.Globalization;

public class LibraryFloorMetadataBaker : MonoBehaviour
{
    public static LibraryFloorMetadataBaker Instance { get; private set; }
    void Awake()
    {
        Instance = this;
    }
    void OnDestroy()
    {
        // Clears the static reference only if it still points here, so destroying an older
        // duplicate does not wipe out a newer instance that registered itself in its own Awake.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Cache keyed by floor name. A floor's list is built on the first GetPreset call and reused
    /// afterwards, including an empty list when the folder holds no text assets.
    /// </summary>
    readonly Dictionary<string, List<RoomMetadata>> baked = new Dictionary<string, List<RoomMetadata>>();
    public List<RoomMetadata> GetPreset(string floorName)
    {
        // Blank names get a fresh empty list that is never cached.
        if (string.IsNullOrWhiteSpace(floorName))
        {
            return new List<RoomMetadata>();
        }
        if (!baked.ContainsKey(floorName))
        {
            // The entry is created before loading so the loop can append to it by key.
            baked.Add(floorName, new List<RoomMetadata>());
            foreach (var asset in Resources.LoadAll<TextAsset>("Rooms/" + floorName))
            {
                var document = XDocument.Parse(asset.text);
                var metaData = ImportFromXml(document);
                metaData.name = asset.name;
                baked[floorName].Add(metaData);
            }
        }
        // Callers receive the cached list itself, so adding to or removing from it changes what
        // every later call for this floor returns.
        return baked[floorName];
    }

    /// <summary>
    /// Does the same work as one pass of the GetPreset loop for a single asset. The asset's name
    /// becomes the room name, since ImportFromXml leaves it empty.
    /// </summary>
    public static RoomMetadata ImportFromTextAsset(TextAsset asset)
    {
        var document = XDocument.Parse(asset.text);
        var metaData = ImportFromXml(document);
        metaData.name = asset.name;
        return metaData;
    }

    /// <summary>
    /// Reads one room document. size, teleportPoint, the mainLayer element with its props child and
    /// the passagepoints element must exist, because their values are read without null checks.
    /// tag, spawnMonster, customSpawnArea, monsterDensity and mainFaction are optional, and
    /// RoomMetadata keeps its defaults when they are absent.
    /// </summary>
    public static RoomMetadata ImportFromXml(XDocument document)
    {
        var metaData = new RoomMetadata();
        var sizeAttribute = document.Root.Attribute("size");
        // The parsed size is kept in roomSize because the TileLayer below needs its width and
        // height before it can parse tile rows.
        var roomSize = metaData.size = BratavexUtility.ParseToVector2Int(sizeAttribute.Value);

        var teleportPointAttribute = document.Root.Attribute("teleportPoint");
        metaData.teleportPoint = BratavexUtility.ParseToVector2(teleportPointAttribute.Value);

        var tagAttribute = document.Root.Attribute("tag");
        if (tagAttribute != null)
        {
            metaData.tag = tagAttribute.Value;
        }
        var spawnMonsterAttribute = document.Root.Attribute("spawnMonster");
        if (spawnMonsterAttribute != null)
        {
            // bool.Parse accepts only true or false, in any letter case; any other text throws
            // FormatException.
            metaData.spawnMonster = bool.Parse(spawnMonsterAttribute.Value);
        }

        // CustomSpawnArea
        var customSpawnAreaElement = document.Root.Element("customSpawnArea");
        if (customSpawnAreaElement != null)
        {
            // The element's presence alone turns the custom area on, after which both lb and rt
            // are required.
            metaData.isCustomSpawnAreaEnabled = true;
            var lbAttribute = customSpawnAreaElement.Attribute("lb");
            metaData.customSpawnArea_LB = BratavexUtility.ParseToVector2(lbAttribute.Value);

            var rtAttribute = customSpawnAreaElement.Attribute("rt");
            metaData.customSpawnArea_RT = BratavexUtility.ParseToVector2(rtAttribute.Value);
        }

        var monsterDensityAttribute = document.Root.Attribute("monsterDensity");
        if (monsterDensityAttribute != null)
        {
            // Invariant culture makes a value such as 0.5 parse the same way on machines whose
            // locale uses a comma as the decimal separator.
            metaData.monsterDensity = float.Parse(monsterDensityAttribute.Value, CultureInfo.InvariantCulture);
        }
        var mainFactionAttribute = document.Root.Attribute("mainFaction");
        if (mainFactionAttribute != null)
        {
            string mainFactionName = mainFactionAttribute.Value;
            // Factions are matched by asset name against everything under Resources/Faction, which
            // is loaded again on each call. When no name matches, mainFaction stays null.
            Faction[] factions = Resources.LoadAll<Faction>("Faction");
            foreach (var faction in factions)
            {
                if (faction.name == mainFactionName)
                {
                    metaData.mainFaction = faction;
                    break;
                }
            }
        }
        var mainLayerElement = document.Root.Element("mainLayer");
        // Constructing the layer first gives ParseString the grid dimensions it reads rows
        // against.
        metaData.mainLayer = new TileLayer(roomSize.x, roomSize.y);
        metaData.mainLayer.Parse(mainLayerElement);
        metaData.mainProps = ParseProps(mainLayerElement.Element("props"));

        var passagepoints = document.Root.Element("passagepoints");
        foreach (System.Xml.Linq.XElement point in passagepoints.Elements())
        {
            var passagePoint = new PassagePoint();
            var ppPos = BratavexUtility.ParseToVector2Int(point.Attribute("position").Value);
            passagePoint.position.x = ppPos.x;
            passagePoint.position.y = ppPos.y;
            // dir is parsed as a plain integer using the current culture.
            passagePoint.dir = int.Parse(point.Attribute("dir").Value);
            metaData.passagePoints.Add(passagePoint);
        }
        return metaData;
    }

    /// <summary>
    /// Turns each child of the props element into a PropMetadata in document order. An element with
    /// no children yields an empty array.
    /// </summary>
    static PropMetadata[] ParseProps(XElement propsElement)
    {
        var metaDatas = new List<PropMetadata>();
        foreach (XElement item in propsElement.Elements())
        {
            PropMetadata metaData = new PropMetadata();
            // Concatenating with an empty string converts the XName to text, so the element's name
            // becomes the prop id.
            metaData.id = item.Name + "";

            var position = BratavexUtility.ParseToVector2(item.Attribute("position").Value);
            metaData.x = position.x;
            metaData.y = position.y;

            var localScaleAttribute = item.Attribute("localScale");
            if (localScaleAttribute != null)
            {
                metaData.localScale = BratavexUtility.ParseToVector3(localScaleAttribute.Value);
            }

            var optionsElement = item.Element("options");
            if (optionsElement != null)
            {
                // Holds a reference to the options element itself, so the prop's extra settings
                // stay as XML for later readers.
                metaData.options = optionsElement;
            }
            else
            {
                metaData.options = null;
            }
            metaDatas.Add(metaData);
        }
        return metaDatas.ToArray();
    }

    /// <summary>
    /// Parsed description of one room. The defaults here apply whenever the XML omits the matching
    /// optional attribute.
    /// </summary>
    public class RoomMetadata
    {
        public Vector2Int size;
        public Vector2 teleportPoint;
        public List<PassagePoint> passagePoints = new List<PassagePoint>();

        public TileLayer mainLayer;
        public PropMetadata[] mainProps;

        public bool spawnMonster;

        public Faction mainFaction;

        public string name = "";
        public string tag = "";

        public float monsterDensity = 1;

        public bool isCustomSpawnAreaEnabled;
        /// <summary>
        /// customSpawnArea_LB and customSpawnArea_RT come from the lb and rt attributes and are
        /// filled only when isCustomSpawnAreaEnabled is true.
        /// </summary>
        public Vector2 customSpawnArea_LB;
        public Vector2 customSpawnArea_RT;
    }

    public class PassagePoint
    {
        public Vector2Int position;
        public int dir = 0;
    }

    public class PropMetadata
    {
        public string id;
        public float x;
        public float y;
        /// <summary>
        /// Defaults to unit scale when the prop has no localScale attribute.
        /// </summary>
        public Vector3 localScale = Vector3.one;
        public XElement options;
    }
}
