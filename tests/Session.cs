using System.Diagnostics;

/// Runs the example as its own process in a folder, with the commands on standard input.
public class Session
{
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;

    public string ConfigText => File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "xyz.norvivio.comfortcalc.cfg"));

    public string Run(params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start);
        process.StandardInput.Write(string.Join("\n", commands) + "\n");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    public static string[] Lines(string output, string start)
    {
        return output.Split('\n').Where(l => l.StartsWith(start)).ToArray();
    }

    /// The first column of each label below the list's header, of one colour if given.
    public static string[] Rows(string output, string colour = "")
    {
        return Lines(output, "label").Where(l => l.Contains(colour) && !l.Contains(": Piece Name"))
            .Select(l => l.Substring(l.IndexOf(": ") + 2).Split('\t')[0].Trim()).ToArray();
    }
}
