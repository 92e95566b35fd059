using System;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    #region PUBLIC_VARIABLES

    public static GameManager Instance;
    public GameSettings mainGameSettings = new GameSettings();
    public PlayerDetails[] PlayerStats =
        { new PlayerDetails(), new PlayerDetails(), new PlayerDetails(), new PlayerDetails() };
    public string[] onlinePlayerNames = new string[4];
    [Header("The online game")] public string ServerID;
    public int NumberOfPlayers;
    // This device's seat: the host is 0, joiners 1 to 3.
    public byte DeviceLoc;
    public int HowManyPlayersHasResponed;

    #endregion

    #region UNITY_METHODS

    void Awake()
    {
        Instance = this;
    }

    #endregion

    #region ONLINE_GAME_SETUP

    /// <summary>
    /// A fresh ID for each server created. It also names the server and its GameSessions entry.
    /// </summary>
    public void GenerateNewID()
    {
        ServerID = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Sets up an online game of that many players with this device at that seat. Seat 0 plays
    /// first and no player has responded yet.
    /// </summary>
    public void SetUpNewGameForSingleOnline(int numberOfPlayers, byte deviceLoc)
    {
        NumberOfPlayers = numberOfPlayers;
        DeviceLoc = deviceLoc;
        BoardManager.Instance.Turn = 0;
        HowManyPlayersHasResponed = 0;
        print("Online game of " + numberOfPlayers + " players set up, this device at seat " + deviceLoc);
    }

    #endregion
}

[Serializable]
public class GameSettings
{
    // The player's name, empty until the player creates an account.
    public string Username = string.Empty;
}

[Serializable]
public class PlayerDetails
{
    public string playerName;
}
