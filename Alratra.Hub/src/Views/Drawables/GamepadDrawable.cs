/*
 * Draws a controller diagram onto a MAUI canvas from the current GamepadState, with each part
 * shown lit, partly filled or displaced according to that state. All coordinates sit on a fixed
 * 600 by 380 design grid, which Draw scales uniformly and centers inside the target rectangle
 * before calling the per-part helpers. With no State assigned, every part draws idle. Each helper
 * sets fill, stroke and font on the shared canvas itself rather than relying on earlier settings.
 */
using Microsoft.Maui.Graphics;
using Alratra.Hub.Core.Input;

namespace Alratra.Hub.Views.Drawables;

// A live controller drawing; every button, trigger and both sticks light up as
// they are used.
public sealed class GamepadDrawable : IDrawable
{
    private const float DesignWidth = 600, DesignHeight = 380;
    private static readonly Color Idle = Color.FromArgb("#24FFFFFF");
    private static readonly Color IdleStroke = Color.FromArgb("#59FFFFFF");
    private static readonly Color Body = Color.FromArgb("#14FFFFFF");
    private static readonly Color Label = Color.FromArgb("#BCD0EA");
    private static readonly Color Lit = Colors.White;
    private static readonly Color LitText = Color.FromArgb("#06101F");
    private static readonly Color Accent = Color.FromArgb("#38C9F2");

    public GamepadState State { get; set; }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // The smaller ratio decides, so the shape is never stretched: for a 300 by 380 area the
        // scale is min(0.5, 1) = 0.5, which gives a 300 by 190 drawing shifted down by (380 - 190)
        // / 2 = 95.
        float scale = Math.Min(dirtyRect.Width / DesignWidth, dirtyRect.Height / DesignHeight);
        // Saved so that the translate and scale apply only to this drawing; RestoreState at the
        // end undoes them.
        canvas.SaveState();
        canvas.Translate(dirtyRect.X + (dirtyRect.Width - DesignWidth * scale) / 2f,
            dirtyRect.Y + (dirtyRect.Height - DesignHeight * scale) / 2f);
        canvas.Scale(scale, scale);
        canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;

        // Triggers and shoulders across the top.
        DrawTrigger(canvas, new RectF(90, 8, 130, 24), GamepadButton.LT, "LT");
        DrawTrigger(canvas, new RectF(380, 8, 130, 24), GamepadButton.RT, "RT");
        DrawPill(canvas, new RectF(80, 42, 150, 28), GamepadButton.LB, "LB");
        DrawPill(canvas, new RectF(370, 42, 150, 28), GamepadButton.RB, "RB");

        // Body.
        canvas.FillColor = Body;
        canvas.StrokeColor = IdleStroke;
        canvas.StrokeSize = 2;
        // The body is painted after the triggers and shoulders, which end above its top edge at y
        // 82, and before the sticks and buttons, so those appear on top of it.
        canvas.FillRoundedRectangle(30, 82, 540, 230, 110);
        canvas.DrawRoundedRectangle(30, 82, 540, 230, 110);

        // Sticks.
        DrawStick(canvas, new PointF(150, 165), GamepadAxis.LeftX, GamepadAxis.LeftY, GamepadButton.LS, "LS");
        DrawStick(canvas, new PointF(380, 250), GamepadAxis.RightX, GamepadAxis.RightY, GamepadButton.RS, "RS");

        // D-pad and face buttons.
        DrawPad(canvas, new RectF(206, 196, 28, 32), GamepadButton.DPadUp, "▲");
        DrawPad(canvas, new RectF(206, 264, 28, 32), GamepadButton.DPadDown, "▼");
        DrawPad(canvas, new RectF(170, 232, 32, 28), GamepadButton.DPadLeft, "◀");
        DrawPad(canvas, new RectF(238, 232, 32, 28), GamepadButton.DPadRight, "▶");
        DrawFace(canvas, new PointF(455, 125), GamepadButton.Y, "Y", Color.FromArgb("#FFCC3D"));
        DrawFace(canvas, new PointF(455, 205), GamepadButton.A, "A", Color.FromArgb("#39D98A"));
        DrawFace(canvas, new PointF(415, 165), GamepadButton.X, "X", Color.FromArgb("#38C9F2"));
        DrawFace(canvas, new PointF(495, 165), GamepadButton.B, "B", Color.FromArgb("#FF4D6D"));
        DrawPill(canvas, new RectF(238, 150, 48, 22), GamepadButton.Select, "SEL", 10);
        DrawPill(canvas, new RectF(314, 150, 48, 22), GamepadButton.Start, "START", 10);
        DrawFace(canvas, new PointF(300, 112), GamepadButton.Home, "⌂", Accent, 15);

