/*
 * End-to-end tests that launch the game as separate dotnet processes, type commands into their
 * standard input, read their standard output and also read the shared database directly. The
 * static constructor points every process at one temporary database file, each test instance
 * empties that database, and Dispose quits every device the test started. Start, Account, Lobby
 * and StartAndShare build on one another: a device waits for its first screen, claims an account
 * at a known index, then hosts or joins one listing, and finally the host starts the match and
 * shares a card. All waiting goes through Until, which polls for up to 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Firebase.Database;
using Xunit;

// Each test starts game instances (devices) as the README does, on one shared database that it
// empties first, types the players' commands into them and reads what their screens print.
public class GameTests : IDisposable
{
    readonly List<Device> devices = new List<Device>();

    static GameTests()
    {
        // The process id in the file name keeps separate test runs from sharing one file, and the
        // environment variable is inherited by every game process started later, since child
        // processes copy the parent's environment.
        string database = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId + ".jsonl");
        Environment.SetEnvironmentVariable("FIREBASE_DB_FILE", database);
        AppDomain.CurrentDomain.ProcessExit += (sender, args) => File.Delete(database);
    }

    public GameTests()
    {
        // xUnit builds a new instance for each test, so every test begins with an empty database;
        // Wait blocks until the removal completes.
        FirebaseDatabase.DefaultInstance.RootReference.RemoveValueAsync().Wait();
    }

    public void Dispose()
    {
        foreach (Device device in devices) device.Quit();
    }

    class Device
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public Device()
        {
            // Example.dll must sit next to the test assembly; redirecting both streams is what
            // lets Type write commands and Output read the screen.
            process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (sender, line) =>
            {
                // The handler runs on another thread than the test, hence the lock; a null Data
                // marks the end of the stream and is skipped.
                if (line.Data != null)
                    lock (lines) lines.Add(line.Data);
            };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get
            {
                // Returns a snapshot joined with newlines, so Shows can also match text that spans
                // several printed lines.
                lock (lines) return string.Join("\n", lines);
            }
        }

        public void Type(string command) => process.StandardInput.WriteLine(command);

        /// <summary>
        /// On timeout the failure message holds the expected text followed by everything printed so
        /// far.
        /// </summary>
        public void Shows(string text) => Until(() => Output.Contains(text), text + "\n--- shown:\n" + Output);

        public void Quit()
        {
            Type("quit");
            if (!process.WaitForExit(5000)) process.Kill();
        }
    }

    static void Until(Func<bool> condition, string what)
    {
        // The condition is checked before each sleep, so a condition that is already true returns
        // at once; 200 tries of 100 ms give the 20 second limit.
        for (int i = 0; !condition(); i++)
        {
            if (i == 200) Assert.Fail("Not seen in 20 s: " + what);
            Thread.Sleep(100);
        }
    }

    static object Value(string path) => FirebaseDatabase.DefaultInstance.GetReference(path).GetValueAsync().Result.Value;

    /// <summary>
    /// object.Equals needs matching types, and database numbers come back as long, which is why
    /// callers pass long values.
    /// </summary>
    static void Holds(string path, object value) => Until(() => Equals(Value(path), value), path + " = " + value);

    Device Start()
    {
        Device device = new Device();
        devices.Add(device);
        // Commands are typed only after this first screen line appears, so the game is ready to
        // read them.
        device.Shows("StartMatchButton hidden");
        return device;
    }

    Device Account(string name, int index)
    {
        Device device = Start();
        device.Type("account " + name);
        Holds("UsersAccounts/" + index + "/Username", name);
        return device;
    }

    // The first name hosts with a stake of 50 and the others search and join in turn.
    Device[] Lobby(params string[] names)
    {
        // Select passes each name's position as the index, so name 0 is expected at
        // UsersAccounts/0, name 1 at UsersAccounts/1 and so on.
        Device[] seats = names.Select(Account).ToArray();
        // Before any server was ever created, a search finds no count and scans the list all the same.
        seats[1].Type("search");
        seats[1].Shows("Val 0");
        seats[0].Type("host 50");
        seats[0].Shows("HostingGameInfoDisplay: Server created");
        seats[0].Shows("HostingInstructionText: Waiting for another player to join the server..");
        Holds("Servers/0/HostName", names[0]);
        Assert.Equal(50L, Value("Servers/0/Stake"));
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", (string)Value("Servers/0/UpdatedDate"));
        string id = (string)Value("Servers/0/ServerName");
        seats[0].Shows("HostingGameInfoDisplay: " + id);
        for (int seat = 1; seat < seats.Length; seat++)
        {
            seats[seat].Type("search");
            // The player count includes the host, so the joiner at seat 2 sees "players 2": the
            // host plus one earlier joiner.
            seats[seat].Shows("Server 1: " + id + "  stake 50  players " + seat);
            seats[seat].Type("join 1");
            seats[seat].Shows("Menu7 shown");
            seats[seat].Shows("Player1Name: " + names[0]);
            seats[seat].Shows("Player" + (seat + 1) + "Name: " + names[seat]);
            seats[0].Shows("Player" + (seat + 1) + "Name: " + names[seat]);
        }

        seats[0].Shows("StartMatchButton shown");
        return seats;
    }

    void StartAndShare(params string[] names)
    {
        Device[] seats = Lobby(names);
        string id = (string)Value("Servers/0/ServerName");
        seats[0].Type("start");
        for (int seat = 0; seat < seats.Length; seat++)
        {
            // Seats are printed from 0, while the database fields number players from 1.
            seats[seat].Shows(seats.Length + " players set up, this device at seat " + seat);
            Holds("GameSessions/" + id + "/Player" + (seat + 1) + "Name", names[seat]);
            Until(() => Value("GameSessions/" + id + "/Player" + (seat + 1) + "UpdatedTime") != null, "Player" + (seat + 1) + "UpdatedTime");
        }

        Until(() => Value("Servers/0") == null, "the listing removed");
        seats[0].Type("share circle5 1");
        foreach (Device device in seats) device.Shows("The card is a circle5 and the card is going to 1");
        Holds("GameSessions/" + id + "/PlayersRecievedResponse", (long)seats.Length);
        // Waiting a second and checking again makes any extra response beyond one per device fail
        // the test.
        Thread.Sleep(1000);
        Assert.Equal((long)seats.Length, Value("GameSessions/" + id + "/PlayersRecievedResponse"));
        foreach (Device device in seats)
        {
            // Each device must load the game scene exactly once.
            Assert.Single(Regex.Matches(device.Output, "Scene Game loaded"));
            Assert.DoesNotContain("The host has closed the server", device.Output);
            Assert.DoesNotContain("ERROR", device.Output);
        }
    }

    [Fact]
    public void AccountTakesTheLowestFreeIndexAndReportsPresence()
    {
        // Taking slots 0 and 2 leaves 1 as the lowest free index.
        FirebaseDatabase.DefaultInstance.GetReference("UsersAccounts/0/Username").SetValueAsync("zed").Wait();
        FirebaseDatabase.DefaultInstance.GetReference("UsersAccounts/2/Username").SetValueAsync("yan").Wait();
        Device device = Start();
        // After the first presence tick, which finds no username yet.
        Thread.Sleep(1500);
        device.Type("account alpha");
        Holds("UsersAccounts/1/Username", "alpha");
        Until(() => Value("PlayerStat/alpha/LastOnlineTime") is string time &&
                    Regex.IsMatch(time, @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$"), "the time service's time");
    }

    [Fact]
    public void TwoPlayersStartTheMatchAndShareACard() => StartAndShare("alpha", "beta");

    [Fact]
    public void ThreePlayersPassTheRelaysOnInTurn() => StartAndShare("alpha", "beta", "gamma");

    [Fact]
    public void CancelRemovesTheListingAndSendsTheJoinerBack()
    {
        Device[] seats = Lobby("alpha", "beta");
        seats[0].Type("cancel");
        Until(() => Value("Servers/0") == null, "the listing removed");
        foreach (Device device in seats) device.Shows("Menu0 shown");
        seats[0].Shows("HostingScreenCancelButton hidden");
        seats[1].Shows("The host has closed the server");
        // The pause gives late errors time to be printed before the output is checked.
        Thread.Sleep(1000);
        foreach (Device device in seats) Assert.DoesNotContain("ERROR", device.Output);
    }

    [Fact]
    public void BeepPlaysTheBeepSound()
    {
        Device device = Start();
        device.Type("beep");
        device.Shows("Sound beep played");
    }
}
