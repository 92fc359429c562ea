/*
 * The jobs of shared/JOBS.md, run as the example host runs them: the patches applied once through
 * InitMod, then the stand-in game calling its own methods.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ZenvoMex;

// The game's singletons and the mod's tables are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test class shares this base, so its static constructor runs once for the whole run: the
/// patches are applied and the commands registered a single time. Each test then builds a fresh
/// world through Program.
/// </summary>
public abstract class GameTest
{
    /// <summary>
    /// The console text printed while InitMod ran, kept so a test can check the load message after
    /// the fact.
    /// </summary>
    protected static readonly string Loaded;
    /// <summary>
    /// The first block that the shipped config appends. The block tests expect it to be the
    /// turbine.
    /// </summary>
    protected static readonly Block Turbine;
    /// <summary>
    /// Hub and feeder both fall in chunk (0, 0) of the four that MakeWorld loads, so their light
    /// and biome reads find a chunk.
    /// </summary>
    protected static readonly Vector3i HubAt = new Vector3i(2, 10, 2);
    protected static readonly Vector3i FeederAt = new Vector3i(4, 10, 2);

    static GameTest()
    {
        // Capture keeps the load message out of the test output. The patches are in place before
        // any block is created or any world is built.
        Loaded = Capture(() => new ModApi().InitMod(new Mod { Name = "ZenvoMex" }));
        // The mod's assembly is already loaded as a test reference, so its commands are taken in
        // directly rather than through Program.LoadMod.
        SdtdConsole.Instance.RegisterCommands(typeof(ModApi).Assembly);
        // The config is read from the test's base directory, so it must be copied next to the test
        // assembly.
        Turbine = Block.LoadBlocks(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "blocks.xml"))[0];
    }

    /// <summary>
    /// Log.Out, Log.Warning and SdtdConsole.Output all write to Console, so swapping Console.Out
    /// catches all three. The finally restores the old writer even when the action throws.
    /// </summary>
    protected static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter text = new StringWriter();
        Console.SetOut(text);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return text.ToString();
    }

    // A world with the given wind and a hub under open sky.
    protected static PowerSolarPanel Hub(float wind)
    {
        // MakeWorld replaces the game, weather and power managers, so each test starts with an
        // empty power graph. Time.time and Block.list carry over between tests.
        Program.MakeWorld(wind);
        return Program.PlaceTurbine(Turbine, HubAt);
    }

    protected static PowerSolarPanel FeederUnder(PowerSolarPanel hub)
    {
        PowerSolarPanel feeder = Program.PlaceTurbine(Turbine, FeederAt);
        Assert.True(PowerManager.Instance.SetParent(feeder, hub));
        return feeder;
    }
}

public class LoadTests : GameTest
{
    [Fact]
    public void InitModPatchesTheSixPowerMethodsAndLogs()
    {
        // The methods the mod patches. An unpatched method has no patch info, so the test fails on
        // it too.
        MethodBase[] patched =
        {
            AccessTools.Method(typeof(PowerSource), "Update"),
            AccessTools.Method(typeof(PowerSolarPanel), "HandleSendPower"),
            AccessTools.Method(typeof(PowerItem), "HandlePowerReceived"),
            AccessTools.Method(typeof(PowerItem), "HandlePowerUpdate"),
            AccessTools.Method(typeof(PowerSource), "CanParent"),
            AccessTools.Method(typeof(TileEntityPowerSource), "CanHaveParent"),
        };
        foreach (MethodBase method in patched)
        {
            Assert.Contains("net.ixnolia.windturbine", Harmony.GetPatchInfo(method).Owners);
        }
        Assert.Contains("[ZenvoMex] loaded", Loaded);
    }
}

public class PowerTests : GameTest
{
    [Fact]
    public void LoneTurbineMakesWindPowerForItsChildren()
    {
        PowerSolarPanel hub = Hub(8.0f);
        PowerConsumer light = Program.Consumer(hub, new Vector3i(2, 9, 6));
        // Half a second is five frames of 0.1 s.
        string log = Capture(() => Program.RunFrames(0.5f));

        // 30 x Factor(8) = 18.75.
        Assert.Equal(19, hub.CurrentPower);
        Assert.True(light.IsPowered);
        // Of the 19 made, the one light took 10.
        Assert.Equal(10, hub.LastPowerUsed);
        Assert.True(hub.HasLight);
        // The sound is logged within these first frames, when the hub goes from no light to light.
        Assert.Contains("on/off sound at (2, 10, 2)", log);
    }

    [Fact]
    public void ChainPoolsItsOutputAndFeedsThroughTheFeeder()
    {
        PowerSolarPanel hub = Hub(8.0f);
        PowerSolarPanel feeder = FeederUnder(hub);
        PowerConsumer atHub = Program.Consumer(hub, new Vector3i(2, 9, 6));
        PowerConsumer atFeeder = Program.Consumer(feeder, new Vector3i(4, 9, 6));
        Program.RunFrames(0.5f);

        Wind.State state = Wind.StateOf(hub);
        // The pool is 19 from the hub plus 19 from the feeder. Used is two lights of 10.
        Assert.Equal(38, state.Pool);
        Assert.Equal(20, state.Used);
        Assert.True(atHub.IsPowered && atFeeder.IsPowered);
        // Each turbine's LastPowerUsed counts only what its own children took.
        Assert.Equal(10, hub.LastPowerUsed);
        Assert.Equal(10, feeder.LastPowerUsed);

        // Under a roof the hub makes nothing; the feeder's 19 keeps the chain lit and reaches the
        // feeder's consumer first.
        Program.Roof(HubAt + new Vector3i(0, 3, 0));
        // The frames run 2.5 s, not less, so that the next two-second sky read sees the roof.
        Program.RunFrames(2.5f);
        Assert.Equal(19, state.Pool);
        Assert.True(hub.HasLight);
        Assert.True(atFeeder.IsPowered);
        Assert.False(atHub.IsPowered);
        // After the feeder's consumer takes 10, the 9 left is below the hub light's 10, so the hub
        // hands out nothing.
        Assert.Equal(0, hub.LastPowerUsed);
        Assert.Equal(10, feeder.LastPowerUsed);
    }

    [Fact]
    public void OnlyTurbinesMayBeWiredUnderTurbines()
    {
        PowerSolarPanel hub = Hub(8.0f);
        FeederUnder(hub);
        Vector3i at = new Vector3i(6, 10, 2);
        // A plain panel with block id 0, not the turbine's, is refused in both directions.
        PowerSolarPanel solar = new PowerSolarPanel { Position = at, TileEntity = new TileEntityPowerSource(at) };

        Assert.False(PowerManager.Instance.SetParent(solar, hub));
        Assert.False(PowerManager.Instance.SetParent(hub, solar));
    }

    [Theory]
    [InlineData(0.0f, 8)] // the floor: 30 x 0.25 = 7.5, rounded to even
    [InlineData(30.0f, 30)] // capped at factor 1
    public void WindFactorHasAFloorAndACap(float wind, int making)
    {
        PowerSolarPanel hub = Hub(wind);
        Program.RunFrames(0.5f);
        Assert.Equal(making, hub.CurrentPower);
    }

    [Fact]
    public void UnknownWindKeepsTheLastFactor()
    {
        PowerSolarPanel hub = Hub(20.0f);
        Program.RunFrames(0.5f);
        // With no entry, FindBiomeWeather returns null for the biome.
        WeatherManager.Instance.biomeWeather.Clear();
        Program.RunFrames(2.5f);
        // 30 is the capped output that wind 20 gave before the weather was cleared.
        Assert.Equal(30, hub.CurrentPower);
    }

    [Fact]
    public void RoofTakesLoneHubDarkAndDisconnectsOnce()
    {
        PowerSolarPanel hub = Hub(8.0f);
        PowerConsumer light = Program.Consumer(hub, new Vector3i(2, 9, 6));
        Program.RunFrames(0.5f);
        Program.Roof(HubAt + new Vector3i(0, 3, 0));

        // The sky is read at most every two seconds.
        Program.RunFrames(0.5f);
        // No sky read has fallen in this half second yet, so output is unchanged.
        Assert.Equal(19, hub.CurrentPower);

        // Four seconds holds at least one sky read.
        string log = Capture(() => Program.RunFrames(4.0f));
        Assert.Equal(0, hub.CurrentPower);
        Assert.False(hub.HasLight);
        Assert.False(light.IsPowered);
        // Exactly one sound, for the change to dark.
        Assert.Single(Regex.Matches(log, "on/off sound"));

        // Later dark passes leave the children alone.
        light.IsPowered = true;
        Program.RunFrames(1.0f);
        Assert.True(light.IsPowered);
    }

    [Fact]
    public void SwitchedOffHubClearsEveryShareAndOffPassesThroughFeeder()
    {
        PowerSolarPanel hub = Hub(8.0f);
        PowerSolarPanel feeder = FeederUnder(hub);
        PowerConsumer atFeeder = Program.Consumer(feeder, new Vector3i(4, 9, 6));
        Program.RunFrames(0.5f);

        // Switch(false) clears bit 2 of the block's meta and calls HandleDisconnect, which tells
        // the children off.
        hub.Switch(false);
        Program.RunFrames(0.5f);
        Assert.Equal(0, hub.LastPowerUsed);
        Assert.Equal(0, feeder.LastPowerUsed);
        Assert.Equal(0, Wind.StateOf(hub).Pool);
        Assert.False(atFeeder.IsPowered);
    }

    [Fact]
    public void PlainSolarPanelKeepsTheGamesBehaviour()
    {
        Program.MakeWorld(8.0f);
        // No tile entity and sunLight set to 15 by hand, so this runs the stock solar path: full
        // MaxOutput under full light.
        PowerSolarPanel solar = new PowerSolarPanel { Position = HubAt, MaxOutput = 30, IsOn = true, sunLight = 15 };
        PowerManager.Instance.AddPowerItem(solar);
        PowerConsumer light = Program.Consumer(solar, new Vector3i(2, 9, 6));
        Program.RunFrames(0.1f);

        Assert.Equal(30, solar.CurrentPower);
        Assert.True(light.IsPowered);
        Assert.Equal(10, solar.LastPowerUsed);
    }
}

public class BlockTests : GameTest
{
    [Fact]
    public void ShippedBlockIsATurbineNeedingOpenSky()
    {
        BlockWindTurbine turbine = Assert.IsType<BlockWindTurbine>(Turbine);
        // Both values come from the block's properties in the config.
        Assert.Equal(160.0f, turbine.RotorSpeed);
        Assert.Equal(3, turbine.Height);

        World world = Program.MakeWorld(8.0f);
        // The roof sits three blocks above the feeder spot, where the top would be. The hub column
        // stays open.
        Program.Roof(FeederAt + new Vector3i(0, 3, 0));
        BlockValue value = new BlockValue { type = turbine.blockID };
        Assert.True(turbine.CanPlaceBlockAt(world, HubAt, value));
        Assert.False(turbine.CanPlaceBlockAt(world, FeederAt, value));
    }

    [Fact]
    public void RotorGetsOneSpinTurningWithTheWind()
    {
        Hub(8.0f);
        Transform model = Program.Model();
        Program.Activate(HubAt, model);
        // A second activation of the same model must not add a second spinner.
        Program.Activate(HubAt, model);
        Transform rotor = model.Find("Head").Find("Rotor");
        // GetComponentsInChildren searches the whole model depth first. Exactly one spinner must
        // exist, and it must sit on the Rotor.
        Assert.Same(rotor, Assert.Single(model.GetComponentsInChildren<RotorSpin>(true)).transform);

        // Eased up to 0.625 x 160 = 100 degrees a second.
        Program.RunFrames(6.0f);
        float before = rotor.localRotation.eulerAngles.z;
        Program.RunFrames(1.0f);
        // The rotor turns toward negative z, hence before minus after. The window allows one
        // degree either way.
        Assert.InRange(before - rotor.localRotation.eulerAngles.z, 99.0f, 101.0f);
    }

    [Fact]
    public void ModelWithoutRotorIsNamedInAWarning()
    {
        Hub(8.0f);
        GameObject model = new GameObject("Bare");
        // A model with no Rotor anywhere. The warning lists its direct children, comma-joined.
        new GameObject("Tower").transform.SetParent(model.transform);
        new GameObject("Blades").transform.SetParent(model.transform);

        string log = Capture(() => Program.Activate(HubAt, model.transform));
        Assert.Contains("WRN [ZenvoMex] no Rotor under Bare at (2, 10, 2); children: Tower,Blades", log);
    }

    [Fact]
    public void SwitchedOffTurbineEasesItsRotorToAStop()
    {
        PowerSolarPanel hub = Hub(8.0f);
        Transform model = Program.Model();
        Program.Activate(HubAt, model);
        Transform rotor = model.Find("Head").Find("Rotor");
        Program.RunFrames(6.0f);

        hub.Switch(false);
        Program.RunFrames(1.0f);
        // The first second after switching off is skipped, then the next four seconds must still
        // show some turn.
        float before = rotor.localRotation.eulerAngles.z;
        Program.RunFrames(4.0f);
        float stopped = rotor.localRotation.eulerAngles.z;
        Program.RunFrames(1.0f);
        Assert.InRange(before - stopped, 1.0f, 300.0f);
        // By then the rotor has stopped, and a further second changes nothing.
        Assert.Equal(stopped, rotor.localRotation.eulerAngles.z);
    }
}

public class ConsoleTests : GameTest
{
    [Fact]
    public void WindturbineListsEveryTurbine()
    {
        FeederUnder(Hub(8.0f));
        Program.RunFrames(0.5f);
        // Splitting on newlines with empties removed drops the trailing blank line.
        string[] lines = Capture(() => SdtdConsole.Instance.ExecuteSync("windturbine")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // One line per turbine, then the count line.
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("(2, 10, 2) height 3 biome pine_forest wind 8.0 factor 0.63 ", lines[0]);
        Assert.Contains(" making 19 ", lines[0]);
        // The hub's line reports the pooled 38, and used 0 since no consumers are wired.
        Assert.Contains(" hub of 2 supply 38 used 0 ", lines[0]);
        Assert.StartsWith("(4, 10, 2) height 3 ", lines[1]);
        Assert.Contains(" feeds hub (2, 10, 2) ", lines[1]);
        Assert.Equal("2 turbine(s)", lines[2].Trim());
    }

    [Fact]
    public void WindturbineWithoutPowerManagerSaysSo()
    {
        // Later tests call MakeWorld, which sets a new power manager again.
        PowerManager.Instance = null;
        Assert.StartsWith("No power manager here", Capture(() => SdtdConsole.Instance.ExecuteSync("windturbine")));
    }
}
