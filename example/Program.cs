// The start: builds the level, loads the plug-in, then runs one line of standard input as frames and prints what happened.
using System;

public static class Program
{
    public static void Main()
    {
        var host = new Host();
        Console.Write(host.Report());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.TrimStart().StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            host.Run(line);
            Console.Write(host.Report());
        }
    }
}
