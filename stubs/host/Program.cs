// The game stand-in program: builds the world, loads the plug-ins beside it as the mod loader
// does, then runs one command a line from standard input (see README.md).
using System;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            var world = new World(AppContext.BaseDirectory);
            string line;
            while ((line = System.Console.ReadLine()) != null)
                System.Console.Write(world.Run(line));
        }
    }
}
