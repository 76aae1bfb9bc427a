using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ProjectDesk.Adapters.Chromium;

namespace ProjectDesk.Tests.Chromium;

public sealed class NativeMessagingHostTests
{
    [Fact]
    public async Task Host_AnswersEachFrame_StoresTheState_AndKeepsItOnMalformedMessages()
    {
        // The host runs as the browser starts it, with its own data folder.
        var dataHome = TestEnvironment.NewFolder();
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ProjectDesk.NativeMessagingHost.dll")}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["XDG_DATA_HOME"] = dataHome;
        start.Environment["LOCALAPPDATA"] = dataHome;
        using var host = Process.Start(start)!;

        string[] messages =
        [
            """{"type":"windowState","logicalBrowserWindowId":"w1","browser":"chrome","profile":"Default","focused":true,"tabs":[{"url":"https://exemplo.com/ação","title":"Ação"}]}""",
            """{"type":"windowState","logicalBrowserWindowId":"w1","browser":"chrome","profile":"Default","tabs":[{"title":"sem url"}]}""",
            "{not json",
        ];
        var stdin = host.StandardInput.BaseStream;
        foreach (var body in messages.Select(Encoding.UTF8.GetBytes))
        {
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
            stdin.Write(header);
            stdin.Write(body);
        }

        stdin.Close();
        using var stdout = new MemoryStream();
        await host.StandardOutput.BaseStream.CopyToAsync(stdout);
        await host.WaitForExitAsync();

        var answers = new List<string>();
        for (var frames = stdout.ToArray().AsMemory(); frames.Length > 0;)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(frames.Span);
            using var answer = JsonDocument.Parse(frames.Slice(4, length));
            answers.Add($"{answer.RootElement.GetProperty("ok").GetBoolean()}:{answer.RootElement.GetProperty("message").GetString()}");
            frames = frames[(4 + length)..];
        }

        Assert.Equal(["True:ack", "False:invalid_payload", "False:invalid_json"], answers);
        var stored = JsonSerializer.Deserialize<BrowserWindowState[]>(
            File.ReadAllText(Path.Combine(dataHome, "ProjectDeskRestore", "browser-state.json")))!;
        Assert.Equal("https://exemplo.com/ação", Assert.Single(Assert.Single(stored).Tabs).Url);
    }
}
