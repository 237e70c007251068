// Stand-in for the game's Game.exe (not the game): it only records, in its
// working folder, that it was started. Compiled by make_release.py with mcs.
using System;
using System.IO;

internal static class Game
{
    private static void Main()
    {
        File.WriteAllText("game-started.txt", "Game.exe démarré le " + DateTime.Now.ToString("s") + "\n");
    }
}
