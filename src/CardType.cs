// The mana colour a card is paid with. Stored as a number in the deck data.
public enum CardType
{
    Red = 0,
    Green = 1,
    Blue = 2
}
