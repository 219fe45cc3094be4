/*
 * Checks how the hub's input protocol reads game requests and builds host messages. Requests are
 * parsed from JSON text into a request object, with out-of-range numbers clamped or zeroed and
 * malformed input giving null. Outgoing messages for devices, buttons, axes, keys, assignments and
 * keyboard results are compared as exact JSON strings, so key order and number formatting are part
 * of what each test checks.
 */
using Alratra.Hub.Core.Input;

namespace Alratra.Hub.Tests;

public class InputProtocolTests
{
    /// <summary>
    /// Bound to player 2; every gamepad message built from it is expected to carry "player":2 and
    /// "device":"pad-1".
    /// </summary>
    private static readonly InputDevice Pad = new("pad-1", InputDeviceKind.Gamepad, "Pad", 2);
    private static readonly InputDevice Keys = new("kb", InputDeviceKind.Keyboard, "Keys", 1);

    /// <summary>
    /// Worked cases: duration 9000.7 is capped at 5000 and strength 3 at 1.0; negatives become 0; a
    /// fractional id (1.5) or a count too large for an int reads as 0; player -1 passes through
    /// unchanged; unknown nested fields are ignored.
    /// </summary>
    [Theory]
    [InlineData("""{"t":"init"}""", "init", 0, 0, 0.0, 0, 0)]
    [InlineData("""{"t":"vibrate","player":2,"duration":250,"strength":0.5}""", "vibrate", 2, 250, 0.5, 0, 0)]
    [InlineData("""{"t":"vibrate","duration":9000.7,"strength":3}""", "vibrate", 0, 5000, 1.0, 0, 0)]
    [InlineData("""{"t":"vibrate","duration":-20,"strength":-1}""", "vibrate", 0, 0, 0.0, 0, 0)]
    [InlineData("""{"t":"players","id":7,"count":3}""", "players", 0, 0, 0.0, 7, 3)]
    [InlineData("""{"t":"menu","player":-1,"id":1.5,"count":99999999999}""", "menu", -1, 0, 0.0, 0, 0)]
    [InlineData("""{"t":"exit","extra":{"nested":[1,2]}}""", "exit", 0, 0, 0.0, 0, 0)]
    public void ParseRequest_reads_fields_and_clamps_or_zeroes_bad_values(
        string json, string type, int player, int duration, double strength, int id, int count)
    {
        var request = InputProtocol.ParseRequest(json);

        // Compares whole requests by equality, so a wrongly read field in any of the six positions
        // fails the case.
        Assert.Equal(new HostRequest(type, player, duration, strength, id, count), request);
    }

    /// <summary>
    /// A field of the wrong JSON type (string, null) is read as zero rather than raising an
    /// exception; the parse itself must still succeed.
    /// </summary>
    [Theory]
    [InlineData("""{"t":"menu","player":"two"}""")]
    [InlineData("""{"t":"vibrate","strength":null}""")]
    [InlineData("""{"t":"keyboard","maxLength":"20"}""")]
    public void ParseRequest_reads_non_numeric_fields_as_zero_instead_of_throwing(string json)
    {
        var request = InputProtocol.ParseRequest(json);

        Assert.Equal((0, 0.0), (request!.Player, request.Strength));
    }

    /// <summary>
    /// Null, empty, malformed, a non-object root, a missing "t" key, or a "t" that is not a string
    /// all yield null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("""{"t":"init" """)]
    [InlineData("[1,2]")]
    [InlineData("\"init\"")]
    [InlineData("""{"type":"init"}""")]
    [InlineData("""{"t":5}""")]
    [InlineData("""{"t":null}""")]
    public void ParseRequest_returns_null_for_garbage(string? json)
    {
        // The null-forgiving operator passes the null case through the non-nullable parameter on
        // purpose.
        Assert.Null(InputProtocol.ParseRequest(json!));
    }

