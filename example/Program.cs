// The start: does the engine's part. It creates the game's objects as the menu scene would, runs
// the frame loop until quit, and reads a player's clicks and entries as one command a line.
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// Builds every object on this thread before Run makes it the main thread. AddComponent calls
    /// each Awake at once, and the Instance fields are set there.
    /// </summary>
    static void Main()
    {
        new GameObject("GameManager").AddComponent<GameManager>();
        MainMenuController menu = new GameObject("MainMenu").AddComponent<MainMenuController>();
        menu.HostingGameInfoDisplay = Label("HostingGameInfoDisplay");
        menu.HostingInstructionText = Label("HostingInstructionText");
        menu.ServerIdDisplay = Label("ServerIdDisplay");
        menu.Player1Name = Label("Player1Name");
        menu.Player2Name = Label("Player2Name");
        menu.Player3Name = Label("Player3Name");
        menu.Player4Name = Label("Player4Name");
        menu.HostingScreenCancelButton = new GameObject("HostingScreenCancelButton");
        menu.StartMatchButton = new GameObject("StartMatchButton");
        // Eight panels, one for each index from 0 to 7 that ShowCertainMenu may be given.
        menu.Menus = new GameObject[8];
        for (int i = 0; i < menu.Menus.Length; i++) menu.Menus[i] = new GameObject("Menu" + i);
        // This call must follow every assignment above. It shows panel 0 through Menus and hides
        // the two hosting buttons, so any of them left null throws here.
        menu.SetupTheMenu();
        new GameObject("BoardManager").AddComponent<BoardManager>();
        GameObject network = new GameObject("NetworkController");
        AudioSource speaker = network.AddComponent<AudioSource>();
        // SoundPlayer and BeepSound are set after AddComponent, so NetworkController's Awake runs
        // without them. Any Start it has is called by the loop before the first frame and sees
        // both.
        NetworkController controller = network.AddComponent<NetworkController>();
        controller.SoundPlayer = speaker;
        controller.BeepSound = new AudioClip { name = "beep" };

        // Console input is read off the main thread. The thread is a background one so that a read
        // still blocked after quit does not keep the process alive.
        new Thread(ReadCommands) { IsBackground = true }.Start();
        Engine.Run();
    }

    static Text Label(string name) => new GameObject(name).AddComponent<Text>();

    static void ReadCommands()
    {
        string line;
        // End of input or a quit line stops reading. Quit is posted after every command already
        // posted, so those commands run first.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Engine calls throw off the main thread once the loop runs, so each line is posted to
            // run at the next frame.
            Engine.Post(() => Command(words));
        }

        Engine.Quit();
    }

    static void Command(string[] words)
    {
        NetworkController network = NetworkController.Instance;
        // A blank line splits into no words and takes the empty case.
        switch (words.Length == 0 ? "" : words[0])
        {
            case "account":
                // A command missing its arguments throws, as here without a name. The frame loop
                // logs the exception and goes on.
                GameManager.Instance.mainGameSettings.Username = words[1];
                network.CreateAccount(words[1]);
                break;
            case "host":
                // "host" alone keeps the stake already set, while "host 50" sets it to 50 first.
                if (words.Length > 1) network.stake = int.Parse(words[1]);
                network.CreateServer();
                break;
            case "cancel":
                network.DeleteServer();
                break;
            case "search":
                network.SearchForServer();
                break;
            case "join":
                // K counts from 1, so "join 2" clicks the second server button, whose listener
                // joins the address that button was made with.
                MainMenuController.Instance.ServerButtons[int.Parse(words[1]) - 1].onClick.Invoke();
                break;
            case "start":
                network.StartOnlineMatchNow();
                break;
            case "share":
                // Card and seat reach the coroutine as one string, "CARD SEAT".
                network.StartCoroutine(network.UpdateSharedCardsToAllPlayers(words[1] + " " + words[2]));
                break;
            case "beep":
                network.PlayBeepSound(network.BeepSound);
                break;
            case "":
                break;
            default:
                Debug.Log("Commands: account NAME, host [STAKE], cancel, search, join K, start, share CARD SEAT, beep, quit");
                break;
        }
    }
}
