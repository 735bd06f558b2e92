// A castle skin id (CastleSkinDatabase: -1 default, 0 and up the skins, -3 the agent's) or one of these states.
public enum CastleState
{
    Dead = -4,
    Offline = -2
}
