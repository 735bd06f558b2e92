// Stored as a number in the deck data, so the values stay fixed.
public enum AbilityEffect
{
    Damage = 0,
    DamageHp = 1,
    DamageShield = 2,
    Heal = 3,
    HealShield = 4,
    GainIncomeRed = 5,
    GainIncomeGreen = 6,
    GainIncomeBlue = 7,
    GainManaRed = 8,
    GainManaGreen = 9,
    GainManaBlue = 10,
    SelectChoise = 11,
    DiscardCard = 12,
    DiscardCardTrigger = 13
}
