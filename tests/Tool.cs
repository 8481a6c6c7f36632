using System;
using System.Diagnostics;
using System.IO;

/// <summary>Starts a built tool under mono, pointed at the Steam client stand-in through a state file.</summary>
internal static class Tool
{
    public const string Account = "76561198000000001", Alice = "76561198000000002", Bob = "76561198000000003", Stranger = "76561198000000004";
    public static readonly string Out = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../out"));
    public static readonly string Dll = Path.Combine(Out, "steam_api64.dll");

    /// <summary>Writes a state file with the signed-in account, three contacts and the given lines.</summary>
    public static string State(string lines, string online = "1")
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("standin").FullName, "state.txt");
        File.WriteAllText(file, "running 1\naccount " + Account + "\nonline " + online + "\n"
            + "contact " + Alice + " 1 1 4x3:ff8800ff Alice Li\ncontact " + Bob + " 0 1 - Bob\ncontact " + Stranger + " 1 0 - Stranger\n" + lines);
        return file;
    }

    public static Process Start(string state, string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(Out, exe));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["STEAM_STANDIN_STATE"] = state;
        return Process.Start(info);
    }

    /// <summary>Sends input (closing stdin) unless it is null, and waits for the output and exit code.</summary>
    public static (string Output, int Exit) Finish(Process process, string input = null)
    {
        using (process)
        {
            if (input != null) { process.StandardInput.Write(input); process.StandardInput.Close(); }
            var output = process.StandardOutput.ReadToEndAsync();
            if (!output.Wait(60000)) { process.Kill(); throw new TimeoutException(); }
            process.WaitForExit();
            return (output.Result, process.ExitCode);
        }
    }

    public static (string Output, int Exit) Run(string state, string exe, string input, params string[] args)
    {
        return Finish(Start(state, exe, args), input);
    }

    /// <summary>Reads output lines until one contains the text, and returns that line.</summary>
    public static string WaitFor(Process process, string text)
    {
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null)
            if (line.Contains(text)) return line;
        throw new Exception("no line with " + text);
    }
}
