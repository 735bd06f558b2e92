using System;
using System.Collections.Generic;

// One card of a deck. Title and description are not stored here: the UI reads the localization keys
// card.title.{id} and card.description.{id}, and the sprite "{id}_0" comes from the "Cards" atlas.
[Serializable]
public class Card
{
    public string id;
    public CardType type;
    public int coast;
    public List<Ability> abilities = new List<Ability>();
}
