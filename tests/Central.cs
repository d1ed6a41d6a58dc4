using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Ble.WinRt.Tests;

/// <summary>
/// The built program started as a host app starts it, with its own air file for the stand-in.
/// Every wait has a timeout, so a broken job fails instead of hanging.
/// </summary>
internal sealed class Central : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private readonly string air = Path.GetTempFileName();
    private readonly Process process;
    private readonly BlockingCollection<string> errors = new();

    public Central(string radio = "on")
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Ble.WinRt.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["BLE_STUB_AIR"] = air;
        start.Environment["BLE_STUB_RADIO"] = radio;
        process = Process.Start(start)!;
        process.ErrorDataReceived += (_, line) =>
        {
            if (line.Data is not null)
            {
                errors.Add(line.Data);
            }
        };
        process.BeginErrorReadLine();
    }

    public void Air(string line) => File.AppendAllText(air, line + "\n");

    public void Command(string line) => process.StandardInput.WriteLine(line);

    public void EndInput() => process.StandardInput.Close();

    /// <summary>
    /// The next event line, or null once the program has closed its output.
    /// </summary>
    public string? Next() =>
        process.StandardOutput.ReadLineAsync().WaitAsync(Timeout).GetAwaiter().GetResult();

    /// <summary>
    /// The next line that the stand-in's peers wrote to standard error.
    /// </summary>
    public string? Received() => errors.TryTake(out var line, Timeout) ? line : null;

    /// <summary>
    /// Reads a peer event with the given state and gives its id.
    /// </summary>
    public string Peer(bool connected, int mtu)
    {
        string? line = Next();
        var match = Regex.Match(
            line ?? "",
            $$"""^\{"event":"peer","id":"([0-9A-F]{32})","connected":{{(connected ? "true" : "false")}},"mtu":{{mtu}}\}$""");
        Assert.True(match.Success, line);
        return match.Groups[1].Value;
    }

    public int Exit()
    {
        Assert.True(process.WaitForExit(Timeout), "the program did not exit");
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill();
        }
        process.Dispose();
        File.Delete(air);
    }
}