    [Theory]
    [InlineData(4096, true)]
    [InlineData(4097, false)]
    public void ParseRequest_drops_requests_over_4096_characters(int length, bool parsed)
    {
        // The body is 12 characters, so the 4096 case adds 4084 spaces; trailing whitespace is
        // valid JSON, so only the length decides the result.
        const string body = """{"t":"init"}""";
        var json = body + new string(' ', length - body.Length);

        Assert.Equal(parsed, InputProtocol.ParseRequest(json) is not null);
    }

    [Fact]
    public void A_keyboard_request_carries_its_normalized_text_input()
    {
        // "a!b c" becomes "ab": dropping the "!" and the space before cutting to maxLength 2 gives
        // "ab", whereas cutting first would leave only "a". The mode " NAME " is matched after
        // trimming and regardless of case, and a null placeholder becomes empty.
        var request = InputProtocol.ParseRequest(
            """{"t":"keyboard","id":4,"title":"Your name","text":"a!b c","placeholder":null,"maxLength":2,"mode":" NAME "}""");

        Assert.Equal(new TextInputRequest("Your name", "ab", "", 2, TextInputMode.Name), request!.TextInput);
        Assert.Equal(4, request.Id);
        // Text fields on a request that is not "keyboard" give no text input.
        Assert.Null(InputProtocol.ParseRequest("""{"t":"vibrate","text":"x"}""")!.TextInput);
    }

    /// <summary>
    /// maxLength 0, negative or fractional falls back to 64, 1000 is capped at 256; an unknown mode
    /// name or a non-string mode falls back to Text.
    /// </summary>
    [Theory]
    [InlineData("""{"maxLength":0}""", 64, TextInputMode.Text)]
    [InlineData("""{"maxLength":-3,"mode":"number"}""", 64, TextInputMode.Number)]
    [InlineData("""{"maxLength":1000,"mode":"emoji"}""", 256, TextInputMode.Text)]
    [InlineData("""{"maxLength":20.5,"mode":5}""", 64, TextInputMode.Text)]
    [InlineData("""{"maxLength":20}""", 20, TextInputMode.Text)]
    public void A_keyboard_request_clamps_max_length_and_defaults_the_mode(string fields, int max, TextInputMode mode)
    {
        // Slicing off the opening brace appends the fields to the keyboard prefix, e.g.
        // {"maxLength":0} becomes {"t":"keyboard","maxLength":0}.
        var json = """{"t":"keyboard",""" + fields[1..];

        var input = InputProtocol.ParseRequest(json)!.TextInput!;

        Assert.Equal((max, mode), (input.MaxLength, input.Mode));
    }

    [Fact]
    public void Hello_carries_version_profile_and_the_device_list_last()
    {
        // The keyboard's state is passed as null, since hello only lists device identity, not
        // button or axis state.
        Assert.Equal(
            """{"t":"hello","version":"1.1.0","platform":"linux","nativeKeyboard":true,"physicalKeyboard":false,"profile":{"id":"u1","userName":"neo","name":"Neo"},"devices":[{"id":"kb","kind":"keyboard","name":"Keys","player":1}]}""",
            InputProtocol.Hello("linux", true, false, [(Keys, null!)], new HostProfile("u1", "neo", "Neo")));
        // With no profile argument, "profile" is written as null and an empty device list as [].
        Assert.EndsWith(""","profile":null,"devices":[]}""", InputProtocol.Hello("windows", false, true, []));
    }

    [Fact]
    public void Button_sends_the_name_index_value_and_pressed_state()
    {
        // SetButton returns a nullable change; Value asserts that moving RT from rest to 0.3
        // reported one, with index 7 and pressed true.
        var change = new GamepadState().SetButton(GamepadButton.RT, 0.3f)!.Value;

        Assert.Equal(
            """{"t":"button","player":2,"device":"pad-1","button":"RT","index":7,"value":0.3,"pressed":true}""",
            InputProtocol.Button(Pad, change));
    }

