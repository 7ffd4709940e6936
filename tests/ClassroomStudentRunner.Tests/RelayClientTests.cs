/*
 * Runs RelayClient against the relay stand-in on 127.0.0.1: discovery, the WebSocket and one
 * command posted to the relay's /commands as the teacher would.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ClassroomStudentRunner.Models;
using ClassroomStudentRunner.Services;
using Xunit;

namespace ClassroomStudentRunner.Tests;

[Collection("relay")]
public sealed class RelayClientTests
{
    private readonly TeacherRelayFixture _relay;

    public RelayClientTests(TeacherRelayFixture relay)
    {
        _relay = relay;
    }

    [Fact]
    public async Task DiscoversTheRelayAndReceivesAShowUploadCommand()
    {
        Environment.SetEnvironmentVariable("CLASSROOM_DISCOVERY_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("CLASSROOM_DISCOVERY_PORT", _relay.DiscoveryPort.ToString());
        var connected = new TaskCompletionSource<DiscoveryResponseDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        var received = new TaskCompletionSource<(string Type, JsonElement Payload)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var client = new RelayClient();
        client.RelayChanged += relay => { if (relay is not null) connected.TrySetResult(relay); };
        client.CommandReceived += (type, payload) => received.TrySetResult((type, payload));
        var sent = new ShowUploadPayload("command-7", "assignment-7", new[] { ".mp4", "mov" }, 0.5);

        client.Start();
        try
        {
            Assert.Equal(_relay.Relay, await connected.Task.WaitAsync(TimeSpan.FromSeconds(20)));

            // The relay adds the socket just after the handshake, so the command is posted until it reaches one runner.
            using var http = new HttpClient();
            for (var attempt = 0; attempt < 50; attempt++)
            {
                var response = await http.PostAsJsonAsync($"{_relay.Relay.RelayUrl}/commands", new { type = "showUpload", payload = sent }, ProtocolJson.Options);
                if ((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sent").GetInt32() > 0)
                {
                    break;
                }

                await Task.Delay(100);
            }

            var (type, payload) = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            var command = payload.Deserialize<ShowUploadPayload>(ProtocolJson.Options)!;
            Assert.Equal("showUpload", type);
            Assert.Equal(sent with { AcceptedExts = command.AcceptedExts }, command);
            Assert.Equal(sent.AcceptedExts, command.AcceptedExts);
        }
        finally
        {
            client.Stop();
        }
    }
}
