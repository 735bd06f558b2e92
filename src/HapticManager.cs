/// <summary>
/// Haptic feedback for match and lobby events. This build runs with no vibration device,
/// so a pulse is only written to the log.
/// </summary>
public static class HapticManager
{
    public static void Play(HapticStrength strength)
    {
        LogInit.Info($"Haptic: {strength}");
    }
}
