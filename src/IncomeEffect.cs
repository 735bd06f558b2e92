/// <summary>
/// Shows the change of an income as a moving number, the same way as health changes.
/// </summary>
public class IncomeEffect : DamageHealthEffect
{
    public void ShowIncomeDamage(int incomeAmount)
    {
        ShowHealthDamage(incomeAmount);
    }
}
