namespace Alratra.Hub.Core.Input;

/// <summary>
/// The join slots as data: who holds each one, and what joining and leaving mean.
///
/// Slots keep their PLAYER NUMBERS when somebody leaves. Taking the remaining
/// controllers down a number each would reshuffle which number belongs to the pad a
/// player started playing with, so a rejoin puts them back in the first free seat
/// rather than where the list fell.
/// </summary>
public sealed class PlayerSetup
{
    /// <summary>
    /// Index is player number minus one. A device id appears in at most one slot, because Join
    /// refuses ids that are already seated.
    /// </summary>
    private readonly string?[] _slots;

    public PlayerSetup(int count)
    {
        // At least one seat, so Slots is never empty and IsComplete and IsEmpty cannot both be
        // true.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        _slots = new string?[count];
    }

    public int Count => _slots.Length;

    /// <summary>Index 0 is player 1. Null is an empty seat.</summary>
    public IReadOnlyList<string?> Slots => _slots;

    public bool IsComplete => Array.TrueForAll(_slots, s => s is not null);
    public bool IsEmpty => Array.TrueForAll(_slots, s => s is null);

    /// <summary>The player number a device holds, 0 when it holds none.</summary>
    public int PlayerOf(string deviceId) => Array.IndexOf(_slots, deviceId) + 1;

    /// <summary>
    /// Hands the device the first free slot and returns its player number.
    /// 0 when the device is already seated or there is no seat left.
    /// </summary>
    public int Join(string deviceId)
    {
        // Returns 0 for an id already seated, so a repeated join never takes a second seat.
        if (PlayerOf(deviceId) is not 0) return 0;

        // The lowest free index, so a rejoin fills the gap a leaver made rather than the end.
        var seat = Array.IndexOf(_slots, null);
        if (seat < 0) return 0;
        _slots[seat] = deviceId;
        return seat + 1;
    }

    /// <summary>False when the device never held a seat.</summary>
    public bool Leave(string deviceId)
    {
        var seat = Array.IndexOf(_slots, deviceId);
        if (seat < 0) return false;
        _slots[seat] = null;
        return true;
    }
}

public enum PlayerSetupOutcome
{
    Assigned,
    Cancelled,
    NotEnoughControllers,
    InvalidCount,
    Busy,
}
