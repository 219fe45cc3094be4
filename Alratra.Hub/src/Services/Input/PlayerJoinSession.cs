using Microsoft.Maui.Dispatching;
using Alratra.Hub.Core.Input;

namespace Alratra.Hub.Services.Input;

/// <summary>
/// Collects controllers into player seats on top of the device service.
/// A takes the next free seat, B frees the seat it holds or, when no seat is
/// taken, cancels the setup; Guide does nothing here and Escape cancels. A
/// disconnected device leaves its seat. Once every seat is taken the setup
/// is confirmed after <see cref="ConfirmTime"/> unless a seat changes first.
/// </summary>
public sealed class PlayerJoinSession : IDisposable
{
    public static readonly TimeSpan ConfirmTime = TimeSpan.FromMilliseconds(800);

    private readonly GameInputService _input;
    private readonly IDisposable _hold;
    private readonly IDispatcherTimer _confirm;
    /// <summary>
    /// Completes exactly once; Finish checks it before doing anything else.
    /// </summary>
    private readonly TaskCompletionSource<PlayerSetupOutcome> _done = new();

    public PlayerJoinSession(GameInputService input, IDispatcher dispatcher, int count)
    {
        _input = input;
        Setup = new PlayerSetup(count);
        _confirm = dispatcher.CreateTimer();
        _confirm.Interval = ConfirmTime;
        _confirm.IsRepeating = false;
        // Confirms only if no seat changed during the interval, since each change restarts or
        // stops it.
        _confirm.Tick += (_, _) => Finish(PlayerSetupOutcome.Assigned);
        // The returned handle is released in Finish, whatever the outcome.
        _hold = _input.BeginPlayerSetup();
        _input.ButtonChanged += OnButtonChanged;
        _input.DeviceChanged += OnDeviceChanged;
        _input.KeyChanged += OnKeyChanged;
    }

    public PlayerSetup Setup { get; }

    public Task<PlayerSetupOutcome> Completion => _done.Task;

    public event EventHandler? Changed;

    public void Cancel() => Finish(PlayerSetupOutcome.Cancelled);

    /// <summary>
    /// Disposing an unfinished session reports it as cancelled; after Finish it does nothing.
    /// </summary>
    public void Dispose() => Cancel();

    private void OnButtonChanged(object? sender, GamepadButtonEventArgs e)
    {
        if (!e.Change.PressedChanged || !e.Change.IsPressed) return;

        switch (e.Change.Button)
        {
            case GamepadButton.A
                 when Setup.Join(e.Device.Id) > 0:
                _input.Vibrate(e.Device, TimeSpan.FromMilliseconds(120), 0.6);
                OnSlotsChanged();
                break;
            case GamepadButton.B:
                if (Setup.Leave(e.Device.Id))
                {
                    OnSlotsChanged();
                }
                else if (Setup.IsEmpty)
                {
                    Cancel();
                }
                break;
        }
    }

    private void OnDeviceChanged(object? sender, DeviceChangedEventArgs e)
    {
        if (!e.Connected)
        {
            Setup.Leave(e.Device.Id);
        }

        // Runs for connections too, so listeners see every device change.
        OnSlotsChanged();
    }

    private void OnKeyChanged(object? sender, KeyInput e)
    {
        if (e.IsDown && !e.IsRepeat && e.Code == "Escape") Cancel();
    }

    private void OnSlotsChanged()
    {
        if (Setup.IsComplete)
        {
            // Not restarted while running, so a change that leaves the setup complete keeps the
            // original deadline.
            if (!_confirm.IsRunning) _confirm.Start();
        }
        else
        {
            _confirm.Stop();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Finish(PlayerSetupOutcome outcome)
    {
        // Guards against a second finish, such as the confirm tick racing Escape or Dispose.
        if (_done.Task.IsCompleted) return;
        _confirm.Stop();
        _input.ButtonChanged -= OnButtonChanged;
        _input.DeviceChanged -= OnDeviceChanged;
        _input.KeyChanged -= OnKeyChanged;

        if (outcome == PlayerSetupOutcome.Assigned)
        {
            // Seats are assigned only on confirm, before the hold is released.
            _input.AssignPlayers(Setup.Slots.ToList());
        }

        // Handlers are removed before the hold is released, so no input reaches the session
        // afterwards.
        _hold.Dispose();
        _done.TrySetResult(outcome);
    }
}
