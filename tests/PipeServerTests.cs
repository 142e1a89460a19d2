/*
 * Starts PipeServer.exe under mono with a kernel32 stub preloaded and TMPDIR set for each test.
 * One test connects a Unix seqpacket socket named coderunner$ in that directory, then checks the
 * messages it receives and the server's exit output. The other test uses a directory that is never
 * created and expects the no-client error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Unix;
using Xunit;

public class PipeServerTests
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    static Process Start(string tmpDir)
    {
        var info = new ProcessStartInfo("mono", Path.Combine(Root, "PipeServer/bin/Debug/net48/PipeServer.exe"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Root, "stubs/kernel32/kernel32.so");
        info.EnvironmentVariables["TMPDIR"] = tmpDir;
        return Process.Start(info);
    }

    [Fact]
    public void ClientGetsSetThenTerminate()
    {
        // A fresh GUID directory keeps each run's socket path separate.
        var tmpDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(tmpDir);
        var server = Start(tmpDir);
        var client = new Socket(AddressFamily.Unix, SocketType.Seqpacket, ProtocolType.Unspecified);
        // Failed connects are retried every 100 ms; once tries reaches 100 the filter stops
        // matching and the SocketException fails the test.
        for (var tries = 0; !client.Connected; tries++)
        {
            try { client.Connect(new UnixEndPoint(Path.Combine(tmpDir, "coderunner$"))); }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
        var messages = new List<string>();
        var buffer = new byte[65536];
        // Seqpacket keeps message boundaries, so each Receive yields one UTF-16 message; a return
        // of 0 means the server closed the socket.
        for (int n; (n = client.Receive(buffer)) > 0; )
            messages.Add(Encoding.Unicode.GetString(buffer, 0, n));

        Assert.Equal(new[] { "set\r\nCR_TEST_VARIABLE=abc\0", "terminate\0" }, messages);
        Assert.Contains("Pipe server exiting", server.StandardOutput.ReadToEnd());
        Assert.True(server.WaitForExit(10000));
    }

    [Fact]
    public void NoPipeMeansNoClient()
    {
        var server = Start(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

        Assert.Contains("ERROR: Client did not connect.", server.StandardOutput.ReadToEnd());
        Assert.True(server.WaitForExit(10000));
    }
}
