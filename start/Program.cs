using System;

// The start: plays the engine's part and boots the game (README.md, "The start").
public static class Program
{
    public static int Main(string[] args)
    {
        Console.WriteLine("start: waits for the engine stand-in and the game's own classes");
        return 0;
    }
}
