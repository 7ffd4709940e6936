/*
 * Starts the teacher relay stand-in (stubs/TeacherRelay, built before the tests) on free ports of
 * 127.0.0.1 with its own token and upload folder, and stops it when the tests that share it are done.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ClassroomStudentRunner.Models;
using Xunit;

namespace ClassroomStudentRunner.Tests;

[CollectionDefinition("relay")]
public sealed class TeacherRelayCollection : ICollectionFixture<TeacherRelayFixture>
{
}

public sealed class TeacherRelayFixture : IDisposable
{
    private readonly Process _process;

    public TeacherRelayFixture()
    {
        var httpPort = FreePort(SocketType.Stream, ProtocolType.Tcp);
        DiscoveryPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
        Directory.CreateDirectory(UploadDirectory);
        Relay = new DiscoveryResponseDto("discoveryResponse", $"http://127.0.0.1:{httpPort}", $"ws://127.0.0.1:{httpPort}/ws",
            httpPort, DiscoveryPort, "127.0.0.1", "test-token");

        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var argument in new[] { RelayAssemblyPath(), "--http-port", $"{httpPort}", "--discovery-port", $"{DiscoveryPort}",
                     "--token", Relay.Token!, "--upload-dir", UploadDirectory })
        {
            startInfo.ArgumentList.Add(argument);
        }

        var ready = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _process = new Process { StartInfo = startInfo };
        _process.OutputDataReceived += (_, e) => ready.TrySetResult(e.Data);
        _process.Start();
        _process.BeginOutputReadLine();
        if (!ready.Task.Wait(TimeSpan.FromSeconds(30)) || ready.Task.Result?.StartsWith("TeacherRelay ready") != true)
        {
            Dispose();
            throw new InvalidOperationException("The relay stand-in did not start.");
        }
    }

    public DiscoveryResponseDto Relay { get; }
    public int DiscoveryPort { get; }
    public string UploadDirectory { get; } = Path.Combine(Path.GetTempPath(), "relay-uploads-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        Directory.Delete(UploadDirectory, recursive: true);
    }

    private static int FreePort(SocketType socketType, ProtocolType protocolType)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, socketType, protocolType);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// The newest TeacherRelay.dll under stubs/TeacherRelay/bin, whatever configuration built it.
    /// </summary>
    private static string RelayAssemblyPath()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "ClassroomStudentRunner.slnx")))
        {
            directory = directory.Parent!;
        }

        return new DirectoryInfo(Path.Combine(directory.FullName, "stubs", "TeacherRelay", "bin"))
            .EnumerateFiles("TeacherRelay.dll", SearchOption.AllDirectories)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .First().FullName;
    }
}
