/*
 * Starts the native messaging host as a separate dotnet process and talks to it over the framing
 * the browser uses: each message is a 4-byte little-endian length followed by that many bytes of
 * UTF-8 JSON on stdin, and each answer comes back framed the same way on stdout, as JSON with an
 * ok flag and a message. The data folder is pointed at a new directory, so the host writes
 * ProjectDeskRestore/browser-state.json there and the tests read that file back. One test checks
 * the answer for each frame and what gets stored; the other runs a Chrome host and an Edge host
 * against one shared file.
 */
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
        // A new folder per test, so neither test can read a state file the other one wrote.
        var dataHome = TestEnvironment.NewFolder();
        using var host = StartHost(dataHome);

        // A valid state, then a tab with no URL, rejected as invalid_payload, then malformed JSON,
        // rejected as invalid_json.
        string[] messages =
        [
            """{"type":"windowState","logicalBrowserWindowId":"w1","browser":"chrome","profile":"Default","focused":true,"tabs":[{"url":"https://exemplo.com/ação","title":"Ação"}]}""",
            """{"type":"windowState","logicalBrowserWindowId":"w1","browser":"chrome","profile":"Default","tabs":[{"title":"sem url"}]}""",
            "{not json",
        ];
        foreach (var message in messages)
            Send(host, message);

        // Closing stdin ends the host's input so that it exits; without it, reading stdout to the
        // end would never finish.
        host.StandardInput.Close();
        using var stdout = new MemoryStream();
        await host.StandardOutput.BaseStream.CopyToAsync(stdout);
        await host.WaitForExitAsync();

        var answers = new List<string>();
        // Each pass reads the length, parses that many bytes after the header and skips 4 + length
        // bytes; a 25-byte answer consumes 29.
        for (var frames = stdout.ToArray().AsMemory(); frames.Length > 0;)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(frames.Span);
            using var answer = JsonDocument.Parse(frames.Slice(4, length));
            answers.Add($"{answer.RootElement.GetProperty("ok").GetBoolean()}:{answer.RootElement.GetProperty("message").GetString()}");
            frames = frames[(4 + length)..];
        }

        // One answer per frame, in the order the messages were sent, with the bad frames answered
        // instead of ending the host.
        Assert.Equal(["True:ack", "False:invalid_payload", "False:invalid_json"], answers);
        var stored = JsonSerializer.Deserialize<BrowserWindowState[]>(
            File.ReadAllText(Path.Combine(dataHome, "ProjectDeskRestore", "browser-state.json")))!;
        // Only one state is stored, holding the first message's tab with its non-ASCII URL intact,
        // so the rejected second message for w1 did not replace it.
        Assert.Equal("https://exemplo.com/ação", Assert.Single(Assert.Single(stored).Tabs).Url);
    }

    [Fact]
    public async Task HostsOfChromeAndEdge_KeepEachOthersWindowsInTheOneFile()
    {
        var dataHome = TestEnvironment.NewFolder();
        using var chrome = StartHost(dataHome);
        using var edge = StartHost(dataHome);

        // Each answer is awaited, so every write lands before the next message.
        foreach (var (host, browser) in new[] { (chrome, "chrome"), (edge, "edge"), (chrome, "chrome") })
        {
            // The $$ raw string keeps single braces as literal JSON and fills in the browser name
            // through the double braces.
            Send(host, $$"""{"type":"windowState","logicalBrowserWindowId":"{{browser}}-1","browser":"{{browser}}","profile":"p","tabs":[]}""");
            var header = new byte[4];
            // Read the 4-byte header first, then exactly that many bytes, and throw the answer
            // away.
            await host.StandardOutput.BaseStream.ReadExactlyAsync(header);
            await host.StandardOutput.BaseStream.ReadExactlyAsync(new byte[BinaryPrimitives.ReadInt32LittleEndian(header)]);
        }

        chrome.StandardInput.Close();
        edge.StandardInput.Close();
        await Task.WhenAll(chrome.WaitForExitAsync(), edge.WaitForExitAsync());
        var stored = JsonSerializer.Deserialize<BrowserWindowState[]>(
            File.ReadAllText(Path.Combine(dataHome, "ProjectDeskRestore", "browser-state.json")))!;
        // Sorted because the order in the file is not asserted; chrome-1 appears once although it
        // was sent twice, and the Edge host's write did not wipe it out.
        Assert.Equal(["chrome-1", "edge-1"], stored.Select(s => s.LogicalBrowserWindowId).Order());
    }

    /// <summary>The host as a browser starts it, with the given data folder.</summary>
    private static Process StartHost(string dataHome)
    {
        // The host assembly sits next to the test binaries; the quotes keep a path with spaces in
        // one argument.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ProjectDesk.NativeMessagingHost.dll")}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Both variables are set, since .NET's local application data folder comes from
        // XDG_DATA_HOME on Unix and from LOCALAPPDATA on Windows.
        start.Environment["XDG_DATA_HOME"] = dataHome;
        start.Environment["LOCALAPPDATA"] = dataHome;
        return Process.Start(start)!;
    }

    private static void Send(Process host, string message)
    {
        // The header carries the byte count of the UTF-8 body, not the character count, which
        // matters for text such as "ação".
        var body = Encoding.UTF8.GetBytes(message);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        host.StandardInput.BaseStream.Write(header);
        host.StandardInput.BaseStream.Write(body);
        // Flushing hands the frame to the host right away instead of leaving it in the pipe
        // buffer.
        host.StandardInput.BaseStream.Flush();
    }
}
