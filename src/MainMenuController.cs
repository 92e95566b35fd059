/*
 * Switches the menu panels so that one shows at a time, lists found servers as buttons that join
 * them on click, and hands off to the game scene. Program fills the public fields before calling
 * SetupTheMenu, and other objects reach the menu through Instance, which Awake sets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MainMenuController : MonoBehaviour
{
    #region PUBLIC_VARIABLES

    public static MainMenuController Instance;
    [Header("Hosting screen")] public Text HostingGameInfoDisplay;
    public Text HostingInstructionText;
    public GameObject HostingScreenCancelButton;
    [Header("Lobby")] public Text ServerIdDisplay;
    public Text Player1Name;
    public Text Player2Name;
    public Text Player3Name;
    public Text Player4Name;
    public GameObject StartMatchButton;
    [Header("Menu panels: 0 is the main menu, 7 the lobby")] public GameObject[] Menus;
    public int CurrentMenu;
    [Header("The server list")] public List<Button> ServerButtons = new List<Button>();

    #endregion

    #region UNITY_METHODS

    void Awake()
    {
        Instance = this;
    }

    #endregion

    #region MENUS

    /// <summary>
    /// Shows that menu panel alone and records it.
    /// </summary>
    public void ShowCertainMenu(int menu)
    {
        // An index outside the array hides every panel, yet CurrentMenu still records it.
        for (int i = 0; i < Menus.Length; i++)
        {
            Menus[i].SetActive(i == menu);
        }

        CurrentMenu = menu;
    }

    /// <summary>
    /// Back to the main menu with the hosting buttons hidden.
    /// </summary>
    public void SetupTheMenu()
    {
        ShowCertainMenu(0);
        HostingScreenCancelButton.SetActive(false);
        StartMatchButton.SetActive(false);
    }

    /// <summary>
    /// One entry in the server list for a server found. Its click joins that server.
    /// </summary>
    public void CreateNewServerButton(string serverName, string stake, long address, string playersJoined)
    {
        // The name is taken from the count before adding, so entries are numbered from 1, matching
        // the K of the join command.
        GameObject entry = new GameObject("Server " + (ServerButtons.Count + 1));
        Button button = entry.AddComponent<Button>();
        // Each listener keeps its own address, so a click joins that server however many entries
        // follow.
        button.onClick.AddListener(() => NetworkController.Instance.JoinThisServer(address));
        ServerButtons.Add(button);
        entry.AddComponent<Text>().text = serverName + "  stake " + stake + "  players " + playersJoined;
    }

    #endregion

    #region GAME_LOADING

    public void StartAnOnlineMatch(int numberOfPlayers)
    {
        // The player count is stored before the scene loads.
        GameManager.Instance.NumberOfPlayers = numberOfPlayers;
        LoadTheGame();
    }

    public void LoadTheGame()
    {
        SceneManager.LoadScene("Game");
    }

    #endregion
}
