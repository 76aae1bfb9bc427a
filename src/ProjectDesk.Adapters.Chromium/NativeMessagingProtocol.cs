/*
 * Handles one JSON message from the browser extension and returns a JSON reply holding ok and
 * message. A "windowState" message is deserialized into BrowserWindowState, checked for an id and
 * tabs, and stored in BrowserWindowStateStore, where ChromiumAdapter reads it. "ping" is answered
 * with "pong", and other inputs return error codes.
 */
using System.Text.Json;

namespace ProjectDesk.Adapters.Chromium;

public static class NativeMessagingProtocol
{
    public static string Handle(string json)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return Error("invalid_json");
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Error("invalid_json");
            }

            // A missing or non-string "type" becomes null and ends as "unknown_type"; matching is
            // case-insensitive.
            var type = root.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String
                ? typeElement.GetString()
                : null;
            if (string.Equals(type, "windowState", StringComparison.OrdinalIgnoreCase))
            {
                BrowserWindowState? state;
                try
                {
                    // The whole message is deserialized again, so the state's fields sit at the
                    // top level beside "type".
                    state = JsonSerializer.Deserialize<BrowserWindowState>(json);
                }
                catch (JsonException)
                {
                    return Error("invalid_payload");
                }

                // Minimal schema sanity: logical identity and tabs list present.
                if (state is null || string.IsNullOrWhiteSpace(state.LogicalBrowserWindowId) || state.Tabs is null)
                {
                    return Error("invalid_payload");
                }

                // A single tab with a null URL rejects the whole message; empty URLs still pass
                // this check.
                foreach (var tab in state.Tabs)
                {
                    if (tab.Url is null)
                    {
                        return Error("invalid_payload");
                    }
                }

                // The store is updated only after every check has passed, so rejected messages
                // leave it unchanged.
                BrowserWindowStateStore.Upsert(state);
                return JsonSerializer.Serialize(new { ok = true, message = "ack" });
            }

            if (string.Equals(type, "ping", StringComparison.OrdinalIgnoreCase))
            {
                return JsonSerializer.Serialize(new { ok = true, message = "pong" });
            }

            return Error("unknown_type");
        }
    }

    private static string Error(string code) =>
        JsonSerializer.Serialize(new { ok = false, message = code });
}
