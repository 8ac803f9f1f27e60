// Starts the plug-in as the mod loader and the game would, then reads one command a line from
// standard input until "quit" or the end of input, printing what the player would see after each.
using System;

var world = GameWorld.Start();
world.Screen().ForEach(Console.WriteLine);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    try { world.Run(line.Trim()); }
    catch (Exception error) when (error is FormatException || error is ArgumentException || error is IndexOutOfRangeException)
    {
        Console.WriteLine("Unknown command: " + line.Trim());
    }
    world.Screen().ForEach(Console.WriteLine);
}
