/*
 * Starts the built program as a child process with the given arguments and checks what it prints
 * and its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Elledex.Tests;

public class ProgramTests
{
    static string RunProgram(string args, out int exitCode)
    {
        var exe = Path.Combine(Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location), "Elledex.Win.exe");
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { RedirectStandardOutput = true, UseShellExecute = false };
        using var p = Process.Start(psi);
        // Output is read to the end before WaitForExit, so the child cannot stall on a full output
        // pipe.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        exitCode = p.ExitCode;
        return output;
    }

    [Fact]
    public void HelpPrintsUsageAndExitsWithZero()
    {
        var output = RunProgram("--help", out var exitCode);
        Assert.Equal(0, exitCode);
        Assert.Contains("Elledex.Win.exe --updateDatabase [--forceUpdate --silent]", output);
        Assert.Contains("-Connection:", output);
    }
}
