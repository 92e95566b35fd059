using System;

/// <summary>
/// A started online game under GameSessions/ServerID, which every device listens to.
/// </summary>
[Serializable]
public class GameSessions
{
    public string Player1Name;
    public string Player2Name;
    public string Player3Name;
    public string Player4Name;
    public int PlayersRecievedResponse;
    public string CurrentlySharedCard;

    public GameSessions(string player1Name, string player2Name, string player3Name, string player4Name)
    {
        Player1Name = player1Name;
        Player2Name = player2Name;
        Player3Name = player3Name;
        Player4Name = player4Name;
    }
}
