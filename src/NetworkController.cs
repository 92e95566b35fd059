/*
 * Runs the online lobby and game over Firebase Realtime Database as one Unity object that stays
 * across scenes: it sets up auth, writes a presence time, lets a host list a numbered slot under
 * "Servers", lets other devices scan those slots and join one, and relays a start handshake before
 * every device moves to a "GameSessions" node. Most steps are coroutines that start an async
 * database call, set a local flag in its continuation and WaitUntil that flag, and many restart
 * themselves on failure. State is shared through ServerAddress, NumberOfPlayers and GameManager's
 * ServerID and DeviceLoc. The order is: Start, then CreateServer or JoinThisServer to attach a
 * lobby listener, then StartOnlineMatchNow, after which listeners on PlayersRecievedResponse and
 * CurrentlySharedCard take over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Firebase;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Extensions;
public class NetworkController : MonoBehaviour
{
    #region PUBLIC_VARIABLES

    /// <summary>
    /// Slot number under "Servers" that this device works with. The host sets it in CreateServerNow
    /// and a joiner sets it in JoinThisParticlarServerNow. Paths are built as "Servers/" +
    /// ServerAddress, and DeleteServerNow resets it to 0.
    /// </summary>
    [Header("The created Server Address")] public long ServerAddress;
    public bool AlreadyChallengingAPlayer;
    public bool AlreadyRecievingChallenging;
    public bool RecievedFeedBack;
    /// <summary>
    /// Only read here. HandleOnRecievedNewPlayer compares it with the joined count and with
    /// PlayersRecievedStartResponse, and both checks also need the value to be above 0.
    /// </summary>
    public int AmountOfPlayersTheHostWants;
    
    #endregion

    #region PRIVATE_VARIABLE
    /// <summary>
    /// Start declares a local with the same name, so the assignments in Start and in its
    /// continuations change that local and not this field.
    /// </summary>
    DependencyStatus dependencyStatus = DependencyStatus.UnavailableOther;
    private DatabaseReference dataRef;
    /// <summary>
    /// Assigned in Start and in InitializeFirebase. The database calls below go through
    /// FirebaseDatabase.DefaultInstance instead.
    /// </summary>
    DatabaseReference reference;
    /// <summary>
    /// InitializeFirebase builds a second app named "Secondary" from these options only when all
    /// three fields are non-empty.
    /// </summary>
    Firebase.AppOptions otherAuthOptions = new Firebase.AppOptions
    {
        ApiKey = string.Empty,
        AppId = string.Empty,
        ProjectId = string.Empty,
    };
    
    
    #endregion

    #region AUTHENTICATION_METHODS

    /// <summary>
    /// Points at the default auth or, in InitializeFirebase, at the secondary app's auth. Start and
    /// InitializeFirebase each add AuthStateChanged to the instance they hold.
    /// </summary>
    protected Firebase.Auth.FirebaseAuth auth;
    /// <summary>
    /// The last CurrentUser that AuthStateChanged recorded. It is compared with auth.CurrentUser to
    /// detect a sign-in or sign-out.
    /// </summary>
    Firebase.Auth.FirebaseUser user;

    /// <summary>
    /// While true, IdTokenChanged skips its token fetch.
    /// </summary>
    bool fetchingToken = false;

    /// <summary>
    /// Reacts only to events from the auth object currently held in auth, and only while a user is
    /// signed in. The print runs in a ContinueWith continuation, so it runs off Unity's main
    /// thread.
    /// </summary>
    void IdTokenChanged(object sender, System.EventArgs eventArgs)
    {
        Firebase.Auth.FirebaseAuth senderAuth = sender as Firebase.Auth.FirebaseAuth;
        if (senderAuth == auth && senderAuth.CurrentUser != null && !fetchingToken)
        {
            // The false argument asks for the current token without forcing a refresh.
            senderAuth.CurrentUser.TokenAsync(false).ContinueWith(
                task => print(string.Format("Token[0:8] = {0}",
                    task.Result.Substring(0, 8)))
            );
            
            
        }
    }


    // Initialize Firebase.
    public void InitializeFirebase()
    {
        reference = FirebaseDatabase.DefaultInstance.GetReferenceFromUrl("https://YOUR_PROJECT_ID.firebaseio.com");
       

        
        FirebaseApp app = FirebaseApp.DefaultInstance;


        // Both handlers go on the default auth first. If a secondary app is created below, auth is
        // replaced and the handlers are added again to the new object.
        auth = Firebase.Auth.FirebaseAuth.DefaultInstance;
        auth.StateChanged += AuthStateChanged;
        auth.IdTokenChanged += IdTokenChanged;
        // All three options must be non-empty. A missing key, app id or project id keeps the
        // default auth.
        if (otherAuthOptions != null &&
            !(String.IsNullOrEmpty(otherAuthOptions.ApiKey) ||
              String.IsNullOrEmpty(otherAuthOptions.AppId) ||
              String.IsNullOrEmpty(otherAuthOptions.ProjectId)))
        {
            // If creating the app or its auth throws, the exception is swallowed and auth keeps
            // the default instance with its handlers attached above.
            try
            {
                auth = Firebase.Auth.FirebaseAuth.GetAuth(
                    Firebase.FirebaseApp.Create(otherAuthOptions, "Secondary"));
                auth.StateChanged += AuthStateChanged;
                auth.IdTokenChanged += IdTokenChanged;
            }
            catch (Exception)
            {
                
            }

        }

        // Called directly so that a user who was already signed in before the handler was attached
        // is recorded.
        AuthStateChanged(this, null);
    }

    // Track state changes of the auth object.
    void AuthStateChanged(object sender, System.EventArgs eventArgs)
    {

        // Nothing happens while the signed-in user is unchanged.
        if (auth.CurrentUser != user)
        {
            // signedIn is true only for a new non-null user. For example, user null and
            // CurrentUser set gives true, while user set and CurrentUser null gives false with
            // user != null.
            bool signedIn = user != auth.CurrentUser && auth.CurrentUser != null;
            if (!signedIn && user != null)
            {

            }
            // Recorded after signedIn is computed, because the check compares against the previous
            // value.
            user = auth.CurrentUser;
            if (signedIn)
            {

            }
        }
    }

    #endregion

    #region SERIALIZABLE_VARIABLE

    public AudioSource SoundPlayer;
    public AudioClip BeepSound;
    /// <summary>
    /// Guard for the presence coroutine. ConstantlyUpdateOnlineStat sets it and UpdateTimeNow
    /// clears it.
    /// </summary>
    public bool StillUpdating = false;
    /// <summary>
    /// Passed into the Server record that CreateServerNow writes. Start resets it to 0.
    /// </summary>
    public int stake = 0;
    /// <summary>
    /// Singleton set in Awake. A second copy destroys itself.
    /// </summary>
    public static NetworkController Instance;
    
    #endregion

    #region UNITY_METHODS

    public void PlayBeepSound(AudioClip clip)
    {
        // PlayOneShot plays the clip over whatever the source is playing and does not replace the
        // source's assigned clip.
        SoundPlayer.PlayOneShot(clip);
    }

    void Awake()
    {
        //Ensure that the game has one instance and that instance stays between scenes..
        if (Instance == null)
        {
            Instance = this;
            // Passing the component keeps its whole GameObject alive across scene loads.
            DontDestroyOnLoad(this);
        }
        else if (this != Instance)
        {
            // Destroys the entire duplicate GameObject, not just this component, so only the first
            // instance survives.
            Destroy(gameObject);
        }

    }

    /// <summary>
    /// Endpoint that every time fetch reads, including presence, the server's UpdatedDate and the
    /// in-game times. Each response is cut down by ConvertToTheNormalTime.
    /// </summary>
    public string TimeGetAddress;

    void Start()
    {
        // Assigned at Start, so any value set on the component before Start is replaced.
        TimeGetAddress = "http://time-service.example/Date.php";
        
        
        
        // Set before any database reference is taken in Start, so RootReference and later
        // GetReference calls resolve against this URL.
        FirebaseApp.DefaultInstance.Options.DatabaseUrl =
                new
                    Uri("https://YOUR_PROJECT_ID.firebaseio.com"); //do not add here the "/" or your childs since your stating of the reference (Our database url)


        RecievedFeedBack = true;
        

        reference = FirebaseDatabase.DefaultInstance.RootReference;
        
        
        // Same subscription as in InitializeFirebase. The direct call picks up a user who is
        // already signed in.
        auth = Firebase.Auth.FirebaseAuth.DefaultInstance;
        auth.StateChanged += AuthStateChanged;
        AuthStateChanged(this, null);
        
        stake = 0;


        // CheckDependencies is synchronous. When it does not report Available,
        // FixDependenciesAsync is tried and the status is checked again. The
        // CheckAndFixDependenciesAsync call below runs either way, so InitializeFirebase can run
        // twice.
        Firebase.DependencyStatus dependencyStatus = Firebase.FirebaseApp.CheckDependencies();
        if (dependencyStatus != Firebase.DependencyStatus.Available)
        {
            Firebase.FirebaseApp.FixDependenciesAsync().ContinueWith(task =>
            {
                // This continuation uses ContinueWith, so it runs on a worker thread rather than
                // Unity's main thread.
                dependencyStatus = Firebase.FirebaseApp.CheckDependencies();
                if (dependencyStatus == Firebase.DependencyStatus.Available)
                {
                    InitializeFirebase();
                }
                else
                {
                   
                    UnityEngine.Debug.Log("Error initializing Firebase!!");
                }
            });
        }
        else
        {
            InitializeFirebase();
        }

        Firebase.FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task =>
        {
            // Assigns the local declared above, not the field.
            dependencyStatus = task.Result;
            if (dependencyStatus == Firebase.DependencyStatus.Available)
            {
                InitializeFirebase();
            }
            else
            {
                UnityEngine.Debug.LogError(
                    "Could not resolve all Firebase dependencies: " + dependencyStatus);
            }
        });

        // Uses the method name as a string: the first call comes after 1 second and then every 5
        // seconds. Renaming ConstantlyUpdateOnlineStat breaks this.
        InvokeRepeating("ConstantlyUpdateOnlineStat", 1f, 5f);

    }
    #endregion

    #region LIFE_UPDATE_SYS
    /// <summary>
    /// Entry point for the 5-second presence timer. It only starts UpdateTimeNow, which writes
    /// PlayerStat/&lt;Username&gt;/LastOnlineTime.
    /// </summary>
    public void ConstantlyUpdateOnlineStat()
    {
        // StillUpdating keeps the 5-second timer from starting a second presence update while one
        // is still running. It is cleared only when the database write completes, so no update
        // starts before there is a username to write under.
        if (StillUpdating == false && !String.IsNullOrEmpty(GameManager.Instance.mainGameSettings.Username))
        {
            // StartCoroutine runs UpdateTimeNow up to its first yield before returning, so the
            // request is already under way when the flag is set. A failure reported in a later
            // frame still clears it.
            StartCoroutine("UpdateTimeNow");
            StillUpdating = true;
           
        }

    }

    /// <summary>
    /// Keeps the characters before the first space or newline. For example, "12:30:05 extra" gives
    /// "12:30:05". Input that starts with a space, or empty input, returns an empty string.
    /// </summary>
    private string ConvertToTheNormalTime(string timeString)
    {
        string ReturnData = string.Empty;
        for (int i = 0; i < timeString.Length; i++)
        {
            if (timeString[i] != ' ' && timeString[i] != '\n')
            {
                ReturnData = ReturnData + timeString[i];
            }
            else
            {
                break;
            }
        }

        return ReturnData;
    }
    /// <summary>
    /// Fetches the time, trims it and writes it as this user's LastOnlineTime. It holds until the
    /// write reports back.
    /// </summary>
    public IEnumerator UpdateTimeNow()
    {
        if (!String.IsNullOrEmpty(GameManager.Instance.mainGameSettings.Username))
        {
            // The yield below suspends until the HTTP request finishes or fails.
            WWW www = new WWW(TimeGetAddress);
            yield return www;


            if (www.error != null)
            {
                print("Error in checking time");
                // Without the time nothing is written; the next tick tries again.
                StillUpdating = false;
                yield break;
            }
            

            
            
            // Set in the write's continuation. The WaitUntil at the end keeps the coroutine alive
            // until then.
            bool stat = false;

            string newTime = ConvertToTheNormalTime(www.text);
             
            
            
            // Checked again because the request spans frames and the username can change in
            // between.
            if (!String.IsNullOrEmpty(GameManager.Instance.mainGameSettings.Username ))
            {
                FirebaseDatabase.DefaultInstance
                    .GetReference("PlayerStat/" + GameManager.Instance.mainGameSettings.Username).Child("LastOnlineTime")
                    .SetValueAsync(newTime)
                    .ContinueWith(task =>
                    {
                        
                        
                        // IsCompleted is also true for faulted or canceled tasks, so StillUpdating
                        // is cleared whether or not the write succeeded.
                        if (task.IsCompleted)
                        {
                            stat = true;
                            StillUpdating = false;
                        }
                    });
            }

            

            // If Username became empty during the request, no write starts and stat never turns
            // true, so the coroutine keeps waiting.
            yield return new WaitUntil(predicate: () => stat);
            
           
        }
    }
    #endregion

    #region HOTEL MANAGEMENT SYSTEM
    /// <summary>
    /// Entry point for hosting. It runs CreateServerNow by name.
    /// </summary>
    public void CreateServer()
    {
        StartCoroutine("CreateServerNow");
    }

    /// <summary>
    /// Finds a free slot under "Servers", writes a new Server record there, attaches
    /// HandleOnRecievedNewPlayer to it, starts the UpdatedDate timer and records the slot count in
    /// "AmountOfServers".
    /// </summary>
    private IEnumerator CreateServerNow()
    {
        /*
         1.) Get the last child address and 
         count so to create a new child,Save this creation to a
         variable locally 
         2.)Go ahead and create a child with all the information about the HOtel(stake, PlayersJoin etc) at a new address
         Then set a read that reads the last child address and refer to theaddress as defined in the first variable
         and if a change is detected, called a method which shows new player joined.
         At any point of time b4 this a method can be called to delete the server
         3.)At the point that we started the game, i.e start game pressed, delete the 
         server, then copy all the data from the server into another 
         server called "GameSessions", which all Clients called.
         
         */
        long pos = 0;
        bool stat = false;
        // True only when the slot scan succeeded. The write and the listener below depend on it.
        bool CompleteStat = false;
        print("Step 1");
        // The host always occupies PlayerStats[0].
        GameManager.Instance.PlayerStats[0].playerName = GameManager.Instance.mainGameSettings.Username;

        FirebaseDatabase.DefaultInstance
            .GetReference("Servers")
            .GetValueAsync()
            .ContinueWithOnMainThread((task) =>
            {
                // On a failed read a fresh CreateServerNow is started. This run continues with
                // CompleteStat false, so it creates nothing.
                if (task.Exception != null)
                {
                    StartCoroutine("CreateServerNow");
                    CompleteStat = false;
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    DataSnapshot snapshot = task.Result;

                    long val = snapshot.ChildrenCount;
                    print(val + 1);
                    // Checks keys 0 through ChildrenCount, which is one more key than there are
                    // children, so at least one is free and pos is always set. For example,
                    // children "0", "1" and "3" give count 3: 0 and 1 are taken and 2 is chosen.
                    for (long i = 0; i < val + 1; i++)
                    {
                        print(i);
                        if (snapshot.Child(i.ToString()).Value == null)
                        {
                            pos = i;
                            // ServerAddress is set with pos, and the listener and the timer below
                            // use it.
                            ServerAddress = i;
                            break;
                        }
                        
                    }

                    CompleteStat = true;
                    stat = true;
                }
            });

        yield return new WaitUntil(predicate: () => stat);
        stat = false;
        WWW www = new WWW(TimeGetAddress);
        yield return www;
        if (www.error != null)
        {
            print("Error in checking time");
        }

        string newTime = ConvertToTheNormalTime(www.text);

        bool PassedSecondStage = false;
        if (CompleteStat)
        {
            // The Server record takes GameManager.Instance.ServerID right after GenerateNewID is
            // called.
            GameManager.Instance.GenerateNewID();
            Server newServer = new Server(GameManager.Instance.ServerID, GameManager.Instance.mainGameSettings.Username,
                null, stake, newTime);
            MainMenuController.Instance.HostingGameInfoDisplay.text = "Creating Server";
            MainMenuController.Instance.HostingInstructionText.text = "Please Wait";
            // Stored as raw JSON from JsonUtility at Servers/<pos>. The lobby listener and the
            // search read keys such as AmountOfPlayersAlreadyJoined, JoinerName1-3, JoiningOver,
            // PlayersRecievedStartResponse, ServerName and Stake from this node.
            FirebaseDatabase.DefaultInstance.GetReference("Servers/" + pos)
                .SetRawJsonValueAsync(JsonUtility.ToJson(newServer)).ContinueWithOnMainThread((task) =>
                {
                    // On a failed write a new CreateServerNow starts, and PassedSecondStage stays
                    // false, so AmountOfServers is not written by this run.
                    if (task.Exception != null)
                    {
                        StartCoroutine("CreateServerNow");
                        PassedSecondStage = false;
                        stat = true;
                    }
                    else
                    {
                        MainMenuController.Instance.HostingGameInfoDisplay.text = "Server created";
                        MainMenuController.Instance.HostingInstructionText.text =
                            "Waiting for another player to join the server..";
                        MainMenuController.Instance.HostingScreenCancelButton.SetActive(true);
                        PassedSecondStage = true;
                        stat = true;
                    }
                });

            yield return new WaitUntil(predicate: () => stat);
            stat = true;

            // Attached whenever the slot read succeeded, after the write has settled. Firebase
            // raises ValueChanged once with the current value and then on every change under this
            // node.
            FirebaseDatabase.DefaultInstance.GetReference("Servers/" + ServerAddress)
                .ValueChanged += HandleOnRecievedNewPlayer;
            MainMenuController.Instance.HostingGameInfoDisplay.text = "" + GameManager.Instance.ServerID;
            // Refreshes UpdatedDate at once and then every 10 seconds until RemoveTheListing or
            // DeleteServerNow cancels it.
            InvokeRepeating("StartUpdatingTheServerTime", 0, 10f);
        }

        if (PassedSecondStage)
        {
            // Stores the slot count after this one; slot 2 gives 3. Nothing waits on this write.
            FirebaseDatabase.DefaultInstance.GetReference("AmountOfServers").SetValueAsync(pos + 1)
                .ContinueWith(task =>
                {
                    if (task.IsCompleted)
                    {
                        stat = true;
                    }
                    else if (task.Exception != null)
                    {
                        stat = true;
                    }
                });
        }
        yield return null;
    }

    /// <summary>
    /// The host's listener on its own Servers/&lt;ServerAddress&gt; node. It mirrors joiner names
    /// into the lobby, starts the acknowledgement relay when the target count is reached, starts
    /// the match, and removes the listing when the handshake is done.
    /// </summary>
    private void HandleOnRecievedNewPlayer(object sender, ValueChangedEventArgs args)
    {
        if (args.DatabaseError != null)
        {
            Debug.LogError(args.DatabaseError.Message);
            return;
        }

        DataSnapshot snapshot = args.Snapshot;

        // Every check below parses this child again from the same snapshot.
        int HowManyPlayersAlreadyJoined =
            int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString());
        
        
        //Where we passed a new address meaning another player has joined our server
        GameManager.Instance.NumberOfPlayers = 
            int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString());
        // A JSON boolean comes back as a C# bool, whose ToString gives "True" or "False". That is
        // why the value is compared as a string.
        if (int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString()) > 1 &&
            snapshot.Child("JoiningOver").Value.ToString() == "False")
        {
            print("Entered here!!");
            // Switches to menu 7 only once, so later snapshots do not reopen it.
            if (MainMenuController.Instance.CurrentMenu != 7)
            {
                MainMenuController.Instance.ShowCertainMenu(7);
                MainMenuController.Instance.ServerIdDisplay.text = GameManager.Instance.ServerID;
            }
            
            print(int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString()));
            MainMenuController.Instance.Player1Name.text =
                GameManager.Instance.mainGameSettings.Username;
            //update start match button
            MainMenuController.Instance.StartMatchButton.SetActive(true);

            //update player name
            MainMenuController.Instance.Player2Name.text =
                snapshot.Child("JoinerName1").Value.ToString();
            // Seats follow join order: the host is at 0 and JoinerName1-3 fill 1-3.
            GameManager.Instance.onlinePlayerNames[0] = GameManager.Instance.mainGameSettings.Username;
            GameManager.Instance.onlinePlayerNames[1] = snapshot.Child("JoinerName1").Value.ToString();
            // An empty JoinerName means that seat has not been taken yet.
            if (snapshot.Child("JoinerName2").Value.ToString() != String.Empty)
            {
                MainMenuController.Instance.Player3Name.text =
                    snapshot.Child("JoinerName2").Value.ToString();
                GameManager.Instance.onlinePlayerNames[2] = snapshot.Child("JoinerName2").Value.ToString();
                
            }
            else
            {
                MainMenuController.Instance.Player3Name.text = "Waiting for player 3 to join";
            }
            
            if (snapshot.Child("JoinerName3").Value.ToString() != String.Empty)
            {
                MainMenuController.Instance.Player4Name.text =
                    snapshot.Child("JoinerName3").Value.ToString();
                GameManager.Instance.onlinePlayerNames[3] = snapshot.Child("JoinerName3").Value.ToString();
            }
            else
            {
                MainMenuController.Instance.Player4Name.text = "Waiting for player 4 to join";
            }
        }

        // Starts the acknowledgement relay once, when the joined count reaches the host's target
        // and no acknowledgement is written yet. A target of 0 never matches because the count
        // must be above 0.
        if (int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString()) > 0 &&
            int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString()) ==
            AmountOfPlayersTheHostWants &&
            int.Parse(snapshot.Child("PlayersRecievedStartResponse").Value.ToString()) == 0)
        {
            // UpdatePlayersToStartGettingReady writes "1", so the next snapshot has a non-zero
            // acknowledgement and this branch does not fire again.
            StartCoroutine("UpdatePlayersToStartGettingReady");
        }

        // For example, with a target of 3, the match starts locally once the relay has pushed the
        // acknowledgement count to 3.
        if (int.Parse(snapshot.Child("PlayersRecievedStartResponse").Value.ToString()) > 0 &&
            int.Parse(snapshot.Child("PlayersRecievedStartResponse").Value.ToString()) ==
            AmountOfPlayersTheHostWants)
        {
            // Uses the joined count read from this snapshot, not the target.
            MainMenuController.Instance.StartAnOnlineMatch(
                HowManyPlayersAlreadyJoined);
        }

        // Once joining is over and the start relay has reached every joiner, the host stops
        // listening and removes its listing. ServerID stays: it names the game's session.
        if (snapshot.Child("JoiningOver").Value.ToString() == "True" &&
            int.Parse(snapshot.Child("PlayersRecievedStartResponse").Value.ToString()) == HowManyPlayersAlreadyJoined)
        {
            // The returned removal task is not awaited here.
            RemoveTheListing();
        }
    }

    /// <summary>
    /// Writes the host's first acknowledgement. A failed write starts a new copy, and this run ends
    /// after one frame without waiting on the write.
    /// </summary>
    private IEnumerator UpdatePlayersToStartGettingReady()
    {
        bool stat = false;
        FirebaseDatabase.DefaultInstance
            .GetReference("Servers/" + ServerAddress + "/PlayersRecievedStartResponse").SetValueAsync("1").ContinueWithOnMainThread(
                task =>
                {
                    if (task.Exception != null)
                    {
                        StartCoroutine("UpdatePlayersToStartGettingReady");
                        stat = true;
                    }
                    else if (task.IsCompleted)
                    {
                        stat = true;
                    }
                });
        yield return null;
    }

    /// <summary>
    /// Called every 10 seconds by the InvokeRepeating in CreateServerNow.
    /// </summary>
    private void StartUpdatingTheServerTime()
    {
        StartCoroutine("StartUpdatingTheServerUpdatedTimeNow");
    }

    /// <summary>
    /// Writes only UpdatedDate. UpdateChildrenAsync leaves the node's other keys untouched. Nothing
    /// is written while ServerID is empty, and a failed time fetch just waits for the next tick.
    /// </summary>
    private IEnumerator StartUpdatingTheServerUpdatedTimeNow()
    {
        print("Updating the time of the server at address " + ServerAddress);
        bool stat = false;
        WWW www = new WWW(TimeGetAddress);
        yield return www;


        if (www.error != null)
        {
            print("Error in checking time");
            yield break;
        }

        if (!String.IsNullOrEmpty(GameManager.Instance.ServerID))
        {
            string newTime = ConvertToTheNormalTime(www.text);
            Dictionary<string, object> UpdatedVal = new Dictionary<string, object>();

            UpdatedVal["UpdatedDate"] = newTime;
            FirebaseDatabase.DefaultInstance.GetReference("Servers/" + ServerAddress).UpdateChildrenAsync(UpdatedVal)
                .ContinueWithOnMainThread(task =>
                {
                    if (task.Exception != null)
                    {
                        // A failed write is retried at once, in addition to the next 10-second
                        // tick.
                        StartCoroutine("StartUpdatingTheServerUpdatedTimeNow");
                        stat = true;
                    }
                    else if (task.IsCompleted)
                    {
                        stat = true;
                    }
                });
        }

        yield return null;
    }


    /// <summary>
    /// Entry point for a host cancelling its listing.
    /// </summary>
    public void DeleteServer()
    {
        StartCoroutine("DeleteServerNow");
    }

    /// <summary>
    /// The host's listener and the periodic UpdatedDate write are stopped before the entry is
    /// removed, so neither acts on the removed path.
    /// </summary>
    private Task RemoveTheListing()
    {
        FirebaseDatabase.DefaultInstance.GetReference("Servers/" + ServerAddress)
            .ValueChanged -= HandleOnRecievedNewPlayer;
        CancelInvoke("StartUpdatingTheServerTime");
        // The returned task finishes when the node removal does. DeleteServerNow continues from
        // it, while HandleOnRecievedNewPlayer ignores it.
        return FirebaseDatabase.DefaultInstance
            .GetReference("Servers/" + ServerAddress)
            .RemoveValueAsync();
    }

    /// <summary>
    /// Removes the listing and, on success, resets the menu, clears ServerID and sets ServerAddress
    /// back to 0. A failure starts the whole deletion again.
    /// </summary>
    private IEnumerator DeleteServerNow()
    {
        bool stat = false;
        RemoveTheListing().ContinueWithOnMainThread((task) =>
            {
                if (task.Exception != null)
                {
                    StartCoroutine("DeleteServerNow");
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    // Runs on the main thread through ContinueWithOnMainThread, which the menu
                    // calls need.
                    MainMenuController.Instance.SetupTheMenu();
                    CancelInvoke("StartUpdatingTheServerTime");
                    GameManager.Instance.ServerID = string.Empty;
                    ServerAddress = 0;
                    stat = true;
                }
            });

        yield return new WaitUntil(predicate: () => stat);
        yield return null;
    }

    #endregion

    #region Searching for Servers
    /// <summary>
    /// Entry point for listing joinable servers.
    /// </summary>
    public void SearchForServer()
    {
        StartCoroutine("SearchForServersNow");
    }
    

    /// <summary>
    /// Reads "AmountOfServers" first and then scans "Servers", creating a menu button for each
    /// occupied slot.
    /// </summary>
    private IEnumerator SearchForServersNow()
    {
        
        
       
        bool stat = false;
        long lastNumber = 0;
        bool Completed = false;
        //First will get the full number of servers that has ever been created
        FirebaseDatabase.DefaultInstance
            .GetReference("AmountOfServers")
            .GetValueAsync().ContinueWith((task) =>
            {
                if (task.Exception != null)
                {
                    

                    // A failed count read ends the search without a scan and without a retry.
                    Completed = false;
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    
                    // Holds the total number of servers ever created, none before the first. It is
                    // not read: a successful read alone decides whether to scan.
                    lastNumber = long.Parse((task.Result.Value ?? 0).ToString());
                    Completed = true;




                    stat = true;
                }

            });
        yield return new WaitUntil(predicate: () => stat);
        stat = false;
        
        if (Completed)
        {
            //Then for each of the servers(not references), we count, if the child value is null, 
            //We just keep counting, once a value is found, return it and display the info in the new server button
            FirebaseDatabase.DefaultInstance
                .GetReference("Servers")
                .GetValueAsync().ContinueWithOnMainThread((task) =>
                {
                    if (task.Exception != null)
                    {
                        // A failed scan read restarts the search from the first stage.
                        StartCoroutine("SearchForServersNow");

                        stat = true;
                    }
                    else if (task.IsCompleted)
                    {
                        DataSnapshot snapshot = task.Result;

                        // Slots freed by deletion leave gaps, so the highest key can exceed the
                        // child count. The scan goes 500 keys past it: keys 0 and 7 with count 2
                        // scan 0 through 501 and find both.
                        long val = snapshot.ChildrenCount + 500;
                        print("Val " + snapshot.ChildrenCount);
                        print("Amount of servers are " + val);

                        for (long i = 0; i < val; i++)
                        {
                            print("Loop is in " + i);
                            // Each occupied slot gives a button with its ServerName, Stake, slot
                            // number i and AmountOfPlayersAlreadyJoined.
                            if (snapshot.Child(i.ToString()).Value != null)
                            {
                                print("Found at " + i);
                                string ServerName = snapshot.Child(i.ToString()).Child("ServerName").Value.ToString();
                          
                                string Amount = snapshot.Child(i.ToString()).Child("Stake").Value.ToString();
                                
                                string CountTotal =
                                    snapshot.Child(i.ToString()).Child("AmountOfPlayersAlreadyJoined").Value
                                        .ToString();
                                print("i is " + i);
                                MainMenuController.Instance.CreateNewServerButton(ServerName, Amount, i, CountTotal);

                            }
                            else
                            {
                                continue;
                            }
                        }

                        stat = true;
                    }
                });


            yield return new WaitUntil(predicate: () => stat);
            stat = false;
        }
        yield return null;

    }

    #endregion

    #region Create Account

    /// <summary>
    /// Starts CreateAccountNow with the given name.
    /// </summary>
    public void CreateAccount(string val)
    {
        StartCoroutine(CreateAccountNow(val));
    }

    /// <summary>
    /// Uses the same free-slot search as CreateServerNow, under "UsersAccounts", and writes a User
    /// record as raw JSON at the chosen slot.
    /// </summary>
    IEnumerator CreateAccountNow(string nameToAdd)
    {
        long pos = 0;
        bool stat = false;
        bool CompleteStat = false;
        print("Step 1");
        GameManager.Instance.PlayerStats[0].playerName = GameManager.Instance.mainGameSettings.Username;

        FirebaseDatabase.DefaultInstance
            .GetReference("UsersAccounts")
            .GetValueAsync()
            .ContinueWithOnMainThread(task =>
            {
                if (task.Exception != null)
                {
                    StartCoroutine(CreateAccountNow(nameToAdd));
                    CompleteStat = false;
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    DataSnapshot snapshot = task.Result;

                    long val = snapshot.ChildrenCount;
                    print(val + 1);
                    // Checks ChildrenCount + 1 keys, so one of them is always free. Keys 0 and 1
                    // with count 2 choose 2.
                    for (long i = 0; i < val + 1; i++)
                    {
                        print(i);
                        if (snapshot.Child(i.ToString()).Value == null)
                        {
                            pos = i;
                            break;
                        }
                        
                    }

                    CompleteStat = true;
                    stat = true;
                }
            });

        yield return new WaitUntil(predicate: () => stat);
        stat = false;
        // Built even when the read failed. It is only written when CompleteStat is true.
        User newUser = new User(nameToAdd);
        
        if (CompleteStat)
        {
            
            FirebaseDatabase.DefaultInstance.GetReference("UsersAccounts/" + pos)
                .SetRawJsonValueAsync(JsonUtility.ToJson(newUser)).ContinueWithOnMainThread((task) =>
                {
                    if (task.Exception != null)
                    {
                        // A failed write starts a new CreateAccountNow for the same name, and this
                        // run finishes.
                        StartCoroutine(CreateAccountNow(nameToAdd));
                        stat = true;
                    }
                    else
                    {
                       
                        stat = true;
                    }
                });

            yield return new WaitUntil(predicate: () => stat);
            stat = false;
        }
        
    }
    #endregion

    #region Join The Selected Server Logic

    /// <summary>
    /// Entry point for joining the server at slot num.
    /// </summary>
    public void JoinThisServer(long num)
    {
        print("Joing the server at " + num);
        StartCoroutine(JoinThisParticlarServerNow(num));
    }

    /// <summary>
    /// Reads the slot, claims the next joiner seat by writing the new count and this user's name,
    /// fills the lobby labels, then attaches HandleOnRecievedNewPlayerInJoining.
    /// </summary>
    IEnumerator JoinThisParticlarServerNow(long val)
    {
        bool stat = false;
        bool firstStep = false;
        int amountOfJoinedPlayers = 0;
        int returnVal = 0;
        string Joiner1Name = string.Empty,Joiner2Name = string.Empty,Joiner3Name = string.Empty;
        //First we get the number of players that have already joined and handle the addition of a new player
        print("1");
        // Set before the read so that the listener and the later writes use this slot.
        ServerAddress = val;
        
        FirebaseDatabase.DefaultInstance.GetReference("Servers/" + val).GetValueAsync()
            .ContinueWithOnMainThread((task) =>
            {
                if (task.Exception != null)
                {
                    StartCoroutine(JoinThisParticlarServerNow(val));
                    firstStep = false;
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    DataSnapshot snapshot = task.Result;
                    // The count before this device joins.
                    amountOfJoinedPlayers = int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString());
                    // The pre-join count becomes this device's 0-based seat. The host holds 0, so
                    // with count 1 this device gets seat 1, writes JoinerName1 and raises the
                    // count to 2.
                    GameManager.Instance.DeviceLoc =
                        Convert.ToByte(snapshot.Child("AmountOfPlayersAlreadyJoined").Value
                            .ToString());
                    // The host's ServerName. Later it names this game's node under "GameSessions".
                    GameManager.Instance.ServerID = snapshot.Child("ServerName").Value.ToString();
                    
                    //UPdate the name containers
                    MainMenuController.Instance.Player1Name.text =
                        snapshot.Child("HostName").Value.ToString();
                    GameManager.Instance.PlayerStats[0].playerName = MainMenuController.Instance.Player1Name.text;
                    // With one player already in, this device is the second, so its name goes to
                    // PlayerStats[1].
                    if (snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString() == "1")
                    {
                        GameManager.Instance.PlayerStats[1].playerName = GameManager.Instance.mainGameSettings.Username;
                    }

                    // Read before this device's own write, so its own name is not among them. The
                    // labels below fill its seat from Username instead.
                    Joiner1Name = snapshot.Child("JoinerName1").Value.ToString();
                    Joiner2Name = snapshot.Child("JoinerName2").Value.ToString();
                    Joiner3Name = snapshot.Child("JoinerName3").Value.ToString();
                    
                    
                   
                    
                    firstStep = true;
                    stat = true;
                }
            });
        yield return new WaitUntil(predicate: () => stat);
        stat = false;
        
        
        Dictionary<string, object> newVal = new Dictionary<string, object>();
        // Only a successful read with fewer than 4 players writes anything. At 4 or more, the menu
        // is still shown and the listener attached.
        if (firstStep == true && amountOfJoinedPlayers < 4)
        {
            print("2");
            // A count outside 1 to 3 matches no case: newVal stays empty and returnVal stays 0.
            switch (amountOfJoinedPlayers)
            {
                case 1:
                    newVal["JoinerName1"] = GameManager.Instance.mainGameSettings.Username;
                    returnVal = amountOfJoinedPlayers + 1;
                    break;
               
                case 2:
                    newVal["JoinerName2"] = GameManager.Instance.mainGameSettings.Username;
                    returnVal = amountOfJoinedPlayers + 1;
                    break;
                case 3:
                    newVal["JoinerName3"] = GameManager.Instance.mainGameSettings.Username;
                    returnVal = amountOfJoinedPlayers + 1;
                    break;
               
            }

            // The count is written by its own coroutine, which this run does not wait for. The
            // name is written by the call below.
            StartCoroutine(UpdateNumberOfPlayersAmount(val, returnVal));
            FirebaseDatabase.DefaultInstance.GetReference("Servers/" + val).UpdateChildrenAsync(newVal)
                .ContinueWith((task2) =>
                {
                    if (task2.Exception != null)
                    {
                        stat = true;
                    }
                    else if (task2.IsCompleted)
                    {
                               
                        stat = true;
                    }
                });
            
            yield return new WaitUntil(predicate: () => stat);
            stat = false;
        }
        
        //SHOW THE MENU
        MainMenuController.Instance.ShowCertainMenu(7);
        MainMenuController.Instance.ServerIdDisplay.text = GameManager.Instance.ServerID;

        // For example, with count 2: Joiner1Name fills Player 2, Joiner2Name is empty and the
        // count is 2, so Player 3 shows this user's name and PlayerStats[2] takes it.
        if (!String.IsNullOrEmpty(Joiner1Name ))
        {
           
                MainMenuController.Instance.Player2Name.text =
                    Joiner1Name;
                GameManager.Instance.PlayerStats[1].playerName = Joiner1Name;
            
            
        }
        else if (amountOfJoinedPlayers == 1)
        {
            MainMenuController.Instance.Player2Name.text =
                GameManager.Instance.mainGameSettings.Username;
        }
            
            
        if (!String.IsNullOrEmpty(Joiner2Name))
        {
          
                MainMenuController.Instance.Player3Name.text =
                    Joiner2Name;
                GameManager.Instance.PlayerStats[2].playerName = Joiner2Name;

        }
        else if (amountOfJoinedPlayers == 2)
        {
            MainMenuController.Instance.Player3Name.text =GameManager.Instance.mainGameSettings.Username;
            GameManager.Instance.PlayerStats[2].playerName = GameManager.Instance.mainGameSettings.Username;
        }
        else
        {
            MainMenuController.Instance.Player3Name.text = "Waiting for player 3 to join";
        }

        if (!String.IsNullOrEmpty(Joiner3Name))
        {

                MainMenuController.Instance.Player4Name.text =
                    Joiner3Name;
                GameManager.Instance.PlayerStats[3].playerName = Joiner3Name;

        }
        else if (amountOfJoinedPlayers == 3)
        {
            MainMenuController.Instance.Player4Name.text =GameManager.Instance.mainGameSettings.Username;
            GameManager.Instance.PlayerStats[3].playerName = GameManager.Instance.mainGameSettings.Username;
        }
        else
        {
            MainMenuController.Instance.Player4Name.text = "Waiting for player 4 to join";
        }
        
        //Then set a description value read about the servers address
        FirebaseDatabase.DefaultInstance.GetReference("Servers/" + ServerAddress)
            .ValueChanged += HandleOnRecievedNewPlayerInJoining;
        yield return null;
    }

    /// <summary>
    /// A joiner's listener on Servers/&lt;ServerAddress&gt;. It refreshes seats 3 and 4, forwards
    /// the start acknowledgement when its turn comes, and loads the game when every player has
    /// acknowledged.
    /// </summary>
    private void HandleOnRecievedNewPlayerInJoining(object sender, ValueChangedEventArgs args)
    {
        if (args.DatabaseError != null)
        {
            Debug.LogError(args.DatabaseError.Message);
            return;
        }

        DataSnapshot snapshot = args.Snapshot;
        
        string Joiner1Name = string.Empty,Joiner2Name = string.Empty,Joiner3Name = string.Empty;
        int val = 0;

        // A removed server gives a snapshot whose Value is null. The joiner stops listening and the
        // menu goes back to screen 0.
        if (snapshot.Value == null)
        {
            print("The host has closed the server");
            FirebaseDatabase.DefaultInstance.GetReference("Servers/" + ServerAddress)
                .ValueChanged -= HandleOnRecievedNewPlayerInJoining;
            MainMenuController.Instance.ShowCertainMenu(0);
            return;
        }

        // Names are refreshed only while the count is at most 4.
        if (int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString()) <= 4)
        {
            Joiner1Name = snapshot.Child("JoinerName1").Value.ToString();
            Joiner2Name = snapshot.Child("JoinerName2").Value.ToString();
            Joiner3Name = snapshot.Child("JoinerName3").Value.ToString();
            
            val = int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString());
            print("Amout of player Joined "+ val+ "  DeviceLoc "+GameManager.Instance.DeviceLoc);
            
            // Only seats 3 and 4 are refreshed here. Seat 2 keeps what JoinThisParticlarServerNow
            // set.
            if (!String.IsNullOrEmpty(Joiner2Name))
            {
                MainMenuController.Instance.Player3Name.text =
                    Joiner2Name;
                GameManager.Instance.PlayerStats[2].playerName = Joiner2Name;
            }
            else
            {
                MainMenuController.Instance.Player3Name.text = "Waiting for player 3 to join";
            }
            
            if (!String.IsNullOrEmpty(Joiner3Name))
            {
                MainMenuController.Instance.Player4Name.text =
                    Joiner3Name;
                GameManager.Instance.PlayerStats[3].playerName = Joiner3Name;
            }
            else if(val < GameManager.Instance.DeviceLoc)
            {
                MainMenuController.Instance.Player4Name.text = "Waiting for player 4 to join";
            }
        }
        

            // The relay: each joiner adds one when the count equals its own seat. With 3 players,
            // the host writes 1, seat 1 sees 1 and writes 2, and seat 2 sees 2 and writes 3.
            if (int.Parse(snapshot.Child("PlayersRecievedStartResponse").Value.ToString()) > 0)
            {
                print("Detected Change from the host");
                if (int.Parse(snapshot.Child("PlayersRecievedStartResponse").Value.ToString()) ==
                    GameManager.Instance.DeviceLoc)
                {
                    StartCoroutine(
                        UpdateThePlayersReceivedStartResponse(
                            int.Parse(snapshot.Child("PlayersRecievedStartResponse").Value.ToString())));
                }
            }

            // Checked whatever the count, and outside the name block. When the acknowledgements
            // match the joined count, every device has taken part.
            if (int.Parse(snapshot.Child("PlayersRecievedStartResponse").Value.ToString()) ==
                int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString()))
            {
                // The joiner leaves the lobby's listener, sets up at its own DeviceLoc and listens
                // to the session nodes that the host's play writes to.
                FirebaseDatabase.DefaultInstance.GetReference("Servers/" + ServerAddress)
                    .ValueChanged -= HandleOnRecievedNewPlayerInJoining;
                // The first argument is the player count and the second is this device's seat.
                GameManager.Instance.SetUpNewGameForSingleOnline(int.Parse(snapshot.Child("AmountOfPlayersAlreadyJoined").Value.ToString()), GameManager.Instance.DeviceLoc);
                // Starts this device's 10-second in-game time writes.
                InvokeRepeating("UpdateInGamePlayerTime",0f, 10f);
                FirebaseDatabase.DefaultInstance.GetReference("GameSessions/"+GameManager.Instance.ServerID+"/PlayersRecievedResponse")
                    .ValueChanged += HandleOnDetectChangeToNumberOfPlayersRecieved;
                FirebaseDatabase.DefaultInstance.GetReference("GameSessions/" + GameManager.Instance.ServerID + "/CurrentlySharedCard")
                    .ValueChanged += HandleOnDetectChangeToCurrentlySharedCard;
                MainMenuController.Instance.LoadTheGame();
            }
        
    }

    /// <summary>
    /// Writes val + 1. A retry passes the same val, so the retried write stores the same number.
    /// </summary>
    IEnumerator UpdateThePlayersReceivedStartResponse(int val)
    {
        bool stat = false;
        Dictionary<string, object> newValues = new Dictionary<string, object>();
        newValues["PlayersRecievedStartResponse"] = val + 1;
        FirebaseDatabase.DefaultInstance.GetReference("Servers/"+ServerAddress).UpdateChildrenAsync(newValues).ContinueWithOnMainThread(task =>
        {
            if (task.Exception != null)
            {
                StartCoroutine(UpdateThePlayersReceivedStartResponse(val));
                stat = true;
            }
            else if (task.IsCompleted)
            {
                stat = true;
            }
        });
        yield return new WaitUntil(predicate: () => stat);
        stat = false;
        yield return null;
    }

    /// <summary>
    /// Returns everything after the first space. For example, "abc def ghi" gives "def ghi", and a
    /// string with no space gives an empty string.
    /// </summary>
    private string GetTheHostName(string val)
    {
        string Address = string.Empty;

        bool PastTheFirstSpace = false;

        for (int i = 0; i < val.Length; i++)
        {
            if (PastTheFirstSpace == true)
            {
                Address = Address + val[i];
            }

            if (val[i] == ' ')
            {
                PastTheFirstSpace = true;
            }
        }
        print(Address);
        return Address;
    }
    /// <summary>
    /// Writes the absolute count, so a retry with the same arguments stores the same value.
    /// </summary>
    IEnumerator UpdateNumberOfPlayersAmount(long num, int UpdateVal)
    {
        bool stat = false;
        Dictionary<string, object> newVal = new Dictionary<string, object>();
        newVal["AmountOfPlayersAlreadyJoined"] = UpdateVal;
        FirebaseDatabase.DefaultInstance.GetReference("Servers/" + num).UpdateChildrenAsync(newVal)
            .ContinueWithOnMainThread((task) =>
            {
                if (task.Exception != null)
                {
                    StartCoroutine(UpdateNumberOfPlayersAmount(num, UpdateVal));
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    
                    stat = true;
                }
            });
        yield return new WaitUntil(predicate: () => stat);
    }

    #endregion

    #region Start Online Game Logic

    /// <summary>
    /// Host entry point for starting the match.
    /// </summary>
    public void StartOnlineMatchNow()
    {
        StartCoroutine("StartOnlineGameNow");
    }

    /// <summary>
    /// Reads the joined count into NumberOfPlayers, closes joining, sets the host's
    /// acknowledgement, then creates the session node.
    /// </summary>
    private IEnumerator StartOnlineGameNow()
    {
        //Get the amount of players that have joined
        bool stat = false;
        FirebaseDatabase.DefaultInstance
            .GetReference("Servers/" + ServerAddress + "/AmountOfPlayersAlreadyJoined")
            .GetValueAsync().ContinueWithOnMainThread((task) =>
            {
                if (task.Exception != null)
                {
                    //retry
                    StartCoroutine("StartOnlineGameNow");
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    //Get the number of players that joined
                    NumberOfPlayers = int.Parse(task.Result.Value.ToString());
                    stat = true;
                }
            });

        yield return new WaitUntil(predicate: () => stat);
        stat = false;
        Dictionary<string, object> newValue = new Dictionary<string, object>();
        // Stored as a JSON boolean, which the listeners read back as the string "True".
        newValue["JoiningOver"] = true;
        // The host's own acknowledgement. The joiner at seat 1 sees 1 and continues the relay.
        newValue["PlayersRecievedStartResponse"] = 1;
        //Update: JoiningOver to true. Meaning we cannot join this server again AND 
        //update the PlayerRecieved response to 1
        FirebaseDatabase.DefaultInstance.GetReference("Servers/" + ServerAddress).UpdateChildrenAsync(newValue)
            .ContinueWithOnMainThread((task) =>
            {
                if (task.Exception != null)
                {
                    //retry
                    StartCoroutine("StartOnlineGameNow");
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    stat = true;
                }
            });
        yield return new WaitUntil(predicate: () => stat);
        stat = false;
        // Started by name after the update settles.
        StartCoroutine("CreateNewGameSessionNow");
        yield return null;
    }

    /// <summary>
    /// Writes a GameSessions record from the four lobby labels, then sets up the host's game,
    /// starts the match, starts the time writes and attaches the in-game listeners.
    /// </summary>
    private IEnumerator CreateNewGameSessionNow()
    {
        //Create a new game session with only the details that will not change
        bool stat = false;
        print("Creating game seession now!");
        string p1N, p2N, p3N, p4N;
        // Taken from the labels, so an empty seat passes its "Waiting for player..." text.
        p1N = MainMenuController.Instance.Player1Name.text;
        p2N = MainMenuController.Instance.Player2Name.text;
        p3N = MainMenuController.Instance.Player3Name.text;
        p4N = MainMenuController.Instance.Player4Name.text;
        GameSessions newGame = new GameSessions(p1N, p2N, p3N, p4N);

        FirebaseDatabase.DefaultInstance
            .GetReference("GameSessions/" + GameManager.Instance.ServerID)
            .SetRawJsonValueAsync(JsonUtility.ToJson(newGame)).ContinueWithOnMainThread(task =>
            {
                if (task.Exception != null)
                {
                    StartCoroutine("CreateNewGameSessionNow");
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    //Once you are sure the data has been sent to the cloud, go ahead and continue to the game play loop
                    // The host always plays at position 0.
                    GameManager.Instance.SetUpNewGameForSingleOnline(NumberOfPlayers, 0);
                   
                    // Uses GameManager's player count, which the host listener set from
                    // AmountOfPlayersAlreadyJoined.
                    MainMenuController.Instance.StartAnOnlineMatch(GameManager.Instance.NumberOfPlayers);
                    InvokeRepeating("UpdateInGamePlayerTime",0f, 10f);
                    // The same two listeners a joiner attaches when it loads, so every device
                    // follows both nodes.
                    FirebaseDatabase.DefaultInstance.GetReference("GameSessions/"+GameManager.Instance.ServerID+"/PlayersRecievedResponse")
                        .ValueChanged += HandleOnDetectChangeToNumberOfPlayersRecieved;
                    FirebaseDatabase.DefaultInstance.GetReference("GameSessions/" + GameManager.Instance.ServerID + "/CurrentlySharedCard")
                        .ValueChanged += HandleOnDetectChangeToCurrentlySharedCard;
                    stat = true;
                }
            });

        yield return new WaitUntil(predicate: () => stat);
        stat = false;
        yield return null;
    }

    /// <summary>
    /// Runs on every device when GameSessions/&lt;ServerID&gt;/PlayersRecievedResponse changes. It
    /// copies the value into GameManager and may push the relay one step further.
    /// </summary>
    private void HandleOnDetectChangeToNumberOfPlayersRecieved(object sender, ValueChangedEventArgs args)
    {
        if (args.DatabaseError != null)
        {
            Debug.LogError(args.DatabaseError.Message);
            return;
        }

        DataSnapshot snapshot = args.Snapshot;

        GameManager.Instance.HowManyPlayersHasResponed = int.Parse(snapshot.Value.ToString());
        int val = int.Parse(snapshot.Value.ToString());
            // With more than two players, only the device that ChangeTurn picks from the current
            // count and turn passes the response on, until every player has responded. With two
            // players, only the first response, value 1, is passed on as 2.
            if (GameManager.Instance.NumberOfPlayers > 2)
            {
                // For example, with 4 players and a value of 2, the device whose seat equals
                // ChangeTurn(1, Turn) writes 3. A value of 4 stops the relay.
                if (val < GameManager.Instance.NumberOfPlayers &&
                    BoardManager.Instance.ChangeTurn(GameManager.Instance.HowManyPlayersHasResponed - 1, BoardManager.Instance.Turn) == GameManager.Instance.DeviceLoc)
                {
                    StartCoroutine(UpdateThePlayersHasRecievedResponseVariable(val+1));
                }
            }
            else if (val == 1)
            {
                StartCoroutine(UpdateThePlayersHasRecievedResponseVariable(val+1));
            }
    }

    /// <summary>
    /// The shared card value has the form "&lt;card&gt; &lt;seat&gt;". The card and the seat are
    /// parsed and printed.
    /// </summary>
    private void HandleOnDetectChangeToCurrentlySharedCard(object sender, ValueChangedEventArgs args)
    {
        
        if (args.DatabaseError != null)
        {
            Debug.LogError(args.DatabaseError.Message);
            return;
        }

        DataSnapshot snapshot = args.Snapshot;
        // Acts on a shared card only: the call made when the handler is added finds none yet.
        if (snapshot.Value == null || snapshot.Value.ToString() == String.Empty)
        {
            return;
        }

        // The seat is the text after the first space, and the card type is the text before it.
        byte who = GetWhoTheSharedCardBelongTo(snapshot.Value.ToString());
        string CardType = GetTheCardThatwasShared(snapshot.Value.ToString());
        print("The card is a "+CardType+ " and the card is going to "+who);
    }

    /// <summary>
    /// Collects everything after the first space and parses it as a byte. For example, "X 2" gives
    /// 2. Text that is not a whole number from 0 to 255 makes Byte.Parse throw.
    /// </summary>
    private byte GetWhoTheSharedCardBelongTo(string val)
    {
        byte WhoTheCardShiftedTo = 0;

        bool PastTheFirstSpace = false;
        string someone = string.Empty;
        for (int i = 0; i < val.Length; i++)
        {
            if (PastTheFirstSpace == true)
            {
                someone = someone + val[i];
            }

            if (val[i] == ' ')
            {
                PastTheFirstSpace = true;
            }
        }

        WhoTheCardShiftedTo = System.Byte.Parse(someone);


        return WhoTheCardShiftedTo;
    }

    /// <summary>
    /// Returns the text before the first space. "X 2" gives "X", and text with no space is returned
    /// whole.
    /// </summary>
    private string GetTheCardThatwasShared(string val)
    {
        string card = string.Empty;
        for (int i = 0; i < val.Length; i++)
        {
            if (val[i] != ' ')
            {
                card = card + val[i];
            }
            else
            {
                break;
            }
        }


        return card;
    }
    
    /// <summary>
    /// stat starts as true, so the WaitUntil passes at once and the coroutine does not hold for the
    /// write.
    /// </summary>
    IEnumerator UpdateThePlayersHasRecievedResponseVariable(int val)
    {
        bool stat = true;
        Dictionary<string, object> UpdateVal = new Dictionary<string, object>();
        UpdateVal["PlayersRecievedResponse"] = val;
        FirebaseDatabase.DefaultInstance.GetReference("GameSessions/" + GameManager.Instance.ServerID)
            .UpdateChildrenAsync(UpdateVal)
            .ContinueWithOnMainThread(task =>
            {
                if (task.Exception != null)
                {
                    StartCoroutine(UpdateThePlayersHasRecievedResponseVariable(val));
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    stat = true;
                } 
            });
        yield return new WaitUntil(predicate: () => stat);
    }

    /// <summary>
    /// Called every 10 seconds by the InvokeRepeating set when a game starts on the host or a
    /// joiner.
    /// </summary>
    public void UpdateInGamePlayerTime()
    {
        StartCoroutine("UpdateInGamePlayerTimeNow");
    }

    IEnumerator UpdateInGamePlayerTimeNow()
    {
        bool stat = false;
        WWW www = new WWW(TimeGetAddress);
        yield return www;


        if (www.error != null)
        {
            print("Error in checking time");
            yield break;
        }

        string newTime = ConvertToTheNormalTime(www.text);
        Dictionary<string, object> UpdateVal = new Dictionary<string, object>();
        // The key is built from the seat: DeviceLoc 0 writes Player1UpdatedTime and 2 writes
        // Player3UpdatedTime. The byte is promoted to int, so the addition is numeric.
        UpdateVal["Player"+(GameManager.Instance.DeviceLoc +1)+ "UpdatedTime"] = newTime;
        FirebaseDatabase.DefaultInstance.GetReference("GameSessions/" + GameManager.Instance.ServerID)
            .UpdateChildrenAsync(UpdateVal)
            .ContinueWithOnMainThread(task =>
            {
                if (task.Exception != null)
                {
                    StartCoroutine("UpdateInGamePlayerTimeNow");
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    stat = true;
                }
            });
        yield return new WaitUntil(predicate: () => stat);
    }
    
    /// <summary>
    /// Public coroutine, so a caller must run it with StartCoroutine. It sets the card and resets
    /// PlayersRecievedResponse to 1 in one update, which starts the response relay on every device.
    /// </summary>
    public IEnumerator UpdateSharedCardsToAllPlayers(string val)
    {
        bool stat = false;
        Dictionary<string, object> UpdateVal = new Dictionary<string, object>();
        UpdateVal["CurrentlySharedCard"] = val;
        UpdateVal["PlayersRecievedResponse"] = 1;
        FirebaseDatabase.DefaultInstance.GetReference("GameSessions/" + GameManager.Instance.ServerID)
            .UpdateChildrenAsync(UpdateVal)
            .ContinueWithOnMainThread(task =>
            {
                if (task.Exception != null)
                {
                    StartCoroutine(UpdateSharedCardsToAllPlayers(val));
                    stat = true;
                }
                else if (task.IsCompleted)
                {
                    stat = true;
                }
            });
        yield return new WaitUntil(predicate: () => stat);
    }

    /// <summary>
    /// The host's copy of the joined count, set in StartOnlineGameNow and read in
    /// CreateNewGameSessionNow. It is separate from GameManager.Instance.NumberOfPlayers.
    /// </summary>
    public int NumberOfPlayers;

    #endregion
    

    #region In-Game System


    /// <summary>
    /// Only the in-game time timer is stopped. The presence timer and the server UpdatedDate timer
    /// are not cancelled here.
    /// </summary>
    private void OnApplicationQuit()
    {
        CancelInvoke("UpdateInGamePlayerTime");
    }

    #endregion
}
