/*
 * Stores a room's tiles as four width-by-height grids (ground, upper ground, wall and cliff), each
 * an array of TileColumn indexed [x].col[y], with y 0 at the bottom. Parse reads one text block
 * per layer from XML, ParseString turns each block into an id grid, and the Set...FromString
 * methods map each id to a tile through TileDatabase. The ...ToString methods write the same row
 * format back out, top row first, so text produced here can be parsed again. Point getters return
 * null outside the grid, while the setters index the arrays directly.
 */
using Mirror;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// Room Tile Layer 
/// </summary>
[Serializable]
public class TileLayer
{
    /// <summary>
    /// Columns wrap the per-column array because Unity does not serialize jagged arrays, so a
    /// TileColumn[] keeps the grid serializable.
    /// </summary>
    [Serializable]
    public class TileColumn
    {
        public TileBase[] col = new TileBase[0];
        public TileColumn(int height)
        {
            col = new TileBase[height];
        }
    }
    public int width;
    public int height;

    public TileColumn[] groundTiles = new TileColumn[0];
    public TileColumn[] upperGroundTiles = new TileColumn[0];
    public TileColumn[] wallTiles = new TileColumn[0];
    public TileColumn[] cliffTiles = new TileColumn[0];
    /// <summary>
    /// Every layer gets width columns of height empty cells, so the cliff layer stays all null when
    /// a document has no cliff text.
    /// </summary>
    public TileLayer(int width, int height)
    {
        this.width = width;
        this.height = height;

        groundTiles = new TileColumn[width];
        upperGroundTiles = new TileColumn[width];
        wallTiles = new TileColumn[width];
        cliffTiles = new TileColumn[width];

        for (int i = 0; i < width; i++)
        {
            groundTiles[i] = new TileColumn(height);
            upperGroundTiles[i] = new TileColumn(height);
            wallTiles[i] = new TileColumn(height);
            cliffTiles[i] = new TileColumn(height);
        }
    }
    public void SetGroundTile(int x, int y, TileBase tile)
    {
        // There is no bounds check here, so an out-of-range x or y throws
        // IndexOutOfRangeException.
        groundTiles[x].col[y] = tile;
    }
    public void SetUpperGroundTile(int x, int y, TileBase tile)
    {
        upperGroundTiles[x].col[y] = tile;
    }
    public void SetWallTile(int x, int y, TileBase tile)
    {
        wallTiles[x].col[y] = tile;
    }
    public void SetCliffTile(int x, int y, TileBase tile)
    {
        cliffTiles[x].col[y] = tile;
    }
    public TileBase GetGroundTile(int x, int y)
    {
        // Range is checked against the ground layer's dimensions; the constructor creates all four
        // layers with the same size.
        if (x < 0 || y < 0 || x >= groundTiles.Length || y >= groundTiles[x].col.Length)
        {
            return null;
        }
        return groundTiles[x].col[y];
    }
    public TileBase GetUpperGroundTile(int x, int y)
    {
        if (x < 0 || y < 0 || x >= groundTiles.Length || y >= groundTiles[x].col.Length)
        {
            return null;
        }
        return upperGroundTiles[x].col[y];
    }
    public TileBase GetWallTile(int x, int y)
    {
        if (x < 0 || y < 0 || x >= groundTiles.Length || y >= groundTiles[x].col.Length)
        {
            return null;
        }
        return wallTiles[x].col[y];
    }
    public TileBase GetCliffTile(int x, int y)
    {
        if (x < 0 || y < 0 || x >= groundTiles.Length || y >= groundTiles[x].col.Length)
        {
            return null;
        }
        return cliffTiles[x].col[y];
    }

