/*
 * Collects launcher navigation input from two sources and sends it to a single handler: keyboard
 * keys caught at the WinUI window's root content, and gamepad buttons and left-stick movement from
 * GameInputService. Attach first calls Detach, so only one handler and one set of subscriptions
 * are ever active. Directional input starts a shared dispatcher timer that re-sends the held key
 * after a delay and then at a shorter interval. Other keys are sent once through
 * UiSounds.Dispatch. The static fields hold the state these event handlers share, and Detach
 * resets it.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.Maui;
using Microsoft.Maui.Dispatching;
using Microsoft.Extensions.DependencyInjection;
using Alratra.Hub.Core.Input;
using Alratra.Hub.Services;
using Alratra.Hub.Services.Input;

namespace Alratra.Hub;

/// <summary>
/// The launcher's own keyboard and connected-controller input.
///
/// Keys are taken at the window's root content before focused controls handle them; the game
/// input service supplies the controller buttons and sticks while the launcher is attached.
/// </summary>
internal static class LauncherKeys
{
    /// <summary>
    /// Stick crossings become directional presses, with separate release thresholds so a thumb
    /// resting near the deadzone cannot chatter and repeat movement continuously.
    /// </summary>
    private const float StickPress = 0.6f;
    private const float StickRelease = 0.3f;
    /// <summary>
    /// The first repeat comes 400 ms after a press and later ones every 130 ms. Holding a direction
    /// for one second sends it at 0, 400, 530, 660, 790 and 920 ms, six dispatches in all.
    /// </summary>
    private static readonly TimeSpan RepeatDelay = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(130);
    private static UIElement? _root;
    private static Func<LauncherKey, bool>? _handler;
    private static GameInputService? _input;
    private static IDisposable? _capture;
    private static IDispatcherTimer? _repeat;
    /// <summary>
    /// Only one direction repeats at a time. Starting another direction replaces this value.
    /// </summary>
    private static LauncherKey? _held;
    /// <summary>
    /// Holds -1, 0 or 1 per axis. OnAxesChanged compares against it so that only changes of
    /// direction press or release.
    /// </summary>
    private static int _stickDirectionX;
    private static int _stickDirectionY;

    public static void Attach(Func<LauncherKey, bool> handler)
    {
        Detach();
        // If there is no MAUI window or it has no native content, Attach returns with everything
        // already cleared by Detach.
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (window?.Content is null)
        {
            return;
        }

        _handler = handler;
        _root = window.Content;
        _root.PreviewKeyDown += OnPreviewKeyDown;

        // Controller input is optional. Without the service only the keyboard path is wired.
        _input = IPlatformApplication.Current?.Services.GetService<GameInputService>();
        if (_input is not null)
        {
            _input.ButtonChanged += OnButtonChanged;
            _input.AxesChanged += OnAxesChanged;
            _capture = _input.Capture(consumeKeyboard: false);
        }
    }

    public static void Detach()
    {
        if (_root is not null)
        {
            _root.PreviewKeyDown -= OnPreviewKeyDown;
        }

        _root = null;
        _handler = null;

        if (_input is not null)
        {
            _input.ButtonChanged -= OnButtonChanged;
            _input.AxesChanged -= OnAxesChanged;
        }

        _capture?.Dispose();
        _capture = null;
        _input = null;
        // The timer object is kept for reuse. Only its state is stopped here.
        StopRepeat();
        _stickDirectionX = _stickDirectionY = 0;
    }

    private static void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys with no mapping are left unhandled, so focused controls receive them as usual.
        if (_handler is null || Map(e.Key) is not { } key)
        {
            return;
        }

        // Handled is set only when the handler accepts the key. Declined keys still reach the
        // focused control.
        if (UiSounds.Dispatch(_handler, key))
        {
            e.Handled = true;
        }
    }

    private static LauncherKey? Map(Windows.System.VirtualKey key)
    {
        return key switch
        {
            Windows.System.VirtualKey.Left => LauncherKey.Left,
            Windows.System.VirtualKey.Right => LauncherKey.Right,
            Windows.System.VirtualKey.Up => LauncherKey.Up,
            Windows.System.VirtualKey.Down => LauncherKey.Down,
            Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Space => LauncherKey.Activate,
            Windows.System.VirtualKey.Escape => LauncherKey.Back,
            Windows.System.VirtualKey.X => LauncherKey.Store,
            Windows.System.VirtualKey.Y => LauncherKey.Options,
            Windows.System.VirtualKey.PageUp => LauncherKey.PreviousTab,
            Windows.System.VirtualKey.PageDown => LauncherKey.NextTab,
            _ => null
        };
    }

    private static void OnButtonChanged(object? sender, GamepadButtonEventArgs e)
    {
        // Only press and release transitions matter. Other button changes are ignored.
        if (!e.Change.PressedChanged)
        {
            return;
        }

        // The shoulder buttons change tabs first and fall back to moving left/right when the
        // tab change is not handled.
        if (e.Change.IsPressed
            && e.Change.Button is GamepadButton.LB or GamepadButton.RB
            && _handler is not null
            && UiSounds.Dispatch(_handler, e.Change.Button == GamepadButton.LB
                ? LauncherKey.PreviousTab
                : LauncherKey.NextTab))
        {
            return;
        }

        // LB and RB reach this point on release, or when the tab change was declined. They then
        // act as Left and Right, starting or stopping the repeat.
        LauncherKey? key = e.Change.Button switch
        {
            GamepadButton.LB or GamepadButton.DPadLeft => LauncherKey.Left,
            GamepadButton.RB or GamepadButton.DPadRight => LauncherKey.Right,
            GamepadButton.DPadUp => LauncherKey.Up,
            GamepadButton.DPadDown => LauncherKey.Down,
            GamepadButton.A => LauncherKey.Activate,
            GamepadButton.B => LauncherKey.Back,
            GamepadButton.X => LauncherKey.Store,
            GamepadButton.Y => LauncherKey.Options,
            _ => null
        };
        if (key is not { } launcherKey)
        {
            return;
        }

        // A release stops the repeat only for the key being held. Releasing an earlier direction
        // after pressing a newer one leaves the newer one repeating.
        if (!e.Change.IsPressed)
        {
            if (_held == launcherKey)
            {
                StopRepeat();
            }

            return;
        }

        if (launcherKey is LauncherKey.Left or LauncherKey.Right or LauncherKey.Up or LauncherKey.Down)
        {
            StartRepeat(launcherKey);
        }
        else if (_handler is not null)
        {
            UiSounds.Dispatch(_handler, launcherKey);
        }
    }

    private static void OnAxesChanged(object? sender, GamepadAxesEventArgs e)
    {
        // On the Y axis a negative direction maps to Up.
        int directionX = Direction(e.State.Axis(GamepadAxis.LeftX), _stickDirectionX);
        int directionY = Direction(e.State.Axis(GamepadAxis.LeftY), _stickDirectionY);
        // Only a change acts. A stick flicked straight from -1 to 1 starts the new direction
        // without first stopping.
        if (directionX != _stickDirectionX)
        {
            _stickDirectionX = directionX;
            if (directionX == 0)
            {
                StopRepeatIf(LauncherKey.Left, LauncherKey.Right);
            }
            else
            {
                StartRepeat(directionX < 0 ? LauncherKey.Left : LauncherKey.Right);
            }
        }

        if (directionY != _stickDirectionY)
        {
            _stickDirectionY = directionY;
            if (directionY == 0)
            {
                StopRepeatIf(LauncherKey.Up, LauncherKey.Down);
            }
            else
            {
                StartRepeat(directionY < 0 ? LauncherKey.Up : LauncherKey.Down);
            }
        }
    }

    private static int Direction(float value, int current)
    {
        if (value <= -StickPress)
        {
            return -1;
        }

        if (value >= StickPress)
        {
            return 1;
        }

        // Between the two thresholds the previous direction holds. With current 1, a value of 0.45
        // stays 1 and 0.2 gives 0. From 0, a value of 0.45 stays 0.
        return Math.Abs(value) < StickRelease ? 0 : current;
    }

    private static void StopRepeatIf(LauncherKey first, LauncherKey second)
    {
        // A centred stick stops the repeat only for its own axis, so a direction from the D-pad or
        // the other axis keeps repeating.
        if (_held == first || _held == second)
        {
            StopRepeat();
        }
    }

    private static void StartRepeat(LauncherKey key)
    {
        if (_handler is not null)
        {
            // The press is dispatched at once. The timer supplies only the repeats.
            UiSounds.Dispatch(_handler, key);
        }

        _held = key;
        if (_repeat is null)
        {
            // The timer is created once, lazily. Without an application dispatcher the press is
            // still sent, but nothing repeats.
            _repeat = Microsoft.Maui.Controls.Application.Current?.Dispatcher.CreateTimer();
            if (_repeat is null)
            {
                return;
            }

            _repeat.Tick += (_, _) =>
            {
                // The first tick arrives after RepeatDelay, and this line switches later ticks to
                // the shorter interval.
                _repeat.Interval = RepeatInterval;
                if (_held is { } held && _handler is not null)
                {
                    UiSounds.Dispatch(_handler, held);
                }
            };
        }

        // Restarting resets the delay, so each new direction waits the full 400 ms before it
        // repeats.
        _repeat.Stop();
        _repeat.Interval = RepeatDelay;
        _repeat.Start();
    }

    private static void StopRepeat()
    {
        // Clearing the key also makes any tick already queued do nothing.
        _held = null;
        _repeat?.Stop();
    }
}
