// The side of a match as spectators see it: Player is the first registered player, Opponent the second.
public enum PlayerType
{
    None,
    Player,
    Opponent
}
