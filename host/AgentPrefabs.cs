// The host's bot prefabs: the CardGameAgent the server's MatchMaker instantiates for a match against the bot, with
// its BehaviorParameters (the action branches its code reads: action, own card, mana colour, enemy card) and the
// server's deck it looks cards up in.
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using UnityEngine;

namespace Host
{
    public static class AgentPrefabs
    {
        static GameObject agent;

        /// <summary>Sets the MatchMaker's agent prefabs (the current and the older bot are the same template here).</summary>
        public static void Wire(MatchMaker matchMaker)
        {
            Prefabs.Wire(matchMaker, "cardGameAgentPrefabNew", Agent());
            Prefabs.Wire(matchMaker, "cardGameAgentPrefabOld", Agent());
        }

        static GameObject Agent()
        {
            if (agent != null) return agent;
            agent = Prefabs.Template("CardGameAgent");
            agent.AddComponent<BehaviorParameters>().ActionSpec = ActionSpec.MakeDiscrete(5, 10, 3, 10);
            Prefabs.Wire(agent.AddComponent<CardGameAgent>(), "serverDeck", MatchPrefabs.ServerDeck());
            return agent;
        }
    }
}
