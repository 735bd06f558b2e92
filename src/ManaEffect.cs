/// <summary>
/// Shows the change of a mana pool as a moving number, the same way as health changes.
/// </summary>
public class ManaEffect : DamageHealthEffect
{
    public void ShowManaDamage(int manaAmount)
    {
        ShowHealthDamage(manaAmount);
    }
}
