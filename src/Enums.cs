#region Suits Enum

/// <summary>
/// Suits
/// </summary>
public enum Suits
{
    /// <summary>
    /// Default value 0, so an uninitialised Suits field reads as none rather than a real suit.
    /// </summary>
    none,
    circle,
    triangle,
    cross,
    square,
    star,
    Whot
}
#endregion

#region Player Type Enum

/// <summary>
/// Player Type
/// </summary>
public enum PlayerType
{
    Human,
    AI,
}
#endregion

#region Player Stat Enum

/// <summary>
/// Player Stat
/// </summary>
public enum PlayerStat
{
    Starting,
    Playing,

    GameEnded,
    Winner,
    Disqualified,
}
#endregion

#region Match Stat Enum

/// <summary>
/// Match Stat
/// </summary>
public enum MatchStat
{
    offline,
    online,
}
#endregion

#region Positions Enum

/// <summary>
/// Positions
/// </summary>
public enum Positions
{
    /// <summary>
    /// Default value 0, so positions start unassigned until a finish is recorded.
    /// </summary>
    NotAssignedYet,
    First,
    Second,
    Third,
    Last,
}
#endregion
