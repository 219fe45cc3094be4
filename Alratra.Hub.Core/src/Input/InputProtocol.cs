/*
 * Builds the JSON text frames the Hub sends to a hosted game page and parses the requests that
 * page sends back. Every outgoing builder hands a lambda to Write, which opens the outer object,
 * lets the lambda add its fields and closes it, so each frame is exactly one JSON object whose "t"
 * property names the message kind. Device lists and single-device frames share WriteDeviceFields,
 * so a device looks the same in hello, players and connected frames. ParseRequest goes the other
 * way: it turns untrusted text into a HostRequest, or returns null instead of throwing.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Alratra.Hub.Core.Input
{
    /// <summary>
    /// The controller bridge wire format — JSON text frames between the Hub and a hosted game page.
    ///
    /// Hub → client events: <c>{"t":"hello","version","platform","nativeKeyboard","physicalKeyboard","profile","devices":[…]}</c>,
    /// <c>{"t":"players","devices":[…]}</c>,
    /// <c>{"t":"connected"|"disconnected","device":{…}}</c>,
    /// <c>{"t":"button","player","device","button","index","value","pressed"}</c>,
    /// <c>{"t":"axes","player","device","axes":[…]}</c>,
    /// <c>{"t":"keydown"|"keyup",…}</c>, <c>{"t":"pause"|"resume"}</c>,
    /// <c>{"t":"assign",…}</c>, <c>{"t":"keyboardInput",…}</c>, <c>{"t":"keyboardResult",…}</c>.
    /// Client → Hub requests: <c>{"t",…,"player","duration","strength","id","count"}</c>; a
    /// <c>"keyboard"</c> request also carries <c>"title","text","placeholder","maxLength","mode"</c>.
    /// </summary>
    public static class InputProtocol
    {
        /// <summary>Protocol revision, carried in hello.</summary>
        public const string Version = "1.1.0";

        /// <summary>
        /// First message on each new connection, so the page learns the protocol version, the
        /// backend it is talking to, the signed-in profile and the full device list before any
        /// event arrives.
        /// </summary>
        public static string Hello(string platform, bool nativeKeyboard, bool physicalKeyboard, IEnumerable<(InputDevice Device, GamepadState State)> devices, HostProfile profile = null)
        {
            return Write(w =>
            {
                w.WriteString("t", "hello");
                w.WriteString("version", Version);
                w.WriteString("platform", platform);
                w.WriteBoolean("nativeKeyboard", nativeKeyboard);
                w.WriteBoolean("physicalKeyboard", physicalKeyboard);
                // Authenticated host account, if signed in; null otherwise.
                if (profile is null)
                {
                    // Writing an explicit null keeps the "profile" key present in every hello, so
                    // the page can test for null instead of checking whether the key exists.
                    w.WriteNull("profile");
                }
                else
                {
                    w.WritePropertyName("profile");
                    w.WriteStartObject();
                    w.WriteString("id", profile.Id);
                    w.WriteString("userName", profile.UserName);
                    w.WriteString("name", profile.Name);
                    w.WriteEndObject();
                }

                WriteDevices(w, devices);
            });
        }

        /// <summary>Current device list.</summary>
        public static string Players(IEnumerable<(InputDevice Device, GamepadState State)> devices)
            => Write(w =>
            {
                w.WriteString("t", "players");
                WriteDevices(w, devices);
            });

        /// <summary>
        /// Reply to a game's player setup request, keyed by the id the game
        /// sent so concurrent requests resolve independently.
        /// </summary>
        public static string Assign(int id, PlayerSetupOutcome outcome)
            => Write(w =>
            {
                w.WriteString("t", "assign");
                w.WriteNumber("id", id);
                // "ok" is true only for Assigned, and "reason" is written only for the other
                // outcomes; OutcomeName throws for an undefined enum value, and that exception
                // escapes through Write to the caller.
                w.WriteBoolean("ok", outcome == PlayerSetupOutcome.Assigned);
                if (outcome != PlayerSetupOutcome.Assigned)
                    w.WriteString("reason", OutcomeName(outcome));
            });

        /// <summary>Wire name for an outcome.</summary>
        public static string OutcomeName(PlayerSetupOutcome outcome) => outcome switch
        {
            PlayerSetupOutcome.Assigned => "assigned",
            PlayerSetupOutcome.Cancelled => "cancelled",
            PlayerSetupOutcome.NotEnoughControllers => "not-enough-controllers",
            PlayerSetupOutcome.InvalidCount => "invalid-count",
            PlayerSetupOutcome.Busy => "busy",
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null),
        };

        /// <summary>Reply to a game's keyboard input request, keyed by the request id.</summary>
        public static string KeyboardInput(int id, string text)
            => Write(w =>
            {
                w.WriteString("t", "keyboardInput");
                w.WriteNumber("id", id);
                w.WriteString("text", text);
            });

        /// <summary>Outcome of a text-input request: the text when submitted, otherwise a busy or cancelled reason.</summary>
        public static string KeyboardResult(int id, TextInputResult result)
            => Write(w =>
            {
                w.WriteString("t", "keyboardResult");
                w.WriteNumber("id", id);
                w.WriteBoolean("ok", result.Outcome == TextInputOutcome.Submitted);
                if (result.Outcome == TextInputOutcome.Submitted) w.WriteString("text", result.Text);
                else w.WriteString("reason", result.Outcome == TextInputOutcome.Busy ? "busy" : "cancelled");
            });

        /// <summary>Pause or resume signal for game pages.</summary>
        public static string Pause(bool paused)
            => Write(w => w.WriteString("t", paused ? "pause" : "resume"));

        /// <summary>
        /// Connect and disconnect frames nest the same id, kind, name and player fields used in
        /// device lists, but never include buttons or axes.
        /// </summary>
        public static string Device(InputDevice device, bool connected)
            => Write(w =>
            {
                w.WriteString("t", connected ? "connected" : "disconnected");
                w.WritePropertyName("device");
                w.WriteStartObject();
                WriteDeviceFields(w, device);
                w.WriteEndObject();
            });

        public static string Button(InputDevice device, ButtonChange change)
            => Write(w =>
            {
                w.WriteString("t", "button");
                w.WriteNumber("player", device.Player);
                w.WriteString("device", device.Id);
                // The button is sent both as its enum name and as its numeric value, so the page
                // can match on either.
                w.WriteString("button", change.Button.ToString());
                w.WriteNumber("index", (int)change.Button);
                w.WriteNumber("value", change.Value);
                w.WriteBoolean("pressed", change.IsPressed);
            });

        public static string Axes(InputDevice device, GamepadState state)
            => Write(w =>
            {
                w.WriteString("t", "axes");
                w.WriteNumber("player", device.Player);
                w.WriteString("device", device.Id);
                // The whole axes array is sent on every change, not just the axis that moved.
                WriteNumbers(w, "axes", state.Axes);
            });

        /// <summary>A physical keyboard key event.</summary>
        public static string Key(KeyInput key)
            => Write(w =>
            {
                w.WriteString("t", key.IsDown ? "keydown" : "keyup");
                w.WriteString("code", key.Code);
                w.WriteString("key", key.Key);
                w.WriteBoolean("repeat", key.IsRepeat);
                // Each modifier becomes its own boolean, tested with HasFlag on the combined flags
                // value.
                w.WriteBoolean("shift", key.Modifiers.HasFlag(KeyModifiers.Shift));
                w.WriteBoolean("ctrl", key.Modifiers.HasFlag(KeyModifiers.Control));
                w.WriteBoolean("alt", key.Modifiers.HasFlag(KeyModifiers.Alt));
                w.WriteBoolean("meta", key.Modifiers.HasFlag(KeyModifiers.Meta));
            });

        /// <summary>Parses a client action; rejects garbage rather than throwing — this is untrusted input from the served page.</summary>
        public static HostRequest ParseRequest(string json)
        {
            // Empty input and input longer than 4096 characters are rejected before any parsing
            // work is done.
            if (string.IsNullOrEmpty(json) || json.Length > 4096) return null;
            try
            {
                // Malformed JSON makes Parse throw JsonException, which the catch below turns into
                // null.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                // Only "t" is required, and it must be a string; every other field is optional and
                // falls back to 0.
                if (!root.TryGetProperty("t", out var t) || t.ValueKind != JsonValueKind.String) return null;

                // A value that is missing, is not a number, or does not fit an Int32 (fractional
                // or too large) becomes 0; for example "player":1.5 yields 0.
                int Int(string name) => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : 0;
                double Num(string name) => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var v) ? v : 0;

                return new HostRequest(
                    Type: t.GetString(),
                    Player: Int("player"),
                    DurationMs: (int)Math.Clamp(Num("duration"), 0, 5000),
                    Strength: Math.Clamp(Num("strength"), 0, 1),
                    Id: Int("id"),
                    Count: Int("count"),
                    TextInput: t.GetString() == "keyboard" ? ParseTextInput(root) : null);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static TextInputRequest ParseTextInput(JsonElement root)
        {
            // A missing or non-string field becomes an empty string, and a missing or non-integer
            // maxLength becomes 0; the mode string goes to ParseMode and the finished request is
            // passed through Normalized.
            string Text(JsonElement c, string name) => c.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            return new TextInputRequest(
                Text(root, "title"),
                Text(root, "text"),
                Text(root, "placeholder"),
                root.TryGetProperty("maxLength", out var max) && max.ValueKind == JsonValueKind.Number && max.TryGetInt32(out var maxLength) ? maxLength : 0,
                TextInputRequest.ParseMode(Text(root, "mode"))).Normalized();
        }

        private static void WriteDevices(Utf8JsonWriter w, IEnumerable<(InputDevice Device, GamepadState State)> devices)
        {
            w.WriteStartArray("devices");
            foreach (var (device, state) in devices)
            {
                w.WriteStartObject();
                WriteDeviceFields(w, device);
                // A null state omits the "buttons" and "axes" arrays for that entry, so consumers
                // must allow for entries that carry only the device fields.
                if (state is not null)
                {
                    WriteNumbers(w, "buttons", state.Buttons);
                    WriteNumbers(w, "axes", state.Axes);
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        private static void WriteDeviceFields(Utf8JsonWriter w, InputDevice device)
        {
            w.WriteString("id", device.Id);
            // Any kind other than Gamepad is reported as "keyboard".
            w.WriteString("kind", device.Kind == InputDeviceKind.Gamepad ? "gamepad" : "keyboard");
            w.WriteString("name", device.Name);
            w.WriteNumber("player", device.Player);
        }

        private static void WriteNumbers(Utf8JsonWriter w, string name, IReadOnlyList<float> values)
        {
            w.WriteStartArray(name);
            // Each float is widened to double and rounded to two decimals with banker's rounding,
            // so 0.12345 is sent as 0.12. This keeps frames short.
            foreach (var v in values) w.WriteNumberValue(Math.Round(v, 2));
            w.WriteEndArray();
        }

        private static string Write(Action<Utf8JsonWriter> body)
        {
            // The buffer starts at 256 bytes and grows as needed.
            var buffer = new ArrayBufferWriter<byte>(256);
            // The using block has to end before the buffer is read, because disposing the writer
            // flushes its pending bytes into the buffer.
            using (var w = new Utf8JsonWriter(buffer))
            {
                w.WriteStartObject();
                body(w);
                w.WriteEndObject();
            }
            // The encoded UTF-8 bytes are decoded into the string that is sent as the text frame.
            return Encoding.UTF8.GetString(buffer.WrittenSpan);
        }
    }
}
