using System.Buffers.Binary;
using System.Text;
using ProjectDesk.Adapters.Chromium;

// Native messaging host started by Chrome and Edge for the extension. Each message, both ways, is a
// 4-byte little-endian length followed by that many bytes of UTF-8 JSON; stdout carries only the
// framed answers. Runs until the browser closes stdin.
using var input = Console.OpenStandardInput();
using var output = Console.OpenStandardOutput();
var header = new byte[4];
while (input.ReadAtLeast(header, 4, throwOnEndOfStream: false) == 4)
{
    var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
    if (input.ReadAtLeast(body, body.Length, throwOnEndOfStream: false) < body.Length) break;
    var answer = Encoding.UTF8.GetBytes(NativeMessagingProtocol.Handle(Encoding.UTF8.GetString(body)));
    BinaryPrimitives.WriteInt32LittleEndian(header, answer.Length);
    output.Write(header);
    output.Write(answer);
    output.Flush();
}
