// Stand-in for Jotunn's ConsoleCommand: a command the game console runs by its Name.
namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public virtual bool IsCheat
        {
            get { return false; }
        }

        public abstract void Run(string[] args);
    }
}