        canvas.RestoreState();
    }

    /// <summary>
    /// A missing state counts as not pressed.
    /// </summary>
    private bool Pressed(GamepadButton button) => State?.IsPressed(button) ?? false;

    private void DrawTrigger(ICanvas canvas, RectF rect, GamepadButton button, string text)
    {
        float value = State?.Value(button) ?? 0;
        canvas.FillColor = Idle;
        canvas.FillRoundedRectangle(rect, 8);
        if (value > 0)
        {
            // Solid white only once the state reports the trigger as pressed; a partial pull shows
            // translucent.
            canvas.FillColor = Pressed(button) ? Lit : Color.FromArgb("#80FFFFFF");
            // Fill width follows the trigger value with a 16 px floor, so a light pull stays
            // visible: a value of 0.05 on the 130 px track gives 6.5 and is drawn at 16, while 0.5
            // gives 65.
            canvas.FillRoundedRectangle(rect.X, rect.Y, Math.Max(16, rect.Width * value), rect.Height, 8);
        }
        canvas.StrokeColor = IdleStroke;
        canvas.StrokeSize = 1.5f;
        canvas.DrawRoundedRectangle(rect, 8);
        // The text turns dark from a value of 0.5, where the fill reaches the centered label; it
        // reads like "LT  0.50".
        DrawLabel(canvas, rect, value >= 0.5f ? LitText : Label, $"{text}  {value:0.00}", 12);
    }

    private void DrawPill(ICanvas canvas, RectF rect, GamepadButton button, string text, float fontSize = 13)
    {
        bool pressed = Pressed(button);
        canvas.FillColor = pressed ? Lit : Idle;
        // A corner radius of half the height gives fully round ends.
        canvas.FillRoundedRectangle(rect, rect.Height / 2);
        canvas.StrokeColor = IdleStroke;
        canvas.StrokeSize = 1.5f;
        canvas.DrawRoundedRectangle(rect, rect.Height / 2);
        DrawLabel(canvas, rect, pressed ? LitText : Label, text, fontSize);
    }

    private void DrawPad(ICanvas canvas, RectF rect, GamepadButton button, string glyph)
    {
        bool pressed = Pressed(button);
        canvas.FillColor = pressed ? Lit : Idle;
        canvas.FillRoundedRectangle(rect, 5);
        canvas.StrokeColor = IdleStroke;
        canvas.StrokeSize = 1.5f;
        canvas.DrawRoundedRectangle(rect, 5);
        DrawLabel(canvas, rect, pressed ? LitText : Label, glyph, 12);
    }

    private void DrawFace(ICanvas canvas, PointF center, GamepadButton button, string text, Color color, float radius = 20)
    {
        bool pressed = Pressed(button);
        // A pressed button fills with its own color and switches the label dark; an idle one keeps
        // the label in that color.
        canvas.FillColor = pressed ? color : Idle;
        canvas.FillCircle(center, radius);
        canvas.StrokeColor = color;
        canvas.StrokeSize = 2;
        canvas.DrawCircle(center, radius);
        DrawLabel(canvas, new RectF(center.X - radius, center.Y - radius, radius * 2, radius * 2),
            pressed ? LitText : color, text, 16);
    }

    private void DrawStick(ICanvas canvas, PointF center, GamepadAxis x, GamepadAxis y, GamepadButton click, string text)
    {
        canvas.FillColor = Idle;
        canvas.FillCircle(center, 44);
        canvas.StrokeColor = IdleStroke;
        canvas.StrokeSize = 1.5f;
        canvas.DrawCircle(center, 44);

        // The knob travels up to 22px in whatever direction the stick pushes.
        float deltaX = (State?.Axis(x) ?? 0) * 22, deltaY = (State?.Axis(y) ?? 0) * 22;
        // Any nonzero axis counts as displaced; no dead zone is applied here.
        bool displaced = deltaX != 0 || deltaY != 0;
        // Positive Y moves the knob down in canvas coordinates. At full travel the 24 px knob
        // reaches 22 + 24 = 46 px from the center, just past the 44 px ring.
        var knob = new PointF(center.X + deltaX, center.Y + deltaY);

        bool pressed = Pressed(click);
        // Pressed takes priority over displaced, which takes priority over idle.
        canvas.FillColor = pressed ? Lit : displaced ? Accent : Color.FromArgb("#40FFFFFF");
        canvas.FillCircle(knob, 24);
        canvas.StrokeColor = displaced || pressed ? Lit : IdleStroke;
        canvas.StrokeSize = 2;
        canvas.DrawCircle(knob, 24);
        DrawLabel(canvas, new RectF(knob.X - 24, knob.Y - 24, 48, 48), pressed ? LitText : Lit, text, 12);
    }

    private static void DrawLabel(ICanvas canvas, RectF rect, Color color, string text, float size)
    {
        canvas.FontColor = color;
        canvas.FontSize = size;
        // Text is centered both ways inside rect, which for round parts is the circle's bounding
        // square.
        canvas.DrawString(text, rect, HorizontalAlignment.Center, VerticalAlignment.Center);
    }
}
