/// <summary>
/// Strength of a haptic pulse; HapticManager only writes its name to the log.
/// </summary>
public enum HapticStrength
{
    Weak,
    Medium,
    Long
}
