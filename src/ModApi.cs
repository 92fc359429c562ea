/*
 * Turns solar-panel power sources whose block is a wind turbine into wind-driven generators, using
 * Harmony prefixes and postfixes on the game's power classes. A turbine whose parent is not a
 * turbine acts as the hub. On each send pass the hub refreshes its own sky light and wind, gathers
 * every turbine chained beneath it, sums their outputs and feeds the total to its children.
 * Feeders are turbines parented to turbines: they only refresh their readings and pass received
 * power and on/off updates straight through to their children. Per-panel figures live in a weak
 * table keyed by panel, and a console command prints them.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZenvoMex
{
    public class ModApi : IModApi
    {
        public void InitMod(Mod _modInstance)
        {
            // PatchAll applies every class in this assembly marked with HarmonyPatch, so the power
            // patches below take effect once the mod is initialised.
            new Harmony("net.ixnolia.windturbine").PatchAll(typeof(ModApi).Assembly);
            Log.Out("[ZenvoMex] loaded");
        }
    }

    public static class Wind
    {
        /// <summary>
        /// Factor runs from Floor at or below CutIn wind up to 1 at FullAt and above, rising
        /// linearly in between.
        /// </summary>
        public const float Floor = 0.25f;
        public const float CutIn = 1.0f;
        public const float FullAt = 15.0f;

        // The weather's wind for the biome at this position. Negative means unknown.
        public static float At(Vector3i pos)
        {
            World world = GameManager.Instance?.World;
            WeatherManager weather = WeatherManager.Instance;
            if (world == null || weather == null)
            {
                return -1.0f;
            }

            // Falls back to GetBiomeInWorld when GetBiome gives no biome; with neither, or with no
            // weather for that biome id, the result is -1.
            BiomeDefinition biome = world.GetBiome(pos.x, pos.z) ?? world.GetBiomeInWorld(pos.x, pos.z);
            WeatherManager.BiomeWeather local = biome == null ? null : weather.FindBiomeWeather(biome.m_Id);
            return local == null ? -1.0f : local.Wind();
        }

        public static float Factor(float wind)
        {
            // Example: wind 8 gives (8 - 1) / 14 = 0.5, so 0.25 + 0.75 * 0.5 = 0.625; any wind at
            // or below 1 gives 0.25, and any at or above 15 gives 1.
            return Floor + (1.0f - Floor) * Mathf.Clamp01((wind - CutIn) / (FullAt - CutIn));
        }

        // Per panel: its wind factor, and for a hub the size of its chain, what it made and what was drawn.
        public class State
        {
            /// <summary>
            /// A panel not yet checked starts at the calm factor and counts as a chain of one.
            /// </summary>
            public float Factor = Floor;
            public int Members = 1;
            public int Pool;
            public int Used;
        }

        /// <summary>
        /// Entries are created on first lookup and go away with their panel, so nothing has to
        /// remove them when a turbine is destroyed.
        /// </summary>
        private static readonly ConditionalWeakTable<PowerSolarPanel, State> states
            = new ConditionalWeakTable<PowerSolarPanel, State>();

        /// <summary>
        /// Scratch list refilled by Collect on each hub pass and read by ShareOut, so ShareOut
        /// always works on the chain gathered just before it.
        /// </summary>
        private static readonly List<PowerSolarPanel> group
            = new List<PowerSolarPanel>();

        public static State StateOf(PowerSolarPanel panel)
        {
            return states.GetOrCreateValue(panel);
        }

        public static float FactorOf(PowerSolarPanel panel)
        {
            return StateOf(panel).Factor;
        }

        public static BlockWindTurbine TurbineOf(PowerItem item)
        {
            if (item == null)
            {
                return null;
            }
            int id = item.BlockID;
            // Ids past the end of the block list, or blocks of another type, give null, so such
            // items are treated as ordinary power sources.
            return id < Block.list.Length ? Block.list[id] as BlockWindTurbine : null;
        }

        public static bool IsTurbine(PowerItem item)
        {
            return item is PowerSolarPanel && TurbineOf(item) != null;
        }

        public static bool IsFeeder(PowerItem item)
        {
            // A turbine whose parent is also a turbine is a feeder; a turbine with any other
            // parent, or with none, is a hub.
            return IsTurbine(item) && IsTurbine(item.Parent);
        }

        public static PowerSolarPanel HubOf(PowerSolarPanel panel)
        {
            PowerSolarPanel hub = panel;
            // Climbs while the parent is a turbine, so the topmost turbine of the chain is
            // returned; a hub returns itself.
            while (hub.Parent is PowerSolarPanel parent && IsTurbine(parent))
            {
                hub = parent;
            }
            return hub;
        }

        /// <summary>
        /// Example: MaxOutput 30 at factor 0.625 gives 18.75, rounded to 19; a switched-off panel,
        /// or one with sun light below 15, gives 0.
        /// </summary>
        public static int Output(PowerSolarPanel panel)
        {
            // Only a turbine that is on and has full sky light above it makes power.
            return panel.IsOn && panel.sunLight == 15 ? Mathf.RoundToInt(panel.MaxOutput * StateOf(panel).Factor) : 0;
        }

        // At most every two seconds: reads the sky light above the turbine and the wind, and updates the
        // panel's current power.
        private static void Check(PowerSolarPanel panel)
        {
            // Returns until lightUpdateTime has passed, so sky and wind are read at most once
            // every two seconds per panel, and CurrentPower is also left unchanged in between.
            if (!(Time.time > panel.lightUpdateTime))
            {
                return;
            }
            panel.lightUpdateTime = Time.time + 2.0f;

            BlockWindTurbine turbine = TurbineOf(panel);
            State state = StateOf(panel);
            World world = GameManager.Instance?.World;

            if (panel.TileEntity != null && world != null && turbine != null)
            {
                Vector3i above = panel.Position + new Vector3i(0, turbine.Height, 0);
                if (above.y > 255)
                {
                    // Above the top of the world nothing can block the sky.
                    panel.sunLight = 15;
                }
                else if (world.GetChunkFromWorldPos(above) is Chunk chunk)
                {
                    // When the chunk above is not loaded, sunLight keeps its last value.
                    panel.sunLight = chunk.GetLight(World.toBlockXZ(above.x), above.y, World.toBlockXZ(above.z), Chunk.LIGHT_TYPE.SUN);
                }
            }

            float wind = At(panel.Position);
            // An unknown (negative) wind leaves the previous factor in place rather than dropping
            // to calm.
            if (wind >= 0.0f)
            {
                state.Factor = Factor(wind);
            }
            panel.CurrentPower = (ushort)Output(panel);
        }

        private static void Collect(PowerSolarPanel panel, List<PowerSolarPanel> into)
        {
            // Adds the panel before its turbine children, recursing depth first; children that are
            // not turbines are left out and get their power through the hub's send loop and Relay
            // instead.
            into.Add(panel);
            for (int i = 0; i < panel.Children.Count; i++)
            {
                if (panel.Children[i] is PowerSolarPanel child && IsTurbine(child))
                {
                    Collect(child, into);
                }
            }
        }

        // The hub pools the output of every turbine chained below it and hands it to its children.
        public static void HubSendPower(PowerSolarPanel hub)
        {
            State state = StateOf(hub);

            if (!hub.IsOn)
            {
                // Clears the LastPowerUsed of every chain member once when the hub turns off; the
                // zeroed pool and used values then keep later passes from doing it again.
                if (state.Pool != 0 || state.Used != 0)
                {
                    group.Clear();
                    Collect(hub, group);
                    ShareOut(0, 0);
                }
                state.Pool = 0;
                state.Used = 0;
                return;
            }

            // The hub refreshes its own readings here, while each feeder refreshes itself through
            // FeederUpdate, so the outputs summed below come from each panel's latest check.
            Check(hub);

            // The whole chain, read fresh every pass.
            group.Clear();
            Collect(hub, group);

            int making = 0;
            for (int i = 0; i < group.Count; i++)
            {
                making += Output(group[i]);
            }
            // Capped at the ushort maximum so the later cast to ushort cannot wrap.
            making = Mathf.Min(making, ushort.MaxValue);

            // Kept so that a change in the pooled output, or a drop to zero, can be detected
            // below.
            int previous = state.Pool;
            state.Pool = making;
            state.Members = group.Count;

            bool lit = making > 0;
            bool wasLit = hub.HasLight;
            for (int i = 0; i < group.Count; i++)
            {
                // Every member shows the same lit state; the on/off sound plays only from the hub,
                // and only when that state flips.
                group[i].HasLight = lit;
            }
            if (lit != wasLit)
            {
                hub.HandleOnOffSound();
            }

            if (!lit)
            {
                // The hub disconnects only on the pass where output fell to zero, not on every
                // dark pass.
                if (previous > 0 || wasLit)
                {
                    hub.HandleDisconnect();
                }
                ShareOut(0, 0);
                state.Used = 0;
                return;
            }

            // Only when the pooled output changed.
            if (making != previous)
            {
                hub.SendHasLocalChangesToRoot();
            }

            // Power is handed out only while the hub has local changes flagged; otherwise the
            // previous pass's shares stand.
            if (!hub.hasChangesLocal)
            {
                return;
            }

            ushort power = (ushort)making;
            for (int i = 0; i < hub.Children.Count; i++)
            {
                // Each child takes what it draws from the same power value, so what remains after
                // the loop is the unused part.
                hub.Children[i].HandlePowerReceived(ref power);
            }
            // Example: a pool of 40 with 25 left after the children gives Used 15.
            state.Used = making - power;
            ShareOut(state.Used, making);
        }

        // Each panel reports the share of what was drawn that its own output represents.
        private static void ShareOut(int used, int pool)
        {
            for (int i = 0; i < group.Count; i++)
            {
                PowerSolarPanel panel = group[i];
                // Example: 15 used of a 40 pool gives a panel making 10 a share of 15 * 10 / 40 =
                // 3.75, rounded to 4; because of rounding, the shares need not add up exactly to
                // used.
                panel.LastPowerUsed = pool <= 0 ? (ushort)0 : (ushort)Mathf.RoundToInt(used * (float)Output(panel) / pool);
            }
        }

        // A feeder only refreshes its own readings; its output is pooled and sent by the hub.
        public static void FeederUpdate(PowerSolarPanel feeder)
        {
            Check(feeder);
            if (!feeder.IsOn)
            {
                // Only an off feeder's share is zeroed here; an on feeder's share is set by its
                // hub's ShareOut.
                feeder.LastPowerUsed = 0;
            }
            // Clearing hasChangesLocal keeps the feeder from sending on its own, so its output
            // reaches consumers only through the hub's pool.
            feeder.hasChangesLocal = false;
        }

        /// <summary>
        /// Passes the same ref value down, so whatever a feeder's children draw is taken from the
        /// hub's remaining pool, and anything left goes back to the hub's loop.
        /// </summary>
        public static void Relay(PowerItem feeder, ref ushort power)
        {
            for (int i = 0; i < feeder.Children.Count; i++)
            {
                feeder.Children[i].HandlePowerReceived(ref power);
            }
        }
    }

    [HarmonyPatch(typeof(PowerSource), "Update")]
    public static class Patch_Update
    {
        public static bool Prefix(PowerSource __instance)
        {
            // Non-feeders run the original Update; returning false skips it for feeders, which
            // must not act as independent sources.
            if (!(__instance is PowerSolarPanel feeder) || !Wind.IsFeeder(feeder))
            {
                return true;
            }
            Wind.FeederUpdate(feeder);
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerSolarPanel), "HandleSendPower")]
    public static class Patch_HandleSendPower
    {
        public static bool Prefix(PowerSolarPanel __instance)
        {
            // Both hubs and feeders skip the original send; a feeder that gets here only refreshes
            // its readings.
            if (!Wind.IsTurbine(__instance))
            {
                return true;
            }
            if (Wind.IsFeeder(__instance))
            {
                Wind.FeederUpdate(__instance);
            }
            else
            {
                Wind.HubSendPower(__instance);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerItem), "HandlePowerReceived")]
    public static class Patch_HandlePowerReceived
    {
        public static bool Prefix(PowerItem __instance, ref ushort power)
        {
            // A feeder does not consume power itself; it forwards the amount to its children and
            // skips the original handler.
            if (!Wind.IsFeeder(__instance))
            {
                return true;
            }
            Wind.Relay(__instance, ref power);
            return false;
        }
    }

    [HarmonyPatch(typeof(PowerItem), "HandlePowerUpdate")]
    public static class Patch_HandlePowerUpdate
    {
        public static bool Prefix(PowerItem __instance, bool isOn)
        {
            if (!Wind.IsFeeder(__instance))
            {
                return true;
            }
            // On/off changes pass through a feeder to its children instead of stopping at it.
            for (int i = 0; i < __instance.Children.Count; i++)
            {
                __instance.Children[i].HandlePowerUpdate(isOn);
            }
            return false;
        }
    }

    // Lets a wind turbine's tile entity take another wind turbine's tile entity as its child.
    [HarmonyPatch(typeof(TileEntityPowerSource), nameof(TileEntityPowerSource.CanHaveParent))]
    public static class Patch_CanHaveParent
    {
        public static void Postfix(TileEntityPowerSource __instance, IPowered powered, ref bool __result)
        {
            // The postfix only widens the base answer: a true result is kept as it is, and false
            // becomes true only when both tile entities sit on turbine blocks.
            if (__result)
            {
                return;
            }
            if (!(powered is TileEntityPowerSource proposed))
            {
                return;
            }
            World world = GameManager.Instance?.World;
            if (world == null)
            {
                return;
            }
            __result = world.GetBlock(__instance.ToWorldPos()).Block is BlockWindTurbine &&
                       world.GetBlock(proposed.ToWorldPos()).Block is BlockWindTurbine;
        }
    }

    // A turbine may always be parented to another turbine; otherwise the base rules stand.
    [HarmonyPatch(typeof(PowerSource), nameof(PowerSource.CanParent))]
    public static class Patch_CanParent
    {
        public static void Postfix(PowerSource __instance, PowerItem newParent, ref bool __result)
        {
            if (!__result && Wind.IsTurbine(__instance) && Wind.IsTurbine(newParent))
            {
                __result = true;
            }
        }
    }

    // A solar panel block that needs open sky above its top and sets up the spinning rotor.
    public class BlockWindTurbine : BlockSolarPanel
    {
        // Degrees a second at full wind.
        public float RotorSpeed = 320.0f;

        // The block's height, taken from its multi-block size.
        public int Height
        {
            get
            {
                // Example: a multi-block three blocks tall gives 3, so the sky is read three
                // blocks above the base position; a single block gives 1.
                return isMultiBlock && multiBlockPos != null ? multiBlockPos.dim.y : 1;
            }
        }

        public override void Init()
        {
            base.Init();
            // A RotorSpeed property in the block's definition overrides the default of 320.
            if (Properties.Values.ContainsKey("RotorSpeed"))
            {
                RotorSpeed = StringParsers.ParseFloat(Properties.Values["RotorSpeed"]);
            }
        }

        public override bool CanPlaceBlockAt(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, bool _bOmitCollideCheck = false)
        {
            if (!base.CanPlaceBlockAt(_world, _blockPos, _blockValue, _bOmitCollideCheck))
            {
                return false;
            }
            // Requires full sky light just above the block.
            ChunkCluster chunkCluster = _world.ChunkCache;
            // When there is no chunk cache to read light from, placement is allowed.
            return chunkCluster == null || chunkCluster.GetLight(_blockPos + new Vector3i(0, Height, 0), Chunk.LIGHT_TYPE.SUN) >= 15;
        }

        public override void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd)
        {
            base.OnBlockEntityTransformAfterActivated(_world, _blockPos, _blockValue, _ebcd);
            if (_ebcd?.transform == null)
            {
                return;
            }
            // A direct child named Rotor first, else the first one anywhere below.
            Transform rotor = _ebcd.transform.Find("Rotor");
            if (rotor == null)
            {
                // The true argument includes inactive objects, and the search also covers the root
                // transform itself.
                foreach (Transform t in _ebcd.transform.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "Rotor")
                    {
                        rotor = t;
                        break;
                    }
                }
            }
            if (rotor == null)
            {
                // Names the direct children so that a model without a Rotor can be diagnosed from
                // the log; the turbine still makes power, only without a spinning rotor.
                Log.Warning($"[ZenvoMex] no Rotor under {_ebcd.transform.name} at {_blockPos}; children: {string.Join(",", Children(_ebcd.transform))}");
                return;
            }

            // An existing RotorSpin is reused, so repeated activation only updates its position
            // and speed instead of stacking components.
            RotorSpin spin = rotor.GetComponent<RotorSpin>() ?? rotor.gameObject.AddComponent<RotorSpin>();
            spin.BlockPos = _blockPos;
            spin.MaxSpeed = RotorSpeed;
        }

        private static IEnumerable<string> Children(Transform t)
        {
            foreach (Transform c in t)
            {
                yield return c.name;
            }
        }
    }

    // Lists every turbine with its sky light, wind, factor, output and chain state. Needs the power
    // manager, so it is run on the server.
    public class ConsoleCmdWindTurbine : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new[] { "windturbine" };
        }

        public override string getDescription()
        {
            return "ZenvoMex: list turbines with sky light, wind and output";
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            PowerManager manager = PowerManager.Instance;
            if (manager == null)
            {
                SdtdConsole.Instance.Output("No power manager here (run it on the server).");
                return;
            }

            int count = 0;
            foreach (PowerItem item in manager.PowerItemDictionary.Values)
            {
                // Only solar panels standing on turbine blocks are listed and counted.
                if (!(item is PowerSolarPanel panel) || !(Wind.TurbineOf(panel) is BlockWindTurbine turbine))
                {
                    continue;
                }
                count++;

                float wind = Wind.At(panel.Position);
                World world = GameManager.Instance.World;
                Vector3i above = panel.Position + new Vector3i(0, turbine.Height, 0);
                // Gives -1 when the chunk above is not loaded.
                int skyAbove = world.GetChunkFromWorldPos(above) is Chunk chunk
                    ? chunk.GetLight(World.toBlockXZ(above.x), above.y, World.toBlockXZ(above.z), Chunk.LIGHT_TYPE.SUN)
                    : -1;
                BiomeDefinition biome = world.GetBiome(panel.Position.x, panel.Position.z);

                Wind.State state = Wind.StateOf(panel);
                // A feeder prints its hub's position; a hub prints the chain size, pool and used
                // amount from its last pass.
                string status = Wind.IsFeeder(panel)
                    ? $"feeds hub {Wind.HubOf(panel).Position}"
                    : $"hub of {state.Members} supply {state.Pool} used {state.Used}";

                SdtdConsole.Instance.Output(
                    $"{panel.Position} height {turbine.Height} biome {biome?.m_sBiomeName} wind {wind:0.0} factor {Wind.FactorOf(panel):0.00} " +
                    $"sunLight {panel.sunLight} skyAbove({above}) {skyAbove} on {panel.IsOn} hasLight {panel.HasLight} " +
                    $"making {Wind.Output(panel)} max {panel.MaxOutput}/{panel.MaxPower} used {panel.LastPowerUsed} {status} children {panel.Children.Count} te {panel.TileEntity != null}");
            }
            SdtdConsole.Instance.Output($"{count} turbine(s)");
        }
    }
}
