/// <summary>
/// A card's team status. Available is the default (0); a monster in a team or in the PvP defence
/// team is refused as fuel or for sale, and its card shows the team or PvP label.
/// </summary>
public enum MonsterFusability
{
    Available,
    InTeam,
    InPvp
}
