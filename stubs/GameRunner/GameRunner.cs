// Stand-in for GameMaker's game runner (the DELTARUNE/Soul Chain game engine), which is not on this machine.
// A test release packs it as castle-town's "SOUL CHAIN - CASTLE TOWN.exe"; the installer copies it to
// <game>/SoulChain/runtime/DELTARUNE.exe, which the launcher starts.
// Each run overwrites "soulchain-runner.txt" next to its own exe (UTF-8) with one line per item:
//   cwd <working directory>
//   arg <argument>              (each command-line argument, in order)
//   env <NAME>=<value>          (each SOULCHAIN_* and Steam* environment variable, sorted by name)
// and exits 0.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;

internal static class GameRunner
{
    private static int Main(string[] args)
    {
        var lines = new StringBuilder();
        lines.Append("cwd ").Append(Environment.CurrentDirectory).Append('\n');
        foreach (string arg in args) lines.Append("arg ").Append(arg).Append('\n');
        foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().OrderBy(entry => (string)entry.Key, StringComparer.Ordinal))
        {
            string name = (string)variable.Key;
            if (name.StartsWith("SOULCHAIN_", StringComparison.Ordinal) || name.StartsWith("Steam", StringComparison.Ordinal))
                lines.Append("env ").Append(name).Append('=').Append(variable.Value).Append('\n');
        }
        string output = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "soulchain-runner.txt");
        File.WriteAllText(output, lines.ToString(), new UTF8Encoding(false));
        return 0;
    }
}