    [Fact]
    public void Axes_and_players_messages_carry_the_device_state()
    {
        var state = new GamepadState();
        state.SetButton(GamepadButton.A, 1f);
        state.SetAxis(GamepadAxis.LeftX, -0.4567f);
        // Button A sits at index 0, so the expected array is 1 followed by ButtonCount−1 zeros.
        var buttons = "1" + string.Concat(Enumerable.Repeat(",0", GamepadState.ButtonCount - 1));

        // The axis value -0.4567 is written rounded to two decimals as -0.46, and all four axes
        // are always listed.
        Assert.Equal("""{"t":"axes","player":2,"device":"pad-1","axes":[-0.46,0,0,0]}""", InputProtocol.Axes(Pad, state));
        Assert.Equal(
            $$"""{"t":"players","devices":[{"id":"pad-1","kind":"gamepad","name":"Pad","player":2,"buttons":[{{buttons}}],"axes":[-0.46,0,0,0]}]}""",
            InputProtocol.Players([(Pad, state)]));
    }

    [Theory]
    [InlineData(true, "connected")]
    [InlineData(false, "disconnected")]
    public void Device_messages_differ_only_in_type(bool connected, string type)
    {
        // Three dollar signs let the raw string keep JSON's single and double braces literal while
        // {{{type}}} interpolates.
        Assert.Equal(
            $$$"""{"t":"{{{type}}}","device":{"id":"kb","kind":"keyboard","name":"Keys","player":1}}""",
            InputProtocol.Device(Keys, connected));
    }

    [Theory]
    [InlineData(PlayerSetupOutcome.Assigned, """{"t":"assign","id":3,"ok":true}""")]
    [InlineData(PlayerSetupOutcome.Cancelled, """{"t":"assign","id":3,"ok":false,"reason":"cancelled"}""")]
    [InlineData(PlayerSetupOutcome.NotEnoughControllers, """{"t":"assign","id":3,"ok":false,"reason":"not-enough-controllers"}""")]
    [InlineData(PlayerSetupOutcome.InvalidCount, """{"t":"assign","id":3,"ok":false,"reason":"invalid-count"}""")]
    [InlineData(PlayerSetupOutcome.Busy, """{"t":"assign","id":3,"ok":false,"reason":"busy"}""")]
    public void Assign_sends_a_reason_only_on_failure(PlayerSetupOutcome outcome, string expected)
    {
        Assert.Equal(expected, InputProtocol.Assign(3, outcome));
    }

    [Theory]
    [InlineData(TextInputOutcome.Submitted, """{"t":"keyboardResult","id":5,"ok":true,"text":"hi"}""")]
    [InlineData(TextInputOutcome.Cancelled, """{"t":"keyboardResult","id":5,"ok":false,"reason":"cancelled"}""")]
    [InlineData(TextInputOutcome.Busy, """{"t":"keyboardResult","id":5,"ok":false,"reason":"busy"}""")]
    public void KeyboardResult_sends_text_only_when_submitted(TextInputOutcome outcome, string expected)
    {
        // The text "hi" is supplied for every outcome but must appear only in the submitted
        // message.
        Assert.Equal(expected, InputProtocol.KeyboardResult(5, new TextInputResult(outcome, "hi")));
    }

    [Fact]
    public void Key_pause_and_keyboard_input_messages()
    {
        Assert.Equal(
            """{"t":"keydown","code":"KeyA","key":"A","repeat":true,"shift":true,"ctrl":false,"alt":true,"meta":false}""",
            InputProtocol.Key(new KeyInput("KeyA", "A", true, true, KeyModifiers.Shift | KeyModifiers.Alt)));
        Assert.Equal("""{"t":"pause"}""", InputProtocol.Pause(true));
        Assert.Equal("""{"t":"resume"}""", InputProtocol.Pause(false));
        Assert.Equal("""{"t":"keyboardInput","id":1,"text":"\u0022q\u0022"}""", InputProtocol.KeyboardInput(1, "\"q\""));
    }
}
