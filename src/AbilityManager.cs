using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Applies one card ability for the MatchManager it sits under (on its object or a child). "self" is the player
/// whose card it is (the turn holder), "opponent" the other one. Health, shield, mana and income never go below 0.
/// </summary>
public class AbilityManager : MonoBehaviour
{
    private MatchManager _matchManager;

    private MatchManager MatchManager
    {
        get
        {
            if (_matchManager == null)
                _matchManager = GetComponentInParent<MatchManager>(true);
            return _matchManager;
        }
    }

    public void ProcessAbility(Ability ability, PlayerData self, PlayerData opponent)
    {
        switch (ability.effect)
        {
            case AbilityEffect.SelectChoise:
                // The choice stays pending on the MatchManager (IncomeCard) until ChooseAbility applies the
                // chosen option. An agent picks on its own; an offline player is asked again on reconnect.
                var player = GetActivePlayer(self);
                if (player != null)
                    player.RpcRequestUserChoice(ability);
                return;

            case AbilityEffect.DiscardCard:
                // The player picks `value` cards of the opponent's hand; a hand that small goes whole.
                if (opponent.HandCard.Count <= ability.value)
                {
                    MatchManager.BurnOpponentAllCard();
                    return;
                }

                var discardingPlayer = GetActivePlayer(self);
                if (discardingPlayer != null)
                    discardingPlayer.TargetSetDiscardPanel(ability.value);
                return;

            case AbilityEffect.DiscardCardTrigger:
                MatchManager.DiscardAllCard(ability.target);
                return;
        }

        foreach (var target in GetTargets(ability.target, self, opponent))
        {
            ApplyEffect(ability.effect, ability.value, target, self);
        }
    }

    private void ApplyEffect(AbilityEffect effect, int value, PlayerData target, PlayerData self)
    {
        int healthBefore = target.Health;
        int shieldBefore = target.Shield;

        switch (effect)
        {
            case AbilityEffect.Damage:
                int shieldDamage = Math.Min(target.Shield, value);
                target.Shield -= shieldDamage;
                target.Health = Math.Max(target.Health - (value - shieldDamage), 0);
                break;
            case AbilityEffect.DamageHp:
                target.Health = Math.Max(target.Health - value, 0);
                break;
            case AbilityEffect.DamageShield:
                target.Shield = Math.Max(target.Shield - value, 0);
                break;
            case AbilityEffect.Heal:
                target.Health = Math.Max(target.Health + value, 0);
                break;
            case AbilityEffect.HealShield:
                target.Shield = Math.Max(target.Shield + value, 0);
                break;
            case AbilityEffect.GainIncomeRed:
                target.RedIncome = Math.Max(target.RedIncome + value, 0);
                break;
            case AbilityEffect.GainIncomeGreen:
                target.GreenIncome = Math.Max(target.GreenIncome + value, 0);
                break;
            case AbilityEffect.GainIncomeBlue:
                target.BlueIncome = Math.Max(target.BlueIncome + value, 0);
                break;
            case AbilityEffect.GainManaRed:
                target.RedMana = Math.Max(target.RedMana + value, 0);
                break;
            case AbilityEffect.GainManaGreen:
                target.GreenMana = Math.Max(target.GreenMana + value, 0);
                break;
            case AbilityEffect.GainManaBlue:
                target.BlueMana = Math.Max(target.BlueMana + value, 0);
                break;
        }

        // Damage a player does to their own castle, for the damageSelfTotalWin / multiSelfDamageCardsWin stats.
        int lost = healthBefore - target.Health + shieldBefore - target.Shield;
        if (target == self && lost > 0 && IsDamage(effect))
        {
            self.StatsMetrics.DamageSelfTotal += lost;
            self.StatsMetrics.MultiSelfDamage += 1;
        }
    }

    private static bool IsDamage(AbilityEffect effect)
    {
        return effect == AbilityEffect.Damage || effect == AbilityEffect.DamageHp || effect == AbilityEffect.DamageShield;
    }

    private static IEnumerable<PlayerData> GetTargets(AbilityTarget target, PlayerData self, PlayerData opponent)
    {
        switch (target)
        {
            case AbilityTarget.Self:
                return new[] { self };
            case AbilityTarget.Opponent:
                return new[] { opponent };
            case AbilityTarget.BothPlayer:
                return new[] { self, opponent };
            default:
                return Array.Empty<PlayerData>();
        }
    }

    private static Player GetActivePlayer(PlayerData playerData)
    {
        if (playerData.Conn != null && playerData.Conn.identity != null)
        {
            return playerData.Conn.identity.GetComponent<Player>();
        }

        return null;
    }
}
