/*
 * Loads hand-authored room layouts from XML text assets, parses each into an AreaMetadata, and
 * caches the results. The first GetPreset call for a floor name loads every text asset under
 * Rooms/{floor}/{x},{y} for each cell of the world grid and groups the parsed rooms by cell; later
 * calls return that cached container. ImportFromXml reads room settings from the root attributes,
 * reads three tile layers into flat and 2D arrays, and reads the prop entries with their raw
 * option elements. The static Instance refers to the most recently awakened baker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Mirror;
using UnityEngine;

public class GrasslandFloorMetadataBaker : MonoBehaviour
{
    /// <summary>
    /// One parsed room. Each tile layer is stored twice: a flat array filled from the bottom row
    /// upward, and an [x][y] array where y = 0 is the bottom row. A value of -1 marks an empty
    /// cell.
    /// </summary>
    public class AreaMetadata
    {
        public string name;
        public int[] ground;
        public int[] upperGround;
        public int[] wall;

        public int[][] ground2D;
        public int[][] upperGround2D;
        public int[][] wall2D;

        /// <summary>
        /// Never null after import; the array is empty when the XML has no props element.
        /// </summary>
        public PropMetadata[] props;
        public bool spawnMonster;
        public Faction mainFaction;
        /// <summary>
        /// This default of (10, 10) matches the value ImportFromXml uses when the attribute is
        /// missing.
        /// </summary>
        public Vector2 teleportablePositionOffset = new Vector2(10f, 10f);
        public Sprite roomIcon;
        public float monsterCountAmplitude = 1f;
        public string roomIconPath = "";
        public bool wayUp;
        public bool wayDown;
        public bool wayLeft;
        public bool wayRight;
    }

    public class PropMetadata
    {
        public string id;
        public float x;
        public float y;
        /// <summary>
        /// The options element as it appears in the XML, or null when the prop has none.
        /// </summary>
        public XElement options;
    }

    public class MetadataContainer
    {
        /// <summary>
        /// Returns null, not an empty list, for a cell that has no rooms.
        /// </summary>
        public List<AreaMetadata> Find(Vector2Int position)
        {
            if (dataByPosition.ContainsKey(position))
            {
                return dataByPosition[position];
            }

            return null;
        }

        /// <summary>
        /// Rooms keyed by grid cell. Each list holds every variant loaded for that cell.
        /// </summary>
        public Dictionary<Vector2Int, List<AreaMetadata>> dataByPosition = new();
    }

    /// <summary>
    /// The cache is keyed by floor name alone. chunkSize and worldSize only matter on the first
    /// request for a name, so later calls with other sizes get the earlier result.
    /// </summary>
    private readonly Dictionary<string, MetadataContainer> baked = new();
    public static GrasslandFloorMetadataBaker Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        // The static is cleared only if no newer instance has replaced it.
        if (Instance == this) Instance = null;
    }

    public MetadataContainer GetPreset(string floorName, Vector2Int chunkSize, Vector2Int worldSize)
    {
        if (!baked.ContainsKey(floorName))
        {
            baked.Add(floorName, new MetadataContainer());
            for (int xPoint = 0; xPoint < worldSize.x; xPoint++)
            {
                for (int yPoint = 0; yPoint < worldSize.y; yPoint++)
                {
                    // LoadAll returns every text asset under that cell's folder, so a cell can get
                    // several room variants or none.
                    foreach (var zone in Resources.LoadAll<TextAsset>($"Rooms/{floorName}/{xPoint},{yPoint}"))
                    {
                        var metadata = ImportFromXml(XDocument.Parse(zone.text), chunkSize);
                        metadata.name = zone.name;

                        if (!baked[floorName].dataByPosition.ContainsKey(new Vector2Int(xPoint, yPoint)))
                        {
                            baked[floorName].dataByPosition[new Vector2Int(xPoint, yPoint)] =
                                new List<AreaMetadata>();
                        }

                        baked[floorName].dataByPosition[new Vector2Int(xPoint, yPoint)].Add(metadata);
                    }
                }
            }
        }

        return baked[floorName];
    }

    public static AreaMetadata ImportFromXml(XDocument document, Vector2Int chunkSize)
    {
        var metadata = new AreaMetadata();
        var teleportablePositionOffsetAttr = document.Root.Attribute("teleportablePositionOffset");
        if (teleportablePositionOffsetAttr != null)
        {
            metadata.teleportablePositionOffset = BratavexUtility.ParseToVector2(teleportablePositionOffsetAttr.Value);
        }
        else
        {
            metadata.teleportablePositionOffset = new Vector2(10f, 10f);
        }
        
        var roomIconPathAttr = document.Root.Attribute("roomIconPath");
        if (roomIconPathAttr != null)
        {
            metadata.roomIconPath = roomIconPathAttr.Value;
            // Loads the icon from RoomsIcon/ plus the path; if no such asset exists, roomIcon
            // stays null.
            metadata.roomIcon = Resources.Load<Sprite>($"RoomsIcon/{metadata.roomIconPath}");
        }
        else
        {
            metadata.roomIconPath = "";
        }
        var monsterAttr = document.Root.Attribute("spawnMonster");
        if (monsterAttr != null)
        {
            // Only the integer 1 turns spawning on. Any other integer turns it off, and a
            // non-integer value throws.
            metadata.spawnMonster = int.Parse(monsterAttr.Value) == 1;
        }
        var wayUpAttr = document.Root.Attribute("wayUp");
        // Each way flag is false when its attribute is absent. Otherwise bool.Parse reads it,
        // accepting true or false in any case and throwing on anything else.
        metadata.wayUp = wayUpAttr != null && bool.Parse(wayUpAttr.Value);
        var wayDownAttr = document.Root.Attribute("wayDown");
        metadata.wayDown = wayDownAttr != null && bool.Parse(wayDownAttr.Value);
        var wayLeftAttr = document.Root.Attribute("wayLeft");
        metadata.wayLeft = wayLeftAttr != null && bool.Parse(wayLeftAttr.Value);
        var wayRightAttr = document.Root.Attribute("wayRight");
        metadata.wayRight = wayRightAttr != null && bool.Parse(wayRightAttr.Value);
        var monsterCountAmplitudeAttr = document.Root.Attribute("monsterCountAmplitude");
        if (monsterCountAmplitudeAttr != null)
        {
            // Parsing with the invariant culture reads a value such as 1.5 the same way under
            // every system locale.
            metadata.monsterCountAmplitude =
                float.Parse(monsterCountAmplitudeAttr.Value, CultureInfo.InvariantCulture);
        }

        var mainFactionAttr = document.Root.Attribute("mainFaction");
        if (mainFactionAttr != null)
        {
            metadata.mainFaction = FactionDatabase.FindFactionByName(mainFactionAttr.Value);
        }

        // Every layer is sized from chunkSize, not from the text. Rows or columns beyond that size
        // are dropped, and cells the text doesn't supply stay 0.
        Vector2Int sz = new(chunkSize.x, chunkSize.y);

        metadata.ground = new int[sz.x * sz.y];
        metadata.upperGround = new int[sz.x * sz.y];
        metadata.wall = new int[sz.x * sz.y];

        metadata.ground2D = new int[sz.x][];
        metadata.upperGround2D = new int[sz.x][];
        metadata.wall2D = new int[sz.x][];

        for (int x = 0; x < sz.x; x++)
        {
            metadata.ground2D[x] = new int[sz.y];
            metadata.upperGround2D[x] = new int[sz.y];
            metadata.wall2D[x] = new int[sz.y];
        }

        // The ground element must be present. Its text is split into rows with the first row at
        // the top; cells are separated by single spaces, and X marks an empty cell.
        var ground = document.Root.Element("ground").Value.Split("\n");
        int xindex = 0;
        // Rows are read from last to first, so the bottom text row fills the flat array first.
        // Example for a 2×2 chunk with rows "1 2" then "3 4": ground2D[0][0]=3, [1][0]=4,
        // [0][1]=1, [1][1]=2, and ground is {3,4,1,2}.
        for (var y = ground.Length - 1; y >= 0; y--)
        {
            var lineSplit = ground[y].Split(" ");
            for (var x = 0; x < lineSplit.Length; x++)
            {
                // Text row indices at or beyond the chunk height are dropped, as are columns
                // beyond the width. xindex advances only for kept cells, so the flat layout
                // assumes every kept row has the full width.
                if (x < metadata.ground2D.Length && y < metadata.ground2D[x].Length)
                {
                    var model = lineSplit[x];
                    if (model == "X")
                    {
                        metadata.ground2D[x][metadata.ground2D[x].Length - 1 - y] = -1;
                        metadata.ground[xindex] = -1;
                    }
                    else
                    {
                        // Convert.ToInt32 throws on any token that is neither X nor an integer.
                        var f = Convert.ToInt32(model);
                        metadata.ground2D[x][metadata.ground2D[x].Length - 1 - y] = f;
                        metadata.ground[xindex] = f;
                    }

                    xindex++;
                }
            }
        }

        // The upperGround element must be present and is parsed the same way as ground.
        var upper = document.Root.Element("upperGround").Value.Split("\n");
        xindex = 0;
        for (var y = upper.Length - 1; y >= 0; y--)
        {
            var lineSplit = upper[y].Split(" ");
            for (var x = 0; x < lineSplit.Length; x++)
            {
                if (x < metadata.upperGround2D.Length && y < metadata.upperGround2D[x].Length)
                {
                    var model = lineSplit[x];
                    if (model == "X")
                    {
                        metadata.upperGround2D[x][metadata.upperGround2D[x].Length - 1 - y] = -1;
                        metadata.upperGround[xindex] = -1;
                    }
                    else
                    {
                        var f = Convert.ToInt32(model);
                        metadata.upperGround2D[x][metadata.upperGround2D[x].Length - 1 - y] = f;
                        metadata.upperGround[xindex] = f;
                    }

                    xindex++;
                }
            }
        }

        // The wall element must be present and is parsed the same way again.
        var wallLayer = document.Root.Element("wall").Value.Split("\n");
        xindex = 0;
        for (var y = wallLayer.Length - 1; y >= 0; y--)
        {
            var lineSplit = wallLayer[y].Split(" ");
            for (var x = 0; x < lineSplit.Length; x++)
            {
                if (x < metadata.wall2D.Length && y < metadata.wall2D[x].Length)
                {
                    var model = lineSplit[x];
                    if (model == "X")
                    {
                        metadata.wall2D[x][metadata.wall2D[x].Length - 1 - y] = -1;
                        metadata.wall[xindex] = -1;
                    }
                    else
                    {
                        var f = Convert.ToInt32(model);
                        metadata.wall2D[x][metadata.wall2D[x].Length - 1 - y] = f;
                        metadata.wall[xindex] = f;
                    }

                    xindex++;
                }
            }
        }

        // When the props element is missing, the result is an empty array.
        var propsElement = document.Root.Element("props");
        if (propsElement != null)
        {
            List<PropMetadata> propsMetadata = new();
            foreach (var prop in propsElement.Elements())
            {
                var metadataProp = new PropMetadata();
                // Each prop child needs both an id and a position attribute. The position goes
                // through the same parser as the teleport offset.
                var id = prop.Attribute("id").Value;
                metadataProp.id = id;
                var position = BratavexUtility.ParseToVector2(prop.Attribute("position").Value);

                metadataProp.x = position.x;
                metadataProp.y = position.y;

                var optionsElem = prop.Element("options");
                if (optionsElem != null)
                {
                    metadataProp.options = optionsElem;
                }
                else
                {
                    metadataProp.options = null;
                }

                propsMetadata.Add(metadataProp);
            }

            metadata.props = propsMetadata.ToArray();
        }
        else
        {
            metadata.props = new PropMetadata[0];
        }

        return metadata;
    }
}
