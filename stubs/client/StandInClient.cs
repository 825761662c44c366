// Stand-in game client (the real clients can't be had here). start-server.sh compiles it with
// Mono's mcs and packs it into both client packages as the client's exe. When started it appends
// one line with its own path to started.log beside itself, then exits.
using System;
using System.IO;
using System.Reflection;

internal static class StandInClient
{
    private static void Main()
    {
        string exe = Assembly.GetExecutingAssembly().Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "started.log"), exe + Environment.NewLine);
    }
}
