using System;
using System.Collections.Generic;

// One effect of a card. A SelectChoise ability holds its three options (red, green, blue buttons) in choices;
// the chosen option is applied as an ability of its own.
[Serializable]
public class Ability
{
    public string id;
    public AbilityEffect effect;
    public AbilityTarget target;
    public int value;
    public string title;
    public string subtitle;
    public List<Ability> choices = new List<Ability>();
}
