/*
 * Stand-in of the host game's world and blocks, not the game: a plain replacement with only what the
 * mod and the example call, so that the mod builds and runs here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

public struct Vector3i
{
    public int x;
    public int y;
    public int z;

    public Vector3i(int x, int y, int z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3i operator +(Vector3i a, Vector3i b)
    {
        return new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public override string ToString()
    {
        return $"({x}, {y}, {z})";
    }
}

public class GameManager
{
    public static GameManager Instance;
    public World World;
}

public class BiomeDefinition
{
    public byte m_Id;
    public string m_sBiomeName;
}

public class WeatherManager
{
    public static WeatherManager Instance;

    // The weather of each biome, by biome id.
    public readonly Dictionary<int, BiomeWeather> biomeWeather = new Dictionary<int, BiomeWeather>();

    public BiomeWeather FindBiomeWeather(int biomeId)
    {
        biomeWeather.TryGetValue(biomeId, out BiomeWeather weather);
        return weather;
    }

    public class BiomeWeather
    {
        public float wind;

        public float Wind()
        {
            return wind;
        }
    }
}

public class WorldBase
{
    public ChunkCluster ChunkCache;
    private readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();

    // An empty position holds air, block id 0.
    public BlockValue GetBlock(Vector3i pos)
    {
        blocks.TryGetValue(pos, out BlockValue value);
        return value;
    }

    public void SetBlock(Vector3i pos, BlockValue value)
    {
        blocks[pos] = value;
    }
}

public class World : WorldBase
{
    // The world's biome map, which here has one biome for every column.
    public BiomeDefinition BiomeMap;
    private readonly Dictionary<Vector3i, Chunk> chunks = new Dictionary<Vector3i, Chunk>();

    public World()
    {
        ChunkCache = new ChunkCluster(this);
    }

    public static int toBlockXZ(int v)
    {
        return v & 15;
    }

    public Chunk LoadChunk(int chunkX, int chunkZ, BiomeDefinition biome)
    {
        Chunk chunk = new Chunk { Biome = biome };
        chunks[new Vector3i(chunkX, 0, chunkZ)] = chunk;
        return chunk;
    }

    // Null where no chunk is loaded.
    public Chunk GetChunkFromWorldPos(Vector3i pos)
    {
        chunks.TryGetValue(new Vector3i(pos.x >> 4, 0, pos.z >> 4), out Chunk chunk);
        return chunk;
    }

    // From the loaded chunk at that column.
    public BiomeDefinition GetBiome(int x, int z)
    {
        return GetChunkFromWorldPos(new Vector3i(x, 0, z))?.Biome;
    }

    public BiomeDefinition GetBiomeInWorld(int x, int z)
    {
        return BiomeMap;
    }
}

public class Chunk
{
    public enum LIGHT_TYPE
    {
        SUN
    }

    public BiomeDefinition Biome;

    // Sun light of the shaded positions, by position inside the chunk; the rest is open sky.
    private readonly Dictionary<Vector3i, byte> shaded = new Dictionary<Vector3i, byte>();

    public byte GetLight(int x, int y, int z, LIGHT_TYPE type)
    {
        return shaded.TryGetValue(new Vector3i(x, y, z), out byte light) ? light : (byte)15;
    }

    public void SetLight(int x, int y, int z, byte light)
    {
        shaded[new Vector3i(x, y, z)] = light;
    }
}

public class ChunkCluster
{
    private readonly World world;

    public ChunkCluster(World world)
    {
        this.world = world;
    }

    // By world position; where no chunk is loaded there is no light.
    public byte GetLight(Vector3i pos, Chunk.LIGHT_TYPE type)
    {
        Chunk chunk = world.GetChunkFromWorldPos(pos);
        return chunk == null ? (byte)0 : chunk.GetLight(World.toBlockXZ(pos.x), pos.y, World.toBlockXZ(pos.z), type);
    }
}

public struct BlockValue
{
    public int type;
    public byte meta;

    public Block Block
    {
        get { return Block.list[type]; }
    }
}

public class BlockEntityData
{
    public Transform transform;
}

public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
}

public class MultiBlockArray
{
    public Vector3i dim;
}

public static class StringParsers
{
    public static float ParseFloat(string s)
    {
        return float.Parse(s, CultureInfo.InvariantCulture);
    }
}

public class Block
{
    // By block id; id 0 is air.
    public static Block[] list = new Block[256];

    public int blockID;
    public DynamicProperties Properties = new DynamicProperties();
    public bool isMultiBlock;
    public MultiBlockArray multiBlockPos;

    // Creates the blocks that a config file appends, as the game does at its start: the Class value
    // "Name, Assembly" is the type BlockName in that loaded assembly, each property goes into
    // Properties, Init runs, and the block takes the next free id.
    public static List<Block> LoadBlocks(string configPath)
    {
        List<Block> made = new List<Block>();
        foreach (XElement element in XDocument.Load(configPath).Descendants("append").Elements("block"))
        {
            Dictionary<string, string> values = element.Elements("property").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
            string[] names = values["Class"].Split(',').Select(n => n.Trim()).ToArray();
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == names[1]);
            Block block = (Block)Activator.CreateInstance(assembly.GetTypes().First(t => t.Name == "Block" + names[0]));
            foreach (KeyValuePair<string, string> value in values)
            {
                block.Properties.Values[value.Key] = value.Value;
            }
            block.Init();
            block.blockID = Array.IndexOf(list, null, 1);
            list[block.blockID] = block;
            made.Add(block);
        }
        return made;
    }

    public virtual void Init()
    {
        // MultiBlockDim "x,y,z" makes a block of that size.
        if (Properties.Values.TryGetValue("MultiBlockDim", out string dim))
        {
            int[] size = dim.Split(',').Select(int.Parse).ToArray();
            isMultiBlock = true;
            multiBlockPos = new MultiBlockArray { dim = new Vector3i(size[0], size[1], size[2]) };
        }
    }

    // The game's own rule, in its plainest form: the position must be free.
    public virtual bool CanPlaceBlockAt(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, bool _bOmitCollideCheck = false)
    {
        return _world.GetBlock(_blockPos).type == 0;
    }

    // Called when the block's model is shown.
    public virtual void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd)
    {
    }
}

public class BlockSolarPanel : Block
{
}
