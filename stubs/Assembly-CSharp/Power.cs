/*
 * Stand-in of the host game's power system, not the game: a plain replacement with only what the mod
 * and the example call, so that the mod builds and runs here. The six methods the mod patches are
 * virtual and declared where it patches them.
 */
using System.Collections.Generic;

public interface IPowered
{
}

public class TileEntityPowerSource : IPowered
{
    private readonly Vector3i position;

    public TileEntityPowerSource(Vector3i position)
    {
        this.position = position;
    }

    public Vector3i ToWorldPos()
    {
        return position;
    }

    // A power source's tile entity takes no parent.
    public virtual bool CanHaveParent(IPowered powered)
    {
        return false;
    }
}

public class PowerItem
{
    public int BlockID;
    public Vector3i Position;
    public IPowered TileEntity;
    public PowerItem Parent;
    public readonly List<PowerItem> Children = new List<PowerItem>();
    public bool hasChangesLocal;

    // Any item but a power source takes a parent.
    public virtual bool CanParent(PowerItem newParent)
    {
        return true;
    }

    public virtual void HandlePowerReceived(ref ushort power)
    {
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].HandlePowerReceived(ref power);
        }
    }

    public virtual void HandlePowerUpdate(bool isOn)
    {
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].HandlePowerUpdate(isOn);
        }
    }

    public void SendHasLocalChangesToRoot()
    {
        for (PowerItem item = this; item != null; item = item.Parent)
        {
            item.hasChangesLocal = true;
        }
    }
}

// The host's light or machine: powered while it gets its RequiredPower.
public class PowerConsumer : PowerItem
{
    public ushort RequiredPower;
    public bool IsPowered;

    public override void HandlePowerReceived(ref ushort power)
    {
        IsPowered = power >= RequiredPower;
        if (IsPowered)
        {
            power -= RequiredPower;
        }
    }

    public override void HandlePowerUpdate(bool isOn)
    {
        if (!isOn)
        {
            IsPowered = false;
        }
    }
}

public class PowerSource : PowerItem
{
    public bool IsOn;
    public bool HasLight;
    public ushort MaxOutput;
    public ushort MaxPower;
    public ushort CurrentPower;
    public ushort LastPowerUsed;

    public override bool CanParent(PowerItem newParent)
    {
        return false;
    }

    // Runs on every power pass, on or off; local changes are flagged for one pass.
    public virtual void Update()
    {
        HandleSendPower();
        hasChangesLocal = false;
    }

    // Hands the current power to the children and records what they took.
    public virtual void HandleSendPower()
    {
        ushort power = IsOn ? CurrentPower : (ushort)0;
        ushort sent = power;
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].HandlePowerReceived(ref power);
        }
        LastPowerUsed = (ushort)(sent - power);
    }

    public void HandleOnOffSound()
    {
        Log.Out($"on/off sound at {Position}");
    }

    public void HandleDisconnect()
    {
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].HandlePowerUpdate(false);
        }
    }

    // The host's on/off switch: bit 2 of the block's meta is the on state, and switching off tells
    // the children off.
    public void Switch(bool on)
    {
        IsOn = on;
        World world = GameManager.Instance.World;
        BlockValue value = world.GetBlock(Position);
        value.meta = (byte)(on ? value.meta | 2 : value.meta & ~2);
        world.SetBlock(Position, value);
        if (!on)
        {
            HandleDisconnect();
        }
    }
}

public class PowerSolarPanel : PowerSource
{
    public byte sunLight;
    public float lightUpdateTime;

    // Full output under full sky light, none otherwise, then sent as any source sends.
    public override void HandleSendPower()
    {
        CurrentPower = sunLight == 15 ? MaxOutput : (ushort)0;
        base.HandleSendPower();
    }
}

public class PowerManager
{
    // Null where the game has no power manager.
    public static PowerManager Instance;

    public readonly Dictionary<Vector3i, PowerItem> PowerItemDictionary = new Dictionary<Vector3i, PowerItem>();

    public void AddPowerItem(PowerItem item)
    {
        PowerItemDictionary[item.Position] = item;
    }

    // One power pass: every source updates, feeders included.
    public void Update()
    {
        foreach (PowerItem item in PowerItemDictionary.Values)
        {
            (item as PowerSource)?.Update();
        }
    }

    // The wire tool: both the item and, for a source, its tile entity must accept the parent.
    public bool SetParent(PowerItem child, PowerItem parent)
    {
        if (!child.CanParent(parent) || (child.TileEntity is TileEntityPowerSource tileEntity && !tileEntity.CanHaveParent(parent.TileEntity)))
        {
            return false;
        }
        child.Parent = parent;
        parent.Children.Add(child);
        parent.SendHasLocalChangesToRoot();
        return true;
    }
}
