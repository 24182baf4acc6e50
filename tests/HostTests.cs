/*
 * Runs WarehouseHost.exe under mono as a separate process and checks its exit codes, its standard
 * output and the phase it records in native-status.json. Each test writes a settings file, and
 * sometimes a Python child script, into a fresh temporary data folder. XDG_DATA_HOME points the
 * host at that folder. Input is sent as length-prefixed frames. xUnit builds a new instance per
 * test, so no two tests share a folder, and Dispose deletes the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

public class HostTests : IDisposable
{
    /// <summary>
    /// Passed as the host's first argument; its trailing "testid/" matches the extension_id that
    /// WriteSettings writes.
    /// </summary>
    private const string Origin = "chrome-extension://testid/";
    // Echoes all its input at end of input, exits 7, and reports its argument and environment.
    private const string ReportingChild =
        "import os, sys\n" +
        "open(sys.argv[0] + '.report', 'w').write(repr([sys.argv[1:], os.environ['FLORA_WAREHOUSE_BROKER_DIR'], os.environ['FLORA_WAREHOUSE_EXTENSION_ID']]))\n" +
        "sys.stdout.buffer.write(sys.stdin.buffer.read())\n" +
        "sys.exit(7)\n";
    /// <summary>
    /// Resolved from the build output directory four levels up, so it depends on the test project's
    /// output layout.
    /// </summary>
    private static readonly string EchoStub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/echo_child.py"));

    private readonly string dataHome = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The host is expected to read native-config.json and write native-status.json here, beneath
    /// the XDG_DATA_HOME set in Start.
    /// </summary>
    private string Folder => Path.Combine(dataHome, "Flora", "WarehouseConnector");

    public void Dispose() => Directory.Delete(dataHome, true);

    // A null python leaves that key out.
    private string WriteSettings(string script, string? python = "/usr/bin/python3")
    {
        var settings = new Dictionary<string, string> { ["extension_id"] = "testid", ["script"] = script, ["broker_directory"] = "/broker" };
        if (python != null) settings["python"] = python;
        Directory.CreateDirectory(Folder);
        string path = Path.Combine(Folder, "native-config.json");
        File.WriteAllText(path, JsonSerializer.Serialize(settings));
        return path;
    }

    private string WriteChild(string code)
    {
        string path = Path.Combine(dataHome, "child.py");
        File.WriteAllText(path, code);
        return path;
    }

    private Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WarehouseHost.exe"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // Redirects the host's data folder to this test's temporary directory.
        info.Environment["XDG_DATA_HOME"] = dataHome;
        return Process.Start(info)!;
    }

    // Writes the input, closes the host's standard input unless told not to, and waits for the host.
    private (int Code, byte[] Output) Run(byte[] input, bool closeInput, params string[] args)
    {
        using Process host = Start(args);
        host.StandardInput.BaseStream.Write(input);
        host.StandardInput.BaseStream.Flush();
        // With closeInput false, the host must finish on its own, because its input stays open
        // until the process is disposed.
        if (closeInput) host.StandardInput.Close();
        var output = new MemoryStream();
        // Blocks until the host closes its standard output, so the exit wait below only covers the
        // last moments of the run.
        host.StandardOutput.BaseStream.CopyTo(output);
        Assert.True(host.WaitForExit(20000));
        return (host.ExitCode, output.ToArray());
    }

    private static byte[] Frame(string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        // Four-byte length in machine byte order, then the UTF-8 body; "\"ok\"" becomes 04 00 00
        // 00 followed by its four bytes.
        return [.. BitConverter.GetBytes(body.Length), .. body];
    }

    private string Phase() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Folder, "native-status.json"))).RootElement.GetProperty("phase").GetString()!;

    [Fact]
    public void RelaysFramesBothWaysAndReturnsTheChildsExitCode()
    {
        string child = WriteChild(ReportingChild);
        WriteSettings(child);
        byte[] frames = [.. Frame("{\"a\":1}"), .. Frame("\"second\"")];

        var (code, output) = Run(frames, true, Origin);

        Assert.Equal(7, code);
        // Exact byte equality means both frames came back unaltered, in order and with nothing
        // added.
        Assert.Equal(frames, output);
        Assert.Equal("child_exited", Phase());
        // The child saw the origin as its only argument and got the broker directory and extension
        // id through its environment.
        Assert.Equal("[['chrome-extension://testid/'], '/broker', 'testid']", File.ReadAllText(child + ".report"));
    }

    [Fact]
    public void WrongOrMissingOriginGivesTwoAndStartsNoChild()
    {
        string child = WriteChild(ReportingChild);
        WriteSettings(child);

        Assert.Equal(2, Run([], true, "chrome-extension://other/").Code);
        Assert.Equal(2, Run([], true).Code);
        // No report file shows the child never ran for either bad origin.
        Assert.False(File.Exists(child + ".report"));
    }

    [Fact]
    public void MissingInterpreterOrScriptGivesThree()
    {
        WriteSettings(EchoStub, "/nonexistent/python3");
        Assert.Equal(3, Run([], true, Origin).Code);
        WriteSettings(Path.Combine(dataHome, "missing.py"));
        Assert.Equal(3, Run([], true, Origin).Code);
    }

    [Fact]
    public void BadSettingsGiveFive()
    {
        // No settings file exists yet at this point.
        Assert.Equal(5, Run([], true, Origin).Code);

        WriteSettings(EchoStub, python: null);
        Assert.Equal(5, Run([], true, Origin).Code);
        Assert.Equal("host_failed", Phase());
    }

    [Fact]
    public void BadInputFrameIsNotForwardedAndEndsTheRun()
    {
        WriteSettings(EchoStub);
        byte[] good = Frame("\"ok\"");
        // A body cut short by the end of input.
        Assert.Equal(good, Run([.. good, 10, 0, 0, 0, 1, 2, 3], true, Origin).Output);

        // An oversized length, with the input left open and a child that ignores the end of its input.
        WriteSettings(WriteChild("import os, time\nwhile True:\n    data = os.read(0, 65536)\n    if not data: time.sleep(60)\n    os.write(1, data)\n"));
        var clock = Stopwatch.StartNew();
        // 256 * 1024 + 1 = 262145, one byte over 256 KiB; neither end of input nor the child's
        // exit can end this run.
        var (_, output) = Run([.. good, .. BitConverter.GetBytes(256 * 1024 + 1)], false, Origin);
        Assert.Equal(good, output);
        // Expects the run to end within 2.9 to 15 seconds of starting.
        Assert.InRange(clock.Elapsed.TotalSeconds, 2.9, 15);
    }

    [Fact]
    public void RewritingTheSettingsStopsTheChild()
    {
        string config = WriteSettings(EchoStub);
        using Process host = Start(Origin);
        byte[] frame = Frame("\"ping\"");
        host.StandardInput.BaseStream.Write(frame);
        host.StandardInput.BaseStream.Flush();
        byte[] echoed = new byte[frame.Length];
        host.StandardOutput.BaseStream.ReadExactly(echoed);
        Assert.Equal(frame, echoed);

        WriteSettings(EchoStub);
        // Moving the timestamp a minute ahead makes the rewrite visible even when the rewritten
        // file's time would otherwise stay the same.
        File.SetLastWriteTimeUtc(config, DateTime.UtcNow.AddMinutes(1));

        Assert.True(host.WaitForExit(10000));
        Assert.Equal(0, host.ExitCode);
    }

    [Fact]
    public void BadFrameFromTheChildGivesFive()
    {
        // The child writes a four-byte zero-length header, then blocks reading its input.
        WriteSettings(WriteChild("import sys\nsys.stdout.buffer.write(bytes(4))\nsys.stdout.flush()\nsys.stdin.read()\n"));

        // Leaving input open keeps the child alive, so the exit must come from its bad header.
        Assert.Equal(5, Run([], false, Origin).Code);
        Assert.Equal("host_failed", Phase());
    }
}