    public string GroundToString()
    {
        StringBuilder sb = new StringBuilder();
        // Rows run from the top row (y = height - 1) down to y 0. Each cell is written as its
        // ground id or X followed by a space, so every line ends in a space and then a newline.
        // For example, a 2 by 2 grid with only (0, 0) set to id 3 gives the line "X X " and then
        // the line "3 X ".
        for (int i = height - 1; i >= 0; i--)
        {
            for (int j = 0; j < width; j++)
            {
                var tileBase = groundTiles[j].col[i];
                if (tileBase)
                {
                    // Stored tiles are looked up again by tile asset to recover their id.
                    var groundTileEntity = TileDatabase.FindGroundTile(tileBase);
                    sb.Append(groundTileEntity.id);
                }
                else
                {
                    sb.Append('X');
                }
                sb.Append(' ');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }
    public string UpperGroundToString()
    {
        StringBuilder sb = new StringBuilder();
        for (int i = height - 1; i >= 0; i--)
        {
            for (int j = 0; j < width; j++)
            {
                var tileBase = upperGroundTiles[j].col[i];
                if (tileBase)
                {
                    // Upper ground uses the ground tile table both here and when parsing.
                    var groundTileEntity = TileDatabase.FindGroundTile(tileBase);
                    sb.Append(groundTileEntity.id);
                }
                else
                {
                    sb.Append('X');
                }
                sb.Append(' ');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }
    public string WallToString()
    {
        StringBuilder sb = new StringBuilder();
        for (int i = height - 1; i >= 0; i--)
        {
            for (int j = 0; j < width; j++)
            {
                var tileBase = wallTiles[j].col[i];
                if (tileBase)
                {
                    // Walls are looked up in the wall table, whose entries supply the tile through
                    // wallTile when parsed back.
                    var wallRoofTileEntity = TileDatabase.FindWallTile(tileBase);
                    sb.Append(wallRoofTileEntity.id);
                }
                else
                {
                    sb.Append('X');
                }
                sb.Append(' ');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }
    public string CliffToString()
    {
        StringBuilder sb = new StringBuilder();
        for (int i = height - 1; i >= 0; i--)
        {
            for (int j = 0; j < width; j++)
            {
                var tileBase = cliffTiles[j].col[i];
                if (tileBase)
                {
                    var cliffTileEntity = TileDatabase.FindCliffTile(tileBase);
                    sb.Append(cliffTileEntity.id);
                }
                else
                {
                    sb.Append('X');
                }
                sb.Append(' ');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    public void SetGroundFromString(string value)
    {
       // Each cell's id is resolved through TileDatabase. When the lookup yields nothing, the cell
       // is set to null, so a full parse overwrites every previous tile in the layer.
       int[,] id_grid = ParseString(value);
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                var id = id_grid[i, j];
                var groundTileEntity = TileDatabase.GetGroundTile(id);
                if (groundTileEntity)
                {
                    groundTiles[i].col[j] = groundTileEntity.tile;
                }
                else
                {
                    groundTiles[i].col[j] = null;
                }
            }
        }
    }

    public void SetUpperGroundFromString(string value)
    {
        int[,] id_grid = ParseString(value);
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                var id = id_grid[i, j];
                var groundTileEntity = TileDatabase.GetGroundTile(id);
                if (groundTileEntity)
                {
                    upperGroundTiles[i].col[j] = groundTileEntity.tile;
                }
                else
                {
                    upperGroundTiles[i].col[j] = null;
                }
            }
        }
    }

    public void SetWallFromString(string value)
    {
        int[,] id_grid = ParseString(value);

        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                var id = id_grid[i, j];
                var wallRoofTileEntity = TileDatabase.GetWallTile(id);
                if (wallRoofTileEntity)
                {
                    // Wall entries supply their wallTile field rather than tile.
                    wallTiles[i].col[j] = wallRoofTileEntity.wallTile;
                }
                else
                {
                    wallTiles[i].col[j] = null;
                }
            }
        }
    }

    public void SetCliffFromString(string value)
    {
        int[,] id_grid = ParseString(value);
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                var id = id_grid[i, j];
                var cliffTileEntity = TileDatabase.GetCliffTile(id);
                if (cliffTileEntity)
                {
                    cliffTiles[i].col[j] = cliffTileEntity.tile;
                }
                else
                {
                    cliffTiles[i].col[j] = null;
                }
            }
        }
    }

    /// <summary>
    /// ground, upperGround and wall must be present, or reading Value throws on null; cliff is
    /// optional.
    /// </summary>
    public void Parse(XElement layerElement)
    {
        this.SetGroundFromString(layerElement.Element("ground").Value);
        this.SetUpperGroundFromString(layerElement.Element("upperGround").Value);
        this.SetWallFromString(layerElement.Element("wall").Value);

        var cliffElement = layerElement.Element("cliff");
        if (cliffElement != null)
        {
            this.SetCliffFromString(cliffElement.Value);
        }
    }

    /// <summary>
    /// Line i of the text fills row height - 1 - i, undoing the top-first order of the ...ToString
    /// methods; with height 3 the first line becomes y 2 and the last becomes y 0. X becomes -1,
    /// and other tokens go through int.Parse. Only the first height lines and the first width
    /// tokens are read, so the empty token after the trailing space is ignored. Fewer lines or
    /// tokens than the grid needs throw IndexOutOfRangeException.
    /// </summary>
    private int[,] ParseString(string value)
    {
        int[,] id_grid = new int[width, height];
        var splits = value.Split('\n');
        for (int i = 0; i < height; i++)
        {
            var tileValues = splits[i].Split(' ');
            for (int j = 0; j < width; j++)
            {
                if (j < width && i < height)
                {
                    if (tileValues[j] == "X")
                    {
                        id_grid[j, height - 1 - i] = -1;
                        continue;
                    }
                    id_grid[j, height - 1 - i] = int.Parse(tileValues[j]);
                }
            }
        }
        return id_grid;
    }
}
