/*
 * Runs a two-player online duel: it handles Google Play Games login and quick matches, runs each
 * round, and keeps the local hero and the remote enemy in sync. Plugin callbacks mostly switch UI
 * elements on and off. Once peers connect, IEOnGameReadyToStart decides which scene object is the
 * hero, and waitForSpawnPoints has both sides agree on spawn points. Messages are TCPp strings
 * serialized by VARS.ser, and a leading character picks the message kind; any other string is
 * parsed as a JSON mypackage pose. Round state shared across methods lives in static VARS fields.
 */
using UnityEngine;
using System.Collections;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

public class main : MonoBehaviour
{
	//| variables
	private float moveSpeed = 150;
    /// <summary>
    /// Movement joystick, read in FixedUpdate to push the hero's rigidbody; Jgun below sets the gun
    /// angle, and its active state also marks whether a round is running.
    /// </summary>
    public EasyJoystick Jwalk;
    public EasyJoystick Jgun;
    public EasyButton btnShoot;
    public EasyButton btnChat;
    public GameObject oagent;//GPGGAgent object var
    public GameObject olistener; //GPGGlistener object var
    private GoogleGPGSAgent agent; //GPGG script
    private GoogleGPGSListener listener; //GPGG script
    public AudioSource au_gunshot;
    public AudioSource au_reload;
    public AudioSource au_menubutton;
    public AudioSource au_generic;
    public AudioSource au_walk;
    public AudioSource au_Ach;
    public AudioSource au_die1; 
    public AudioSource au_die2;
    public AudioSource au_die3;
    public AudioSource au_die4;
    public AudioSource au_die5;
    
	public GameObject panelMain;
	public GameObject btnLogin;
	public GameObject btnApp;
	public GameObject btnLeaderboard;
	public GameObject btnAchievements;
	public GameObject btnExit;
	public GameObject btnPlayOnline;
    public GameObject lblPleaseWait;
    public GameObject lblLoginFailed;
    public GameObject lblFailedToStartMatch;
    public dfLabel lblTest;
    public dfLabel lblTest2;
    public dfLabel lblTest3;
    public dfLabel lblTest4;
    public dfPanel PanelKeyboard;
    public dfLabel kblbl;
    public dfPanel PanelText;
    public dfPanel PanelAch;
    public dfLabel lblTextAch;
    public dfLabel lblTextGet;
    public dfPanel PanelTop;
    public GameObject btnMenu;
    public dfSprite bullet1;
    public dfSprite bullet2;
    public dfSprite bullet3;
    public dfPanel PanelWin;
    public dfLabel lblWON;
    public dfLabel lblLOST;
    public dfLabel lblScores;
    public dfLabel lblPoints;
	public GameObject hero;
    public GameObject heroSp;
    tk2dSpriteAnimator heroAnim;
	public GameObject heroGunSprite;
    public GameObject heroBulletTrail;
    public GameObject heroBulletEffect;
    /// <summary>
    /// Set when the hero fires and cleared by IEBtnShootDown 1.2 s later; while set, FixedUpdate
    /// ignores input and btnShootDown refuses to fire again.
    /// </summary>
    public bool ieShoot;
    public bool hLeft;
    public bool hMoves;
    public float hGA;//hero's gun angle
    
    public GameObject enemy;
    public GameObject enemySp;
    tk2dSpriteAnimator enemyAnim;
    public GameObject enemyGunSprite;
    public GameObject enemyBulletTrail;
    public GameObject enemyBulletEffect;
    public bool eLeft;
    public bool eMoves;
    
    /// <summary>
    /// Reused for every outgoing pose; sendData overwrites all of its fields before each send.
    /// </summary>
    private mypackage mypackageSEND;
    /// <summary>
    /// Last pose package parsed from the opponent; Update reads it every frame to place and orient
    /// the enemy.
    /// </summary>
    private mypackage mypackageGET;
    private TCPp TCPSEND;
    private TCPp TCPGET;
    /// <summary>
    /// Holds the last reliable payload so OnFailedToSendReliableMessage can send the same bytes
    /// again.
    /// </summary>
    private byte[] reliableSEND;
    /// <summary>
    /// Enemy position the last smoothing step started from; Update compares it with each new
    /// package to detect movement.
    /// </summary>
    private Vector3 prevPos;
    /// <summary>
    /// -1 means no "@" spawn message has been received yet; OnMessageReceived fills it and
    /// waitForSpawnPoints consumes it and resets it.
    /// </summary>
    public int spawnPointToIgnore = -1;
    
