/// <summary>
/// Lists sound kinds by name, numbered from zero in declaration order.
/// </summary>
public enum SoundType
{
    Discard,
    Delay,
    Shuffle,
    DelayOne,
    Turn,
    Spectator,
    Smile,
    Timer,
    ErrorAction,
    AchievementPopup
}
