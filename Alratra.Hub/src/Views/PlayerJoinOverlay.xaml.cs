/*
 * Builds the screen where players claim controllers, drawing everything from a PlayerJoinSession
 * and a GameInputService. Show subscribes to the session's Changed event, so the session drives
 * redraws; every change rebuilds all the slot cards and labels from scratch. Show also starts a
 * repeating pulse that fades whichever ellipses the latest render marked as waiting. Hide
 * unsubscribes and drops both references, after which Render does nothing until Show is called
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Alratra.Hub.Core.Input;
using Alratra.Hub.Services.Input;

namespace Alratra.Hub.Views;

/// <summary>
/// The screen that wires players to controllers before a game runs: one card per player
/// slot, with an ellipse that reads "A" until the slot has a controller and a check mark
/// once it does.
/// </summary>
public partial class PlayerJoinOverlay : ContentView
{
    /// <summary>The colours of the player slots, by player.</summary>
    private static readonly Color[] PlayerColors =
    [
        Color.FromArgb("#38C9F2"), // cyan
        Color.FromArgb("#FF6AD5"), // magenta
        Color.FromArgb("#FFCC3D"), // yellow
        Color.FromArgb("#39D98A"), // green
    ];

    private const string PulseAnimation = "JoinPulse";

    /// <summary>
    /// Ellipses of unclaimed slots from the most recent Render; the pulse reads this list on every
    /// tick, so a redraw changes which views pulse.
    /// </summary>
    private readonly List<View> _waiting = [];
    private GameInputService? _input;
    private PlayerJoinSession? _session;

    public PlayerJoinOverlay()
    {
        InitializeComponent();
    }

    /// <summary>Starts the join screen for a session. The overlay reads everything it
    /// shows from the session.</summary>
    public void Show(PlayerJoinSession session, GameInputService input)
    {
        // Hiding first detaches the Changed handler of any earlier session and aborts a running
        // pulse, so a second Show never leaves two handlers or two animations.
        Hide();

        _session = session;
        _input = input;
        _session.Changed += OnSessionChanged;
        Render();

        IsVisible = true;
        // v runs from 0 to 1 every 1600 ms, so the cosine term goes 1, 0, 1 and opacity goes 1.0
        // at v=0, 0.45 at v=0.5, and back to 1.0.
        this.Animate(PulseAnimation, v =>
            _waiting.ForEach(view => view.Opacity = 0.45 + (0.55 * (0.5 + (0.5 * Math.Cos(v * 2.0 * Math.PI))))),
            length: 1600,
            repeat: () => true);
    }

    /// <summary>Stops the pulse and lets go of the session without cancelling it.</summary>
    public void Hide()
    {
        this.AbortAnimation(PulseAnimation);

        if (_session is not null)
        {
            _session.Changed -= OnSessionChanged;
        }

        _session = null;
        _input = null;
        IsVisible = false;
    }

    /// <summary>
    /// Any session change, however small, triggers a full rebuild of the cards.
    /// </summary>
    private void OnSessionChanged(object? sender, EventArgs e) => Render();

    private void Render()
    {
        // After Hide both references are null, so a late call draws nothing.
        if (_session is null || _input is null)
        {
            return;
        }

        var setup = _session.Setup;
        // A slot holding an id that is not among the current devices falls back to the name
        // "Controller" below.
        var names = _input.Devices.ToDictionary(d => d.Id, d => d.Name);

        // Controllers still missing for the number of players asked for.
        var joined = setup.Slots.Count(s => s is not null);
        // This compares the player count with every connected gamepad, not with empty slots: 3
        // players and 1 gamepad gives "Connect 2 more controllers". Zero or less falls through to
        // the joined count.
        var missing = setup.Count - _input.GamepadCount;

        // Both lists are emptied together so the pulse never keeps animating cards that are no
        // longer in the layout.
        _waiting.Clear();
        SlotsLayout.Children.Clear();

        for (var i = 0; i < setup.Count; i++)
        {
            var id = setup.Slots[i];
            SlotsLayout.Children.Add(SlotCard(i + 1, id is null ? null : names.GetValueOrDefault(id, "Controller")));
        }

        // A complete setup shows "Ready!" whatever the player count.
        TitleLabel.Text = setup.IsComplete ? "Ready!"
            : setup.Count == 1 ? "Who's playing?"
            : $"{setup.Count} players";
        SubtitleLabel.Text = setup.Count == 1
            ? "Press A on the controller you want to play with"
            : "Each player presses A on their own controller, in player order";
        StatusLabel.Text = setup.IsComplete ? "Starting…"
            : missing > 0 ? $"Connect {missing} more controller{(missing == 1 ? "" : "s")}"
            : $"{joined} of {setup.Count} joined";

        // B's meaning in the hint depends on whether anyone has joined yet.
        HintLabel.Text = joined == 0
            ? "A  Join     B  Back     Home  Quit game"
            : "A  Join     B  Leave your slot     Home  Quit game";
    }

    private Border SlotCard(int player, string? controllerName)
    {
        // Colours cycle with modulo, so player 5 gets index (5-1)%4 = 0 and is cyan again.
        var color = PlayerColors[(player - 1) % PlayerColors.Length];
        var joined = controllerName is not null;

        // The player's colour when claimed, a thin circle of it when waiting
        var ellipse = new Border
        {
            WidthRequest = 64,
            HeightRequest = 64,
            StrokeShape = new Ellipse(),
            StrokeThickness = joined ? 0 : 2,
            Stroke = color,
            BackgroundColor = joined ? color : Colors.Transparent,
            HorizontalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = joined ? "✓" : "A",
                FontFamily = "OpenSansSemibold",
                FontSize = 28,
                TextColor = joined ? Color.FromArgb("#06101F") : color,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            },
        };

        // Only unclaimed ellipses join the pulse; claimed ones keep their default full opacity.
        if (!joined)
        {
            _waiting.Add(ellipse);
        }

        // A waiting card has a faint dashed outline (6 on, 4 off), and a claimed card has a solid
        // outline in the player's colour over a tint of that colour.
        return new Border
        {
            WidthRequest = 210,
            HeightRequest = 230,
            Margin = new Thickness(10),
            Padding = new Thickness(16, 22),
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Stroke = joined ? color : Color.FromArgb("#33FFFFFF"),
            StrokeThickness = joined ? 3 : 1.5,
            StrokeDashArray = joined ? null : [6, 4],
            BackgroundColor = joined ? color.WithAlpha(0.18f) : Color.FromArgb("#0FFFFFFF"),
            Content = new VerticalStackLayout
            {
                Spacing = 16,
                Children =
                {
                    new Label
                    {
                        Text = $"PLAYER {player}",
                        FontFamily = "OpenSansSemibold",
                        FontSize = 15,
                        CharacterSpacing = 2,
                        TextColor = color,
                        HorizontalOptions = LayoutOptions.Center,
                    },
                    ellipse,
                    new Label
                    {
                        Text = controllerName ?? "Press A to join",
                        FontFamily = joined ? "OpenSansSemibold" : "OpenSansRegular",
                        FontSize = 15,
                        TextColor = joined ? Colors.White : Color.FromArgb("#BCD0EA"),
                        HorizontalOptions = LayoutOptions.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                        MaxLines = 2,
                        LineBreakMode = LineBreakMode.TailTruncation,
                    },
                },
            },
        };
    }
}
