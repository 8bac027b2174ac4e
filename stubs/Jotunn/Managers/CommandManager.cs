// Stand-in for Jotunn's CommandManager: registers console commands with the game's console.
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>
        /// Makes the game console run cmd when a typed line starts with its Name.
        /// </summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            Terminal.commands[cmd.Name] = args => cmd.Run(args);
        }
    }
}
