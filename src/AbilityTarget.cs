// Relative to the player whose card it is. Stored as a number in the deck data.
public enum AbilityTarget
{
    Self = 0,
    Opponent = 1,
    BothPlayer = 2
}
