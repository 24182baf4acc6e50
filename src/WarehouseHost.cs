/*
 * Relays length-prefixed messages between the calling extension and a child interpreter process,
 * after checking the caller's origin against a JSON settings file. Main reads the settings and
 * starts the child with redirected streams. Two background tasks copy whole frames each way
 * through ForwardFrames, which uses ReadExact to fill headers and bodies. A polling loop stops the
 * child when the input copy faults, the output copy ends, or the settings file disappears or
 * changes. Record overwrites a status file at each phase.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class WarehouseHost
{
    /// <summary>
    /// Upper bound on a frame body: 256 * 1024 = 262144 bytes.
    /// </summary>
    private const int MaxFrame = 256 * 1024;

    public static int Main(string[] args)
    {
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flora", "WarehouseConnector");
            string configPath = Path.Combine(root, "native-config.json");
            // The write time is taken before the file is read, so the polling loop can tell when
            // the settings change.
            DateTime watchedConfigAt = File.GetLastWriteTimeUtc(configPath);
            Dictionary<string, string> config = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(configPath));
            // The first argument must exactly equal the origin built from extension_id, with the
            // trailing slash; otherwise the host exits with 2 before starting anything.
            if (args.Length < 1 || args[0] != "chrome-extension://" + config["extension_id"] + "/")
            {
                return 2;
            }
            string python = config["python"];
            string script = config["script"];
            if (!File.Exists(python) || !File.Exists(script))
            {
                return 3;
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(
                python,
                "-B " + Quote(script) + " " + Quote(args[0]));
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // The child gets these settings through environment variables, not arguments.
            startInfo.EnvironmentVariables["FLORA_WAREHOUSE_BROKER_DIR"] = config["broker_directory"];
            startInfo.EnvironmentVariables["FLORA_WAREHOUSE_EXTENSION_ID"] = config["extension_id"];
            using (Process process = Process.Start(startInfo))
            {
                Record("running");
                Task copyOutput = Task.Run(delegate
                {
                    ForwardFrames(process.StandardOutput.BaseStream, Console.OpenStandardOutput());
                });
                // Standard error is drained so a full pipe cannot block the child; its text is
                // discarded.
                process.StandardError.ReadToEndAsync();
                Task copyInput = Task.Run(delegate
                {
                    try
                    {
                        ForwardFrames(Console.OpenStandardInput(), process.StandardInput.BaseStream);
                    }
                    finally
                    {
                        // Closing the child's input when the extension's input ends or fails
                        // passes end-of-stream on to the child.
                        try { process.StandardInput.Close(); } catch { }
                    }
                });
                while (!process.WaitForExit(500))
                {
                    // A normal end of the input copy does not stop the loop; only a fault does.
                    if (copyInput.IsFaulted || copyOutput.IsCompleted || !File.Exists(configPath) || File.GetLastWriteTimeUtc(configPath) != watchedConfigAt)
                    {
                        // The first true condition in this order names the phase.
                        Record(copyInput.IsFaulted ? "input_failed" : (copyOutput.IsCompleted ? "output_closed" : "configuration_updated"));
                        try { process.StandardInput.Close(); } catch { }
                        // The child gets three seconds to exit after its input closes before it is
                        // killed.
                        if (!process.WaitForExit(3000))
                        {
                            process.Kill();
                            process.WaitForExit();
                        }
                        break;
                    }
                }
                // If the output copy faulted, Wait throws and the catch below returns 5.
                copyOutput.Wait();
                Record("child_exited", process.ExitCode);
                return process.ExitCode;
            }
        }
        catch
        {
            // Any exception, including a missing settings key or an unreadable file, ends with
            // code 5.
            Record("host_failed", 5);
            return 5;
        }
    }

    private static string Quote(string value)
    {
        // Embedded quotes get a backslash, so a"b becomes "a\"b".
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Each call overwrites the file, so only the latest phase remains; write errors are ignored.
    /// </summary>
    private static void Record(string phase, int code = 0)
    {
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flora", "WarehouseConnector");
            string path = Path.Combine(root, "native-status.json");
            File.WriteAllText(
                path,
                new JavaScriptSerializer().Serialize(new
                {
                    phase = phase,
                    code = code,
                    time = DateTime.UtcNow.ToString("o")
                }));
        }
        catch
        {
        }
    }

    private static void ForwardFrames(Stream input, Stream output)
    {
        byte[] header = new byte[4];
        while (ReadExact(input, header, header.Length, true))
        {
            // Little-endian: bytes 10 00 00 00 (hex) give 16.
            uint length = (uint)header[0] | ((uint)header[1] << 8) | ((uint)header[2] << 16) | ((uint)header[3] << 24);
            // A zero or oversized length ends this relay with an exception; a valid header is
            // forwarded unchanged.
            if (length == 0 || length > MaxFrame) throw new InvalidDataException();
            byte[] buffer = new byte[length];
            // End of stream in the middle of a body throws rather than forwarding a partial frame.
            ReadExact(input, buffer, buffer.Length, false);
            output.Write(header, 0, header.Length);
            output.Write(buffer, 0, buffer.Length);
            output.Flush();
        }
    }

    private static bool ReadExact(Stream input, byte[] buffer, int count, bool allowEof)
    {
        int offset = 0;
        while (offset < count)
        {
            int read = input.Read(buffer, offset, count - offset);
            if (read == 0)
            {
                // A clean end is accepted only at a frame boundary, before any header byte is
                // read.
                if (offset == 0 && allowEof) return false;
                throw new EndOfStreamException();
            }
            offset += read;
        }
        return true;
    }
}
