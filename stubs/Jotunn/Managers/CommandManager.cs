// Stand-in for Jotunn: registers mod console commands with the game's Terminal
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager s_instance;
        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance
        {
            get { return s_instance ?? (s_instance = new CommandManager()); }
        }

        // The game's command is created at once; Run gets the line's words after the command word.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (string.IsNullOrEmpty(cmd.Name) || cmd.Name.Contains(" "))
            {
                Logger.LogWarning("Cannot have command name with space or empty name: '" + cmd.Name + "'");
                return;
            }
            if (_commands.Any(c => string.Equals(c.Name, cmd.Name, System.StringComparison.OrdinalIgnoreCase)))
            {
                Logger.LogWarning("Console command with name " + cmd.Name + " already exists");
                return;
            }
            _commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()),
                cmd.IsCheat, cmd.IsNetwork, cmd.OnlyServer, cmd.IsSecret);
        }
    }
}
