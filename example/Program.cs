/*
 * Plays the host game's part on the stand-ins: builds a small world, loads each mod in Mods/ as the
 * game does, places and wires turbines, runs about ten seconds of frames, prints what the rotors and
 * consumers did, then runs each line of standard input through the console.
 * Usage: mono build/Example.exe [wind in m/s, default 8]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        float wind = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 8.0f;
        MakeWorld(wind);
        // A roof three blocks above one spot, where a turbine's top would be.
        Vector3i roofed = new Vector3i(8, 10, 2);
        Roof(roofed + new Vector3i(0, 3, 0));

        List<Block> blocks = new List<Block>();
        foreach (string folder in Directory.GetDirectories(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mods")))
        {
            LoadMod(folder);
            blocks.AddRange(Block.LoadBlocks(Path.Combine(folder, "Config", "blocks.xml")));
        }
        Block turbine = blocks[0];

        PowerSolarPanel hub = PlaceTurbine(turbine, new Vector3i(2, 10, 2));
        PowerSolarPanel feeder = PlaceTurbine(turbine, new Vector3i(4, 10, 2));
        if (PlaceTurbine(turbine, roofed) == null)
        {
            Console.WriteLine($"Placing a turbine at {roofed} refused: no open sky above its top");
        }
        Console.WriteLine($"Feeder wired under hub: {PowerManager.Instance.SetParent(feeder, hub)}");
        PowerConsumer[] consumers = { Consumer(hub, new Vector3i(2, 9, 6)), Consumer(feeder, new Vector3i(4, 9, 6)) };

        Dictionary<PowerSolarPanel, Transform> rotors = new Dictionary<PowerSolarPanel, Transform>();
        Dictionary<PowerSolarPanel, float> start = new Dictionary<PowerSolarPanel, float>();
        foreach (PowerSolarPanel panel in new[] { hub, feeder })
        {
            Transform model = Model();
            Activate(panel.Position, model);
            rotors[panel] = model.Find("Head").Find("Rotor");
            start[panel] = rotors[panel].localRotation.eulerAngles.z;
        }

        RunFrames(10.0f);

        foreach (PowerSolarPanel panel in rotors.Keys)
        {
            Console.WriteLine($"Rotor at {panel.Position} turned {start[panel] - rotors[panel].localRotation.eulerAngles.z:0} degrees in {Time.time:0} s");
        }
        foreach (PowerConsumer consumer in consumers)
        {
            Console.WriteLine($"Consumer at {consumer.Position} (needs {consumer.RequiredPower}) powered: {consumer.IsPowered}");
        }

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            SdtdConsole.Instance.ExecuteSync(line);
        }
    }

    // One biome with the given wind, four chunks under open sky, and the game's managers.
    public static World MakeWorld(float wind)
    {
        BiomeDefinition biome = new BiomeDefinition { m_Id = 3, m_sBiomeName = "pine_forest" };
        World world = new World { BiomeMap = biome };
        for (int i = 0; i < 4; i++)
        {
            world.LoadChunk(i / 2, i % 2, biome);
        }
        GameManager.Instance = new GameManager { World = world };
        WeatherManager.Instance = new WeatherManager();
        WeatherManager.Instance.biomeWeather[biome.m_Id] = new WeatherManager.BiomeWeather { wind = wind };
        PowerManager.Instance = new PowerManager();
        return world;
    }

    // Shades the sky at one position, as a roof block there does.
    public static void Roof(Vector3i pos)
    {
        GameManager.Instance.World.GetChunkFromWorldPos(pos).SetLight(World.toBlockXZ(pos.x), pos.y, World.toBlockXZ(pos.z), 0);
    }

    // As the game loads a mod: its manifest, each assembly in its folder, InitMod of every IModApi
    // there, and its console commands.
    public static void LoadMod(string folder)
    {
        Mod mod = new Mod { Name = (string)XDocument.Load(Path.Combine(folder, "ModInfo.xml")).Root.Element("Name").Attribute("value") };
        Console.WriteLine($"Loading mod {mod.Name} from {folder}");
        foreach (string file in Directory.GetFiles(folder, "*.dll"))
        {
            Assembly assembly = Assembly.LoadFrom(file);
            foreach (Type type in assembly.GetTypes().Where(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract))
            {
                ((IModApi)Activator.CreateInstance(type)).InitMod(mod);
            }
            SdtdConsole.Instance.RegisterCommands(assembly);
        }
    }

    // As the game places a power source block: the block's placement rule first, then the block, its
    // tile entity and its panel in the power manager, switched on. Null when placement is refused.
    public static PowerSolarPanel PlaceTurbine(Block block, Vector3i pos)
    {
        World world = GameManager.Instance.World;
        BlockValue value = new BlockValue { type = block.blockID };
        if (!block.CanPlaceBlockAt(world, pos, value))
        {
            return null;
        }
        world.SetBlock(pos, value);
        PowerSolarPanel panel = new PowerSolarPanel { BlockID = block.blockID, Position = pos, TileEntity = new TileEntityPowerSource(pos), MaxOutput = 30, MaxPower = 30 };
        PowerManager.Instance.AddPowerItem(panel);
        panel.Switch(true);
        return panel;
    }

    // A light needing 10, wired under the parent with the wire tool.
    public static PowerConsumer Consumer(PowerItem parent, Vector3i pos)
    {
        PowerConsumer consumer = new PowerConsumer { Position = pos, RequiredPower = 10 };
        PowerManager.Instance.AddPowerItem(consumer);
        PowerManager.Instance.SetParent(consumer, parent);
        return consumer;
    }

    // The turbine's placeholder model (missing art): a Head holding the Rotor.
    public static Transform Model()
    {
        GameObject model = new GameObject("WindTurbine");
        GameObject head = new GameObject("Head");
        GameObject rotor = new GameObject("Rotor");
        head.transform.SetParent(model.transform);
        rotor.transform.SetParent(head.transform);
        return model.transform;
    }

    // The game shows the block's model.
    public static void Activate(Vector3i pos, Transform model)
    {
        World world = GameManager.Instance.World;
        BlockValue value = world.GetBlock(pos);
        value.Block.OnBlockEntityTransformAfterActivated(world, pos, value, new BlockEntityData { transform = model });
    }

    // Frames of a tenth of a second: the engine's step, then the game's power pass.
    public static void RunFrames(float seconds)
    {
        for (int i = Mathf.RoundToInt(seconds * 10.0f); i > 0; i--)
        {
            Time.Step(0.1f);
            PowerManager.Instance?.Update();
        }
    }
}
