/*
 * Stand-in of the host game's mod interface, log and console, not the game: a plain replacement with
 * only what the mod and the example call, so that the mod builds and runs here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Name;
}

public static class Log
{
    public static void Out(string message)
    {
        Console.WriteLine(message);
    }

    public static void Warning(string message)
    {
        Console.WriteLine("WRN " + message);
    }
}

public struct CommandSenderInfo
{
}

public abstract class ConsoleCmdAbstract
{
    public abstract string[] getCommands();

    public abstract string getDescription();

    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

public class SdtdConsole
{
    public static readonly SdtdConsole Instance = new SdtdConsole();

    private readonly List<ConsoleCmdAbstract> commands = new List<ConsoleCmdAbstract>();

    public void Output(string line)
    {
        Console.WriteLine(line);
    }

    // Takes in the console commands of a loaded mod's assembly.
    public void RegisterCommands(Assembly assembly)
    {
        foreach (Type type in assembly.GetTypes().Where(t => typeof(ConsoleCmdAbstract).IsAssignableFrom(t) && !t.IsAbstract))
        {
            commands.Add((ConsoleCmdAbstract)Activator.CreateInstance(type));
        }
    }

    // A typed line: its first word names the command, the rest are its parameters.
    public void ExecuteSync(string line)
    {
        List<string> words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count == 0)
        {
            return;
        }
        ConsoleCmdAbstract command = commands.FirstOrDefault(c => c.getCommands().Contains(words[0]));
        if (command == null)
        {
            Output($"Unknown command {words[0]}");
            return;
        }
        command.Execute(words.GetRange(1, words.Count - 1), new CommandSenderInfo());
    }
}