    /// <summary>
    /// Velocity state carried between Vector3.SmoothDamp calls in Update.
    /// </summary>
    Vector3 vel = Vector3.zero;
    //| lifecycle
    void Awake()
    {
        // oagent and olistener must be assigned in the inspector, or these lookups throw before
        // any other setup runs.
        agent = oagent.GetComponent<GoogleGPGSAgent>();
        listener = olistener.GetComponent<GoogleGPGSListener>();
        mypackageSEND = new mypackage();
        mypackageGET = new mypackage();
        TCPSEND = new TCPp();
        TCPGET = new TCPp();
        btnShoot.gameObject.SetActive(false);
        btnChat.gameObject.SetActive(false);
        Jwalk.gameObject.SetActive(false);
        Jgun.gameObject.SetActive(false);
        // Keyboard visibility follows the shared VARS.kbon flag, so kb(), sendChat and mnu all
        // stay consistent with it.
        PanelKeyboard.gameObject.SetActive(VARS.kbon);
        PanelText.gameObject.SetActive(false);
        PanelAch.gameObject.SetActive(false);
        panelMain.SetActive(true);
        PanelTop.gameObject.SetActive(false);
        btnMenu.SetActive(false);
        bullet1.gameObject.SetActive(false);
        bullet2.gameObject.SetActive(false);
        bullet3.gameObject.SetActive(false);
        PanelWin.gameObject.SetActive(false);
        lblWON.gameObject.SetActive(false);
        lblLOST.gameObject.SetActive(false);
        // Leaderboard and achievement buttons stay disabled until OnUserLoggedIn enables them.
        btnLeaderboard.GetComponent<dfButton>().Disable();
        btnAchievements.GetComponent<dfButton>().Disable();
    }
    //|login failed
	public void OnUserFailedToLogIn(string err) 
	{
	   // If the login button is already visible, the UI is already in the logged-out state and
	   // nothing changes.
	   if(btnLogin.activeInHierarchy) {
	       return;
	   }
       lblPleaseWait.SetActive(false);
       btnLogin.SetActive(true);
       btnPlayOnline.SetActive(false);
       lblLoginFailed.SetActive(true);
	}
    public void disconnect()
    {
        lblPleaseWait.SetActive(false);
        lblFailedToStartMatch.SetActive(false);
        // Leave the room only when the plugin reports a current room, then return to the menu.
        if(GoogleGPGS.Instance().GetCurrentRoom() != null) 
        {
            GoogleGPGS.Instance().LeaveRoom(VARS.roomId);        
        }
        mnu();
        appnextAndroid.showPopupInActivity("YOUR_APPNEXT_PLACEMENT_ID");
    }
    /// <summary>
    /// Puts the whole HUD back into main-menu state; every disconnect, peer-left and logout
    /// callback ends up here.
    /// </summary>
    public void mnu()
    {
        if(au_walk.isPlaying) {
            au_walk.Stop();
        }
        appnextAndroid.showMoreGames();
        // Resetting to -1 makes the next match's waitForSpawnPoints wait for a fresh "@" message
        // instead of reusing an old index.
        spawnPointToIgnore = -1;
        VARS.kbon = false;
        btnShoot.gameObject.SetActive(false);
        btnChat.gameObject.SetActive(false);
        Jwalk.gameObject.SetActive(false);
        Jgun.gameObject.SetActive(false);
        PanelKeyboard.gameObject.SetActive(VARS.kbon);
        PanelText.gameObject.SetActive(false);
        PanelTop.gameObject.SetActive(false);
        bullet1.gameObject.SetActive(false);
        bullet2.gameObject.SetActive(false);
        bullet3.gameObject.SetActive(false);
        PanelWin.gameObject.SetActive(false);
        lblWON.gameObject.SetActive(false);
        lblLOST.gameObject.SetActive(false);
        lblPleaseWait.SetActive(false);
        btnMenu.SetActive(false);
        panelMain.SetActive(true);
        lblPoints.Text = string.Empty;
        // The login state decides which of the two entry buttons is shown.
        if(!GoogleGPGS.Instance().IsUserLoggedIn()) {
            btnLogin.SetActive(true);
            btnPlayOnline.SetActive(false);
        }
        else {
            btnLogin.SetActive(false);
            btnPlayOnline.SetActive(true);
        }
    }
    public void kb()
    {
        // Toggles the shared flag and the panel together so they cannot drift apart.
        VARS.kbon = !VARS.kbon;
        PanelKeyboard.gameObject.SetActive(VARS.kbon);
    }
    public void OnDisconnectedFromRoom(string roomId, List<GoogleParticipant> participants) 
    {	    
        mnu();
    }
    //|user logging
    public void OnUserLogging()
    {
        // Shows the wait label and hides the login button while the login request is in flight;
        // the result arrives in OnUserLoggedIn or OnUserFailedToLogIn.
        lblPleaseWait.SetActive(true);
        GoogleGPGS.Instance().Login();
        btnLogin.SetActive(false);
    }
    //|user logged in
    public void OnUserLoggedIn() 
    {
        lblPleaseWait.SetActive(false);
        btnPlayOnline.SetActive(true);
        lblLoginFailed.SetActive(false);
        btnLeaderboard.GetComponent<dfButton>().Enable();
        btnAchievements.GetComponent<dfButton>().Enable();
    }
    //|on starting game
    public void OnStartingGame()
    {
        btnPlayOnline.SetActive(false);
        lblPleaseWait.SetActive(true);
        // Round win counts are reset before matchmaking starts, so the score label and VARS start
        // at 0 - 0.
        lblScores.Text = "0 - 0";
        VARS.myScore = 0;
        VARS.enemyScore = 0;
        appnextAndroid.hideMoreGames();
        GoogleGPGS.Instance().StartQuickGame(1,1);
    }
    public void OnQuickGameStarted() 
    {
        btnPlayOnline.SetActive(false);
        lblFailedToStartMatch.SetActive(false);
    }
    public void OnFailedToShowInvitationInbox(string err) 
    {
        // Invitation failures reuse the quick-game failure handling so the UI returns to a state
        // where a match can be tried again.
        OnFailedToStartQuickGame(err);
    }
    public void OnFailedToInvitePlayersToRoom(string err) 
    {
        OnFailedToStartQuickGame(err);
    }
    public void OnFailedToStartQuickGame(string err) 
    {
        lblFailedToStartMatch.SetActive(true);
        lblPleaseWait.SetActive(false);
        // After a failure, "play online" comes back only if the user is still logged in; otherwise
        // login is offered again.
        if(GoogleGPGS.Instance().IsUserLoggedIn()) {
            btnPlayOnline.SetActive(true);
        }
        else {
            btnPlayOnline.SetActive(false);
            btnLogin.SetActive(true);
        }
    }
    public void OnUserInfoArrived(GooglePlayerInfo userInfo) 
    {
        VARS.myLoginId = userInfo.id;
        VARS.myName = userInfo.name;
    }
    public void OnPeersDisconnected() 
    {
        mnu();
        appnextAndroid.showPopupInActivity("YOUR_APPNEXT_PLACEMENT_ID");
    }
    public void OnPeerLeft()
    {
        mnu();
    }
    public void OnP2PDisconnected() 
    {
        mnu();
    }
    public void OnUserLoggedOut() 
    {
        mnu();
    }
    //|peers connected
    public void OnPeersConnected(string roomId, List<GoogleParticipant> participants, List<string> peers) 
    {
        VARS.roomId = roomId;
        VARS.myId = GoogleGPGS.Instance().GetSelfParticipantId(roomId);
        // The first peer is treated as the single opponent that all reliable and unreliable
        // messages go to; an empty peer list would throw here.
        VARS.enemyId = peers[0];
    }
    //|game ready to start
    public void OnGameReadyToStart() 
    {
    	// Clears the old points label; OnCurrentPlayerLeaderboardScoreLoaded and the "$" message
    	// fill it again.
    	lblPoints.Text = string.Empty;
        StartCoroutine("IEOnGameReadyToStart");
    }
    IEnumerator IEOnGameReadyToStart()
    {
        //get references
        if(VARS.myId.GetHashCode() > VARS.enemyId.GetHashCode()) {
            hero = GameObject.Find("P1");
            enemy = GameObject.Find("P2");
            heroSp = hero.transform.FindChild("AnimatedSprite").gameObject;
            enemySp = enemy.transform.FindChild("AnimatedSprite").gameObject;
            heroAnim = heroSp.GetComponent<tk2dSpriteAnimator>();
            enemyAnim = enemySp.GetComponent<tk2dSpriteAnimator>();
        }
        else {
            hero = GameObject.Find("P2");
            enemy = GameObject.Find("P1");
            heroSp = hero.transform.FindChild("AnimatedSprite").gameObject;
            enemySp = enemy.transform.FindChild("AnimatedSprite").gameObject;
            heroAnim = heroSp.GetComponent<tk2dSpriteAnimator>();
            enemyAnim = enemySp.GetComponent<tk2dSpriteAnimator>();
        }
        // Gun, bullet trail and bullet effect are found by fixed child paths under each sprite;
        // checkHit and the shot coroutines depend on these references.
        heroGunSprite = heroSp.transform.Find("gun/gunSprite").gameObject;
        enemyGunSprite = enemySp.transform.Find("gun/gunSprite").gameObject;
        heroBulletTrail = heroGunSprite.transform.Find("bulletTrail").gameObject;
        enemyBulletTrail = enemyGunSprite.transform.Find("bulletTrail").gameObject;
        heroBulletEffect = heroGunSprite.transform.Find("bulletEffect").gameObject;
        enemyBulletEffect = enemyGunSprite.transform.Find("bulletEffect").gameObject;
        // Seeds the smoothing start point with the enemy's current position, so the first received
        // pose does not pull the enemy in from the origin.
        prevPos = enemy.rigidbody.position;
        // Both players stay hidden until waitForSpawnPoints has placed the hero.
        showPlayers(false);
        yield return new WaitForSeconds(1f);
        // Starts the leaderboard lookup; its result is handled in
        // OnCurrentPlayerLeaderboardScoreLoaded, which also sends the "$" points message.
        sendMyPoints();
        // The HUD below is enabled only after spawn negotiation has finished.
        yield return StartCoroutine("waitForSpawnPoints");
        panelMain.SetActive(false);
        Jwalk.gameObject.SetActive(true);
        Jgun.gameObject.SetActive(true);
        btnShoot.gameObject.SetActive(true);
        btnChat.gameObject.SetActive(true);
        PanelTop.gameObject.SetActive(true);
        bullet1.gameObject.SetActive(true);
        bullet2.gameObject.SetActive(true);
        bullet3.gameObject.SetActive(true);
        btnMenu.SetActive(true);
        yield return null;
    }
    public void sendMyPoints()
    {        
        GoogleGPGS.Instance().LoadCurrentPlayerLeaderboardScore("YOUR_LEADERBOARD_ID",GoogleLeaderboardTimeSpan.ALL,GoogleLeaderboardCollection.PUBLIC);
    }
    public void OnScoreSubmitted(string leaderboardId)
    {
        // level is the highest achievement tier recorded on this device under "duelingMaze_a",
        // written in OnAchievementUnlocked; the key is created as 0 on first use.
        int level=0;
        if(!PlayerPrefs.HasKey("duelingMaze_a")) {
            PlayerPrefs.SetInt("duelingMaze_a",0);
        }
        else { 
            level = PlayerPrefs.GetInt("duelingMaze_a");
        }
        // Only an exact total unlocks a tier. For example, a total of 10 with level 1 unlocks the
        // second achievement, while a total that goes from 9 to 11 matches no branch and unlocks
        // nothing.
        if(VARS.myTpoints == 5) {
            if(level < 1) {
                GoogleGPGS.Instance().UnlockAchievement("YOUR_ACHIEVEMENT_ID_1");
            }
        }
        else if(VARS.myTpoints == 10) {
            if(level < 2) {
                GoogleGPGS.Instance().UnlockAchievement("YOUR_ACHIEVEMENT_ID_2");
            }
        }
        else if(VARS.myTpoints == 20) {
            if(level < 3) {
                GoogleGPGS.Instance().UnlockAchievement("YOUR_ACHIEVEMENT_ID_3");
            }
        }
        else if(VARS.myTpoints == 50) {
            if(level < 4) {
                GoogleGPGS.Instance().UnlockAchievement("YOUR_ACHIEVEMENT_ID_4");
            }
        }
        else if(VARS.myTpoints == 100) {
            if(level < 5) {
                GoogleGPGS.Instance().UnlockAchievement("YOUR_ACHIEVEMENT_ID_5");
            }
        }
        else if(VARS.myTpoints == 200) {
            if(level < 6) {
                GoogleGPGS.Instance().UnlockAchievement("YOUR_ACHIEVEMENT_ID_6");
            }
        }
        else if(VARS.myTpoints == 350) {
            if(level < 7) {
                GoogleGPGS.Instance().UnlockAchievement("YOUR_ACHIEVEMENT_ID_7");
            }
        }
        else if(VARS.myTpoints == 650) {
            if(level < 8) {
                GoogleGPGS.Instance().UnlockAchievement("YOUR_ACHIEVEMENT_ID_8");
            }
        }
        else if(VARS.myTpoints == 1000) {
            if(level < 9) {
                GoogleGPGS.Instance().UnlockAchievement("YOUR_ACHIEVEMENT_ID_9");
            }
        }
    }
    public void OnAchievementUnlocked(string achievementId)
    {
        string title = string.Empty;
        // Maps the achievement id to the tier number stored locally and the title shown; an id not
        // listed leaves the title empty but still shows the panel.
        switch(achievementId) {
            case "YOUR_ACHIEVEMENT_ID_1":
                PlayerPrefs.SetInt("duelingMaze_a",1);
                title = "Noob";
            break;
            case "YOUR_ACHIEVEMENT_ID_2":
                PlayerPrefs.SetInt("duelingMaze_a",2);
                title = "Average Duelist";
            break;
            case "YOUR_ACHIEVEMENT_ID_3":
                PlayerPrefs.SetInt("duelingMaze_a",3);
                title = "Calm Duelist";
            break;
            case "YOUR_ACHIEVEMENT_ID_4":
                PlayerPrefs.SetInt("duelingMaze_a",4);
                title = "Violent Duelist";
            break;
            case "YOUR_ACHIEVEMENT_ID_5":
                PlayerPrefs.SetInt("duelingMaze_a",5);
                title = "Professional Duelist";
            break;
            case "YOUR_ACHIEVEMENT_ID_6":
                PlayerPrefs.SetInt("duelingMaze_a",6);
                title = "Crazy Duelist";
            break;
            case "YOUR_ACHIEVEMENT_ID_7":
                PlayerPrefs.SetInt("duelingMaze_a",7);
                title = "Master";
            break;
            case "YOUR_ACHIEVEMENT_ID_8":
                PlayerPrefs.SetInt("duelingMaze_a",8);
                title = "Grandmaster";
            break;
            case "YOUR_ACHIEVEMENT_ID_9":
                PlayerPrefs.SetInt("duelingMaze_a",9);
                title = "The Shining Beacon Of All Duelists";
            break;
        }
        lblTextAch.Text = title;
        au_Ach.Play();
        PanelAch.gameObject.SetActive(true);
        // The ach coroutine hides the panel again after 5 seconds.
        StartCoroutine("ach");
    }
    IEnumerator ach()
    {
        yield return new WaitForSeconds(5f);
        PanelAch.gameObject.SetActive(false);
        yield return null;
    }
    public void OnFailedToLoadLeaderboardScores(string leaderboardId, string err)
    {
        // The score request is repeated only while the user is logged in, so a logout stops the
        // retries.
        if(GoogleGPGS.Instance().IsUserLoggedIn()) {
            GoogleGPGS.Instance().LoadCurrentPlayerLeaderboardScore("YOUR_LEADERBOARD_ID",GoogleLeaderboardTimeSpan.ALL,GoogleLeaderboardCollection.PUBLIC);
        }
    }
    public void OnCurrentPlayerLeaderboardScoreLoaded(string leaderboardId, GoogleScoreInfo scoreInfo)
    {
        // displayScore is kept as a string and later converted with Convert.ToInt64 in
        // restartRound; rawScore is the number shown and sent to the opponent.
        VARS.myPoints = scoreInfo.displayScore;
        VARS.myPointsL = scoreInfo.rawScore;
        TCPp tmp = new TCPp();
        // The "$" prefix marks leaderboard points; a rawScore of 42 goes out as "$42" and becomes
        // the opponent's VARS.enemyPoints.
        tmp.str = "$" + VARS.myPointsL.ToString();
        GoogleGPGS.Instance().SendReliableMessage(VARS.roomId,VARS.enemyId,reliableSEND = VARS.ser(tmp));
        lblPoints.Text = VARS.myPointsL.ToString() + " - " + VARS.enemyPoints;
    }
    IEnumerator waitForSpawnPoints()
    {
        // The higher-hash side picks an index from 0 to 9 (the upper bound of the integer Range is
        // excluded), sends it as "@n" and moves to the object named SPAWNn.
        if(VARS.myId.GetHashCode() > VARS.enemyId.GetHashCode()) {
            int tmp = UnityEngine.Random.Range(0,10);
            TCPp tcpsend2 = new TCPp();
            tcpsend2.str = "@" + tmp.ToString();
            GoogleGPGS.Instance().SendReliableMessage(VARS.roomId,VARS.enemyId,reliableSEND = VARS.ser(tcpsend2));
            hero.transform.position = GameObject.Find("SPAWN" + tmp.ToString()).transform.position;
            yield return new WaitForSeconds(0.2f);
        }
        else {
            // The other side waits frame by frame until the "@" message has set
            // spawnPointToIgnore.
            while(spawnPointToIgnore == -1) {
                yield return null;
            }
            int tmp = spawnPointToIgnore;
            // Rerolls until the index differs from the opponent's; with "@3", any roll of 3 is
            // thrown away, so the two players never share a spawn.
            while(tmp == spawnPointToIgnore) {
                tmp = UnityEngine.Random.Range(0,10);
            }
            hero.transform.position = GameObject.Find("SPAWN" + tmp.ToString()).transform.position;
            // Reset so that the next round waits for a new "@" message.
            spawnPointToIgnore = -1;
        }
        
        // A small push along +x is applied after placing the hero, and then both players are made
        // visible.
        hero.rigidbody.AddForce(new Vector3(1,0,0) * moveSpeed * Time.fixedDeltaTime);
        showPlayers(true);
        yield return null;
    }
    private void showPlayers(bool b)
    {
        // Only the renderers are switched, so colliders and rigidbodies stay active while the
        // players are hidden.
        heroSp.GetComponent<MeshRenderer>().enabled = b;
        enemySp.GetComponent<MeshRenderer>().enabled = b;
        heroGunSprite.GetComponent<MeshRenderer>().enabled = b;
        enemyGunSprite.GetComponent<MeshRenderer>().enabled = b;
    }
	//| OTHER
	public void test()
	{
        Application.Quit();
	}
    IEnumerator restartRound()
    {
        // Called on both devices when a round ends, started by a "_4" message on the winner's side
        // and by sendData on the loser's side.
        yield return new WaitForSeconds(3f);
        // The total is the leaderboard points at match start plus the rounds won; for example "40"
        // plus 2 wins submits 42, and the submit callback then runs the achievement check in
        // OnScoreSubmitted.
        VARS.myTpoints = Convert.ToInt64(VARS.myPoints) + VARS.myScore;
        GoogleGPGS.Instance().SubmitScore("YOUR_LEADERBOARD_ID",VARS.myTpoints);
        // enemyPoints comes from the opponent's "$" message, so both totals are shown side by
        // side.
        VARS.enemyTpoints = Convert.ToInt64(VARS.enemyPoints) + VARS.enemyScore;
        lblPoints.Text = VARS.myTpoints.ToString() + " - " + VARS.enemyTpoints.ToString();
        lblScores.Text = VARS.myScore.ToString() + " - " + VARS.enemyScore.ToString();
        Jwalk.gameObject.SetActive(false);
        Jgun.gameObject.SetActive(false);
        btnShoot.gameObject.SetActive(false);
        btnChat.gameObject.SetActive(false);
        PanelWin.gameObject.SetActive(true);
        if(au_walk.isPlaying) {
            au_walk.Stop();
        }
        yield return new WaitForSeconds(2f);
        showPlayers(false);
        yield return new WaitForSeconds(1f);
        // Both sides renegotiate spawn points each round, the same way as at match start.
        yield return StartCoroutine("waitForSpawnPoints");
        // Both death codes go back to 1 (alive), and ammo counts are refilled to 3 below.
        VARS.IamDead = 1;
        VARS.enemyDead = 1;
        heroGunSprite.SetActive(true);
        enemyGunSprite.SetActive(true);
        heroAnim.Play("idle");
        enemyAnim.Play("idle");
        ieShoot = false;
        VARS.bullets = 3;
        VARS.enemyBullets = 3;
        PanelWin.gameObject.SetActive(false);
        // Clearing the flag lets the next "_4" or the next local death start another restart.
        VARS.restartInitiated = false;
        bullet1.gameObject.SetActive(true);
        bullet2.gameObject.SetActive(true);
        bullet3.gameObject.SetActive(true);
        Jwalk.gameObject.SetActive(true);
        Jgun.gameObject.SetActive(true);
        btnShoot.gameObject.SetActive(true);
        btnChat.gameObject.SetActive(true);
        yield return null;
    }
    IEnumerator chatReceived()
    {
        yield return new WaitForSeconds(5f);
        PanelText.gameObject.SetActive(false);
        yield return null;
    }
    public void OnMessageReceived(string senderParticipantId, byte[] messageData) 
    {
        // The first character of the string picks the message kind; int.Parse on a malformed
        // number throws and stops handling of that message.
        TCPGET = VARS.deser(messageData) as TCPp;
        if(TCPGET.str.StartsWith("_")) {
            int v = int.Parse(TCPGET.str.Substring(1));
            // "_4" means the opponent has died, so this side wins the round.
            if(v == 4) {
                // Ignores a second "_4" while a restart is already running, so a round cannot be
                // scored twice.
                if(VARS.restartInitiated) {
                    return;
                }
                VARS.myScore++;
                TCPp tmp = new TCPp();
                // The new win count is sent as "#n" so the loser's enemyScore matches.
                tmp.str = "#" + VARS.myScore.ToString();
                GoogleGPGS.Instance().SendReliableMessage(VARS.roomId,VARS.enemyId,reliableSEND = VARS.ser(tmp));
                lblWON.gameObject.SetActive(true);
                lblLOST.gameObject.SetActive(false);
                VARS.restartInitiated = true;
                StartCoroutine("restartRound");
            }
            else if(v == 1 || v == 2 || v == 3) {
                VARS.IamDead = v;
                StartCoroutine("IEshootEnemy");
            }
        }
        else if(TCPGET.str.StartsWith("|")) {
            lblTextGet.Text = TCPGET.str.Substring(1);
            au_generic.Play();
            PanelText.gameObject.SetActive(true);
            // Stopping before starting restarts the 5 second timer, so each new chat line stays
            // visible for a full 5 seconds.
            StopCoroutine("chatReceived");
            StartCoroutine("chatReceived");
        }
        else if(TCPGET.str.StartsWith("@")) {
            spawnPointToIgnore = int.Parse(TCPGET.str.Substring(1));
        }
        else if(TCPGET.str.StartsWith("#")) {
            VARS.enemyScore = int.Parse(TCPGET.str.Substring(1));
        }
        else if(TCPGET.str.StartsWith("$")) {
            VARS.enemyPoints = TCPGET.str.Substring(1);
            lblPoints.Text = VARS.myPointsL.ToString() + " - " + VARS.enemyPoints;
        }
        else {
            // Any string without a known prefix is treated as a JSON pose from sendData's
            // unreliable branch.
            mypackageGET = JsonConvert.DeserializeObject<mypackage>(TCPGET.str);        
            if(mypackageGET != null) {
                // Packages flagged r are skipped here.
                if(mypackageGET.r) {
                    return;
                }
                // The enemy's facing, gun angle and animation are updated only while the enemy is
                // alive locally, so a received pose does not replace a death animation.
                if(VARS.enemyDead == 1) {
                    eLeft = mypackageGET.eLeft;
                    rotEnemy(eLeft);
                    enemyGunSprite.transform.localRotation = Quaternion.Euler(0,0,mypackageGET.eGA);
                    if(mypackageGET.eMoves) {
                        eMoves = true;
                        enemyAnim.Play("walk");
                    }
                    else {
                        eMoves = false;
                        if(enemyAnim.IsPlaying("walk")) {
                            enemyAnim.Play("idle");
                        }
                    }
                }
            }
        }
    }
    //| send data
    public void OnReliableMessageSent(string roomId, string recipientParticipantId)
    {
    }
    public void OnFailedToSendReliableMessage(string roomId, string recipientParticipantId, string err)
    {
        if(GoogleGPGS.Instance().IsUserLoggedIn()) {
            // While the user is logged in, a failed reliable send is answered by sending the same
            // message again.
            GoogleGPGS.Instance().SendReliableMessage(roomId,recipientParticipantId,reliableSEND);
        }
        else {
            // Once logged out, a failed reliable send returns to the menu instead of retrying.
            mnu();
        }
    }
    public void OnFailedToSendUnreliableMessage(string roomId, List<string> recipientParticipantIds, string err) 
    {
        // Failed unreliable sends are dropped while logged in; only a logout returns to the menu.
        if(GoogleGPGS.Instance().IsUserLoggedIn()) {
        }
        else {
            mnu();
        }
    }
    /// <summary>
    /// Returns a copy of the vector with y replaced; used to flatten points to one height for the
    /// hit ray and the camera.
    /// </summary>
    Vector3 vy(Vector3 v3, float y)
    {
        return new Vector3(v3.x,y,v3.z);
    }
    void Start()
    {          
    }
    public void btnShootDown() 
    {
        // A shot needs all of the following: no shot in progress, a hero present, both players
        // alive (code 1) and at least one bullet.
        if(ieShoot || hero == null) {
            return;
        }        
        if(VARS.IamDead != 1) {
            return;
        }
        if(VARS.enemyDead != 1) {
            return;
        }
        if(VARS.bullets == 0) {
            return;
        }
        if(VARS.bullets > 0) {
            VARS.bullets--;
        }
        // Bullet icons are hidden from the top down: 2 bullets left hides bullet3, 1 also hides
        // bullet2, and 0 also hides bullet1.
        if(VARS.bullets <= 2) {
            bullet3.gameObject.SetActive(false);
        }
        if(VARS.bullets <= 1) {
            bullet2.gameObject.SetActive(false);
        }
        if(VARS.bullets == 0) {
            bullet1.gameObject.SetActive(false);
        }
        
        ieShoot = true;    
        hMoves = false;
        heroAnim.Play("idle");
        // The hero stops completely while firing, matching the input lock that ieShoot puts on
        // FixedUpdate.
        hero.rigidbody.velocity = Vector3.zero;
        hero.rigidbody.angularVelocity = Vector3.zero;
                
        //sound
        au_gunshot.Play();
        
        //bullet effect
        heroBulletEffect.SetActive(true);
        heroBulletTrail.SetActive(true);
        
        if(checkHit()) {
            // Range(2,4) with integers returns 2 or 3, which selects the die1 or die2 animation on
            // both devices.
            VARS.enemyDead = UnityEngine.Random.Range(2,4);
        }
        else {
            // A miss keeps an existing death code and otherwise marks the enemy alive.
            if(VARS.enemyDead != 2 && VARS.enemyDead != 3) {
                VARS.enemyDead = 1;
            }
        }
        
        //send data
        sendData(true);
        
        if(VARS.enemyDead == 2) {
            enemyGunSprite.SetActive(false);
            enemyAnim.Play("die1");
            StartCoroutine("playDieSound");
        }
        else if(VARS.enemyDead == 3) {
            enemyGunSprite.SetActive(false);
            enemyAnim.Play("die2");
            StartCoroutine("playDieSound");
        }
        StartCoroutine("IEBtnShootDown");
    }
    IEnumerator playDieSound()
    {
        yield return new WaitForSeconds(0.2f);
        // Picks one of the five death sounds; the integer Range(1,6) yields 1 through 5.
        int sound = UnityEngine.Random.Range(1,6);
        lblTest.Text = sound.ToString();
        if(sound == 1) {
            au_die1.Play();
        }
        else if(sound == 2) {
            au_die2.Play();
        }
        else if(sound == 3) {
            au_die3.Play();
        }
        else if(sound == 4) {
            au_die4.Play();
        }
        else if(sound == 5) {
            au_die5.Play();
        }
        yield return null;
    }
    IEnumerator IEBtnShootDown()
    {
        // After 1.2 s the shot effects are hidden and ieShoot is cleared, which allows movement
        // and another shot.
        yield return new WaitForSeconds(1.2f);
        heroBulletEffect.SetActive(false);
        heroBulletTrail.SetActive(false);
        ieShoot = false;
        if(VARS.bullets == 0) {            
            heroGunSprite.SetActive(false);
            au_reload.Play();
            heroAnim.Play("reload");
            // Waits for the reload animation to finish, but stops early if the hero is killed
            // while reloading.
            while(heroAnim.IsPlaying("reload") && VARS.IamDead == 1) {
                yield return null;
            }
            // The gun and idle pose come back only if the hero is still alive; the magazine
            // refills either way.
            if(VARS.IamDead == 1) {                
                heroGunSprite.SetActive(true);
                heroAnim.Play("idle");
            }
            VARS.bullets = 3;
            bullet1.gameObject.SetActive(true);
            bullet2.gameObject.SetActive(true);
            bullet3.gameObject.SetActive(true);
        }
        yield return null;
    }
    private bool checkHit()
    {
        float targetHeight = 4;
        
        // Both points are flattened to height 4, so the ray runs level from the muzzle effect
        // toward the trail.
        Vector3 v1 = vy(heroBulletEffect.transform.position,targetHeight);
        Vector3 v2 = vy(heroBulletTrail.transform.position,targetHeight);
        
        Ray ray = new Ray(v1,v2 - v1);
        RaycastHit hit;        
        // The ray starts 1 unit behind the muzzle, reaches 300 units and tests only the opponent's
        // layer; when the hero is P1 the mask is the "p2" layer, and otherwise it is "p1".
        if(Physics.Raycast(ray.GetPoint(-1), ray.direction, out hit, 300, hero.name.Equals("P1") ? 1<<LayerMask.NameToLayer("p2") : 1<<LayerMask.NameToLayer("p1"))) {
            return true;
        }
        return false;
    }
    IEnumerator IEshootEnemy()
    {
        // Replays the opponent's shot on this device. If the enemy is already dead locally, only
        // the shot effects and this hero's possible death are shown.
        if(VARS.enemyDead != 1) {
            eMoves = false;
            au_gunshot.Play();        
            enemyBulletEffect.SetActive(true);
            enemyBulletTrail.SetActive(true);
            if(VARS.IamDead == 2 || VARS.IamDead == 3) {
                heroGunSprite.SetActive(false);
                heroAnim.Play(VARS.IamDead == 2 ? "die1" : "die2");
                StartCoroutine("playDieSound");
                // With IamDead now 2 or 3, sendData(true) sends "_4" to the opponent, shows the
                // loss and starts restartRound.
                sendData(true);
            }
            yield return new WaitForSeconds(1f);
            enemyBulletEffect.SetActive(false);
            enemyBulletTrail.SetActive(false);
        }
        else {
            eMoves = false;
            enemyAnim.Play("idle");
            enemy.rigidbody.velocity = Vector3.zero;
            enemy.rigidbody.angularVelocity = Vector3.zero;
            
            au_gunshot.Play();        
            enemyBulletEffect.SetActive(true);
            enemyBulletTrail.SetActive(true);
            
            if(VARS.IamDead == 2 || VARS.IamDead == 3) {
                heroGunSprite.SetActive(false);
                heroAnim.Play(VARS.IamDead == 2 ? "die1" : "die2");
                StartCoroutine("playDieSound");
                sendData(true);
            }
            
            yield return new WaitForSeconds(1f);
            enemyBulletEffect.SetActive(false);
            enemyBulletTrail.SetActive(false);
            // Mirrors the opponent's ammo: each replayed shot uses one of 3 bullets, and at 0 the
            // enemy plays the reload before the count is set back to 3.
            if(VARS.enemyBullets > 0) {
                VARS.enemyBullets--;
            }
            if(VARS.enemyBullets == 0) {
                enemyGunSprite.SetActive(false);
                enemyAnim.Play("reload");
                au_reload.Play();
                while(enemyAnim.IsPlaying("reload") && VARS.enemyDead == 1) {
                    yield return null;
                }
                if(VARS.enemyDead == 1) {                
                    enemyGunSprite.SetActive(true);
                    enemyAnim.Play("idle");
                }
                VARS.enemyBullets = 3;
            }
        }
        yield return null;
    }
    void rotHero(bool left)
    {
        // Facing left is a 180° turn about z, and the gun's local z offset changes sign with the
        // facing.
        hero.transform.rotation = Quaternion.Euler(0,0,left ? 180 : 0);
        heroGunSprite.transform.localPosition = new Vector3(0,0,left ? 0.01f : -0.01f);
    }
    void rotEnemy(bool left)
    {
        // Pose messages can arrive before IEOnGameReadyToStart has assigned the enemy.
        if(enemy == null) {
            return;
        }
        enemy.transform.rotation = Quaternion.Euler(0,0,left ? 180 : 0);
        enemyGunSprite.transform.localPosition = new Vector3(0,0,left ? 0.01f : -0.01f);
    }
	void FixedUpdate()
    {
        // Input is ignored while a shot is in progress, while the hero is dead, or while the gun
        // joystick is hidden (no round running); the walk sound is stopped in each of these cases.
        if(ieShoot || VARS.IamDead == 2 || VARS.IamDead == 3 || !Jgun.gameObject.activeInHierarchy) {
            if(au_walk.isPlaying) {
                au_walk.Stop();
            }
            return;
        }
        if(hero != null) {
        
        //gun
        if(Jgun.JoystickAxis.sqrMagnitude > 0) {
            // With an empty magazine the hero is reloading, so aiming and walking are both
            // blocked.
            if(VARS.bullets == 0) {
                return;
            }
            // Converts the stick direction to degrees; (0,1) gives 90, and (1,0) gives 0, which
            // becomes 180 when mirrored for a left-facing hero.
            float tmp = Mathf.Atan2(Jgun.JoystickAxis.y , Jgun.JoystickAxis.x) / Mathf.PI * 180;
            hGA = hLeft ? 180 - tmp : tmp;
            heroGunSprite.transform.localRotation = Quaternion.Euler(0,0,hGA);
        }
        // Step sound pitch grows with stick deflection, from 0.9 at rest to 2.1 at full deflection
        // (sqrMagnitude 1).
        au_walk.pitch = 0.9f + Jwalk.JoystickAxis.sqrMagnitude * 1.2f;
        //walk
        if(Jwalk.JoystickAxis.sqrMagnitude > 0.0) {
            
            if(VARS.bullets == 0) {
                return;
            }
            
            heroAnim.Play("walk");            
            if(!au_walk.isPlaying) {                
                au_walk.Play();
            }
            hMoves = true;
            
            float newPosX = 0f;
            // Axes smaller than 0.001 count as zero; larger values are scaled by 10 before the
            // force is applied.
            if(Mathf.Abs(Jwalk.JoystickAxis.x) > 0.001f) {
                newPosX = Jwalk.JoystickAxis.x * 10;
            }            
            float newPosZ = 0f;
            if(Mathf.Abs(Jwalk.JoystickAxis.y) > 0.001f) {
                newPosZ = Jwalk.JoystickAxis.y * 10;
            }
            
            hero.rigidbody.AddForce(new Vector3(newPosX,0,newPosZ) * moveSpeed * Time.fixedDeltaTime);
            // An x of exactly 0, such as straight up or down, is treated as facing left.
            if(Jwalk.JoystickAxis.x > 0) {
                rotHero (false);
                hLeft = false;
            }
            else {
                rotHero(true);
                hLeft = true;
            }            
        }
        else {       
            //sound
            if(au_walk.isPlaying) {
                au_walk.Stop();
            }
            if(heroAnim.IsPlaying("walk")) {
                heroAnim.Play("idle");
            }
            hMoves = false;
		}
        
        //camera follow hero
        Camera.main.transform.position = Vector3.Lerp(vy(Camera.main.transform.position,950),
                                                      vy(hero.transform.position,950),
                                                      Time.deltaTime*moveSpeed);
        }
    }
    public void sendChat()
    {
        // Trimmed empty text is not sent, but the keyboard still closes and its text is cleared.
        VARS.kbtext = VARS.kbtext.Trim();
        if(VARS.kbtext.Length > 0) {
            // The "|" prefix marks chat text for OnMessageReceived on the other side.
            TCPSEND.str = "|" + VARS.kbtext;
            GoogleGPGS.Instance().SendReliableMessage(VARS.roomId,VARS.enemyId,reliableSEND = VARS.ser(TCPSEND));
        }
        VARS.kbtext = string.Empty;
        kblbl.Text = string.Empty;
        PanelKeyboard.gameObject.SetActive(false);
        VARS.kbon = false;
    }
    void sendData(bool reliable)
    {        
        mypackageSEND.t = UnityEngine.Random.value;
        // The reliable path sends only a "_" result string; the JSON pose goes out only in the
        // unreliable branch.
        if(reliable) {
            mypackageSEND.r = true;
            mypackageSEND.eX = hero.rigidbody.position.x;
            mypackageSEND.eZ = hero.rigidbody.position.z;
            mypackageSEND.eLeft = hLeft;
            mypackageSEND.eMoves = hMoves;
            mypackageSEND.eGA = hGA + 360;
            mypackageSEND.val = VARS.enemyDead;
            // While alive, this sends the shot result ("_1" for a miss, "_2" or "_3" for a hit).
            if(VARS.IamDead == 1) {
                TCPSEND.str = "_" + mypackageSEND.val.ToString();
                GoogleGPGS.Instance().SendReliableMessage(VARS.roomId,VARS.enemyId,reliableSEND = VARS.ser(TCPSEND));
            }
            else {
                lblWON.gameObject.SetActive(false);
                lblLOST.gameObject.SetActive(true);
                // Once dead, this sends "_4" to tell the opponent it has won, then shows the loss
                // and starts restartRound.
                mypackageSEND.val = 4;
                TCPSEND.str = "_" + mypackageSEND.val.ToString();
                GoogleGPGS.Instance().SendReliableMessage(VARS.roomId,VARS.enemyId,reliableSEND = VARS.ser(TCPSEND));
                VARS.restartInitiated = true;
                StartCoroutine("restartRound");
            }
            
        }
        else {
            // No pose is streamed while the hero is dead.
            if(VARS.IamDead != 1) {
                return;
            }
            mypackageSEND.r = false;
            mypackageSEND.eX = hero.rigidbody.position.x;
            mypackageSEND.eZ = hero.rigidbody.position.z;
            mypackageSEND.eLeft = hLeft;
            mypackageSEND.eMoves = hMoves;
            // Adding 360 gives the same rotation when the receiver applies it with
            // Quaternion.Euler.
            mypackageSEND.eGA = hGA + 360;
            mypackageSEND.val = VARS.enemyDead;
            TCPSEND.str = JsonConvert.SerializeObject(mypackageSEND);
            GoogleGPGS.Instance().SendUnreliableMessage(VARS.roomId,VARS.enemyId,VARS.ser(TCPSEND));
        }
    }
    void Update()
    {
        // Pressing P saves a screenshot with a random numeric suffix.
        if(Input.GetKeyDown(KeyCode.P)) {
            Application.CaptureScreenshot("C:\\Users\\FennoZa\\Desktop\\DuelingMaze_Screen_" + UnityEngine.Random.Range(100000,9000000)+".png");
        }
        if(hero != null) {
            // A pose is sent unreliably every frame while a hero exists.
            sendData(false);
            
            if(mypackageGET != null) {
                Vector3 newPos = new Vector3(mypackageGET.eX, 0 ,mypackageGET.eZ);
                // Only unreliable pose packages move the enemy, and only when the position has
                // changed.
                if(!mypackageGET.r) {
                    if(prevPos != newPos) {
                        // The smoothing time grows with the jump distance; a 3 unit jump at
                        // deltaTime 0.02 gives 3 / (0.02 * 150 * 10) = 0.1 s.
                        enemy.rigidbody.position = Vector3.SmoothDamp(prevPos, newPos, ref vel,
                                                                  Vector3.Distance(prevPos,newPos)/(Time.deltaTime*moveSpeed*10));
                        prevPos = newPos;
                    }
                }
                eLeft = mypackageGET.eLeft;
                rotEnemy(eLeft);
                enemyGunSprite.transform.localRotation = Quaternion.Euler(0,0,mypackageGET.eGA);
            }
            // Each sprite's y is recomputed from its z through VARS.getY every frame, for both the
            // hero and the enemy.
            heroSp.transform.position = new Vector3(heroSp.transform.position.x,VARS.getY(heroSp.transform.position.z),heroSp.transform.position.z);
            enemySp.transform.position = new Vector3(enemySp.transform.position.x,VARS.getY(enemySp.transform.position.z),enemySp.transform.position.z);
        }
    }
}
