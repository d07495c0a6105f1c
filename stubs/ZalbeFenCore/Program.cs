// Stand-in for ZalbeFenCore.exe, the game engine that the launcher starts: the engine itself is
// not part of this project. It prints its working directory and then each argument it got, one a
// line, so a run shows what the launcher handed on.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine(Directory.GetCurrentDirectory());
        foreach (string arg in args)
        {
            Console.WriteLine(arg);
        }
    }
}
