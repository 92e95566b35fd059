using System;

/// <summary>
/// A hosted server as it is listed under Servers, until the match starts or the host cancels.
/// </summary>
[Serializable]
public class Server
{
    public string ServerName;
    public string HostName;
    public int Stake;
    public int AmountOfPlayersAlreadyJoined = 1;
    public bool JoiningOver;
    public string JoinerName1;
    public string JoinerName2;
    public string JoinerName3;
    public int PlayersRecievedStartResponse;
    public string UpdatedDate;

    public Server(string serverName, string hostName, string joinerName1, int stake, string creationTime)
    {
        ServerName = serverName;
        HostName = hostName;
        JoinerName1 = joinerName1;
        Stake = stake;
        UpdatedDate = creationTime;
    }
}
