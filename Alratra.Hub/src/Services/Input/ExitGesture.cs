using Microsoft.Maui.Dispatching;
using Alratra.Hub.Core.Input;

namespace Alratra.Hub.Services.Input;

/// <summary>
/// Asks to leave the running game when the player holds Start and Select
/// together for <see cref="HoldTime"/>, or presses the Guide button once.
/// When enabled, holding Escape on the keyboard counts as the same gesture.
/// The exit is requested at most once.
/// </summary>
public sealed class ExitGesture : IDisposable
{
    /// <summary>
    /// A chord held this long, or Escape held this long when enabled, requests the exit.
    /// </summary>
    public static readonly TimeSpan HoldTime = TimeSpan.FromSeconds(1);

    private readonly GameInputService _input;
    private readonly bool _includeEscape;
    private readonly Action _onExit;
    private readonly IDispatcherTimer _timer;
    /// <summary>
    /// Set on the first exit so later Guide presses or timer ticks do nothing.
    /// </summary>
    private bool _fired;

    public ExitGesture(GameInputService input, IDispatcher dispatcher, bool includeEscape, Action onExit)
    {
        _input = input;
        _includeEscape = includeEscape;
        _onExit = onExit;
        _timer = dispatcher.CreateTimer();
        _timer.Interval = HoldTime;
        // One tick per hold: releasing and pressing again restarts the full second.
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => Fire();
        _input.ButtonChanged += OnButtonChanged;
        _input.KeyChanged += OnKeyChanged;
    }

    public void Dispose()
    {
        _timer.Stop();
        _input.ButtonChanged -= OnButtonChanged;
        _input.KeyChanged -= OnKeyChanged;
    }

    private void OnButtonChanged(object? sender, GamepadButtonEventArgs e)
    {
        var change = e.Change;
        // Only press and release edges matter; other changes to the same button are ignored.
        if (!change.PressedChanged) return;

        // The Guide button exits at once: no hold is needed.
        if (change.Button == GamepadButton.Home && change.IsPressed)
        {
            Fire();
            return;
        }

        if (change.Button is GamepadButton.Start or GamepadButton.Select)
        {
            // Either order is the same held button. State already reflects
            // this change when handlers run.
            var state = _input.StateOf(e.Device);
            // A missing state counts as not holding, which stops any running timer.
            Hold(state is not null
                 && state.IsPressed(GamepadButton.Start)
                 && state.IsPressed(GamepadButton.Select));
        }
    }

    private void OnKeyChanged(object? sender, KeyInput e)
    {
        // Key repeats are skipped so a held Escape does not restart the timer.
        if (!_includeEscape || e.Code != "Escape" || e.IsRepeat) return;
        Hold(e.IsDown);
    }

    private void Hold(bool holding)
    {
        if (!holding)
        {
            _timer.Stop();
        }
        else if (!_timer.IsRunning)
        {
            _timer.Start();
        }
    }

    private void Fire()
    {
        // Stops the timer even when the Guide button fires, so a hold in progress cannot tick
        // later.
        _timer.Stop();
        if (_fired) return;
        _fired = true;
        _onExit();
    }
}
