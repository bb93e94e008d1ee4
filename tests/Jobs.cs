// Each test runs main as example/Program.cs sets it up, and stands at the opponent's end of the
// loopback connection.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class Jobs : IDisposable
{
    /// <summary>
    /// Shared by all instances, so each new test instance takes the next port in turn, starting at
    /// 47300, and its listener never reuses the previous test's port.
    /// </summary>
    static int port = 47300;
    main m;
    TcpClient peer;
    /// <summary>
    /// Fed by the reader thread that match starts, one string per frame from the game, and emptied
    /// by next or read whole with ToArray.
    /// </summary>
    BlockingCollection<string> got = new BlockingCollection<string>();

    public Jobs()
    {
        // Resets every static field of these four types to its default and then reruns the type's
        // static initializer, so each test starts from the state a fresh process would have rather
        // than what the last test left. Constants and readonly fields are skipped.
        foreach(Type t in new[] { typeof(VARS), typeof(GameObject), typeof(PlayerLoop), typeof(GoogleGPGS) }) {
            foreach(FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                if(!f.IsLiteral && !f.IsInitOnly) {
                    f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                }
            }
            t.TypeInitializer.Invoke(null, null);
        }
        // The account, the port the game connects to, and the wait setting must be in place before
        // Program.build, which reads the static state as it is set up here.
        GoogleGPGS.account = "ann";
        GoogleGPGS.port = port++;
        GoogleGPGS.matchWait = 0.3f;
        m = Program.build();
        // One frame so that start-up code has run before any test looks at the scene.
        PlayerLoop.Step();
    }
    public void Dispose()
    {
        if(peer != null) {
            peer.Close();
        }
    }

    /// <summary>
    /// Steps the game exactly n frames with no waiting, for checks that depend on a frame count.
    /// </summary>
    void frames(int n)
    {
        for(int i = 0; i < n; i++) {
            PlayerLoop.Step();
        }
    }
    /// <summary>
    /// Steps the game one frame per loop, sleeping 1 ms so the network and the reader thread get
    /// time, and fails with "timed out" after 10 seconds of wall time.
    /// </summary>
    void until(Func<bool> done)
    {
        DateTime end = DateTime.Now.AddSeconds(10);
        while(!done()) {
            Assert.True(DateTime.Now < end, "timed out");
            PlayerLoop.Step();
            Thread.Sleep(1);
        }
    }
    void cmd(string line)
    {
        Program.command(m, line);
    }
    static bool shown(string name)
    {
        return GameObject.Find(name) != null;
    }
    static string anim(GameObject player)
    {
        // The animator's clip is compared with names such as "walk", "idle" and "reload"
        // throughout the tests.
        return player.transform.Find("AnimatedSprite").GetComponent<tk2dSpriteAnimator>().clip;
    }

    // The opponent's end: frames of a length and bytes, the first its participant id.
    static void write(Stream s, byte[] b)
    {
        // The length prefix is the 4 bytes BitConverter gives for an int, and read takes them back
        // with ReadInt32, so the payload follows right after.
        s.Write(BitConverter.GetBytes(b.Length), 0, 4);
        s.Write(b, 0, b.Length);
    }
    static byte[] read(BinaryReader r)
    {
        return r.ReadBytes(r.ReadInt32());
    }
    void send(string str)
    {
        write(peer.GetStream(), VARS.ser(new TCPp { str = str }));
    }
    void sendPos(float x, float z, bool left = false, float angle = 0)
    {
        // Every position sent this way is marked as moving, so any change in position reads as
        // walking.
        send(JsonConvert.SerializeObject(new mypackage { eX = x, eZ = z, eLeft = left, eMoves = true, eGA = angle }));
    }
    // The next message from the game that starts with c.
    string next(char c)
    {
        // Messages taken from the queue that do not start with c are dropped, not put back, so a
        // later next for another character cannot see them.
        string found = null;
        until(() => {
            string s;
            while(found == null && got.TryTake(out s)) {
                found = s[0] == c ? s : null;
            }
            return found != null;
        });
        return found;
    }
    void signIn()
    {
        cmd("tap btnLogin");
        until(() => shown("btnPlayOnline"));
    }
    // Signs in and plays a match; p1: the game's hero is P1 and draws the spawn points.
    string match(bool p1)
    {
        signIn();
        // The listener must be running before the tap, because the game connects to this port when
        // the match starts; it accepts one client and then stops.
        TcpListener l = new TcpListener(IPAddress.Loopback, GoogleGPGS.port);
        l.Start();
        cmd("tap btnPlayOnline");
        peer = l.AcceptTcpClient();
        l.Stop();
        BinaryReader r = new BinaryReader(peer.GetStream());
        // The first frame from the game is its participant id as UTF-8, and the reply frame is
        // this end's id.
        string id = Encoding.UTF8.GetString(read(r));
        string mine = "q";
        // Adds "q"s until comparing its hash with the game's id comes out opposite to p1; for p1
        // the loop stops once mine's hash is not greater than the game's. Both hashes are computed
        // in the same process, so the order holds for the game too.
        while(mine.GetHashCode() > id.GetHashCode() == p1) {
            mine += "q";
        }
        write(peer.GetStream(), Encoding.UTF8.GetBytes(mine));
        // Deserializes each frame as a TCPp and queues its str; any exception, including the
        // stream closing, queues "closed" and ends the thread.
        new Thread(() => {
            try {
                while(true) {
                    got.Add(((TCPp)VARS.deser(read(r))).str);
                }
            }
            catch(Exception) {
                got.Add("closed");
            }
        }) { IsBackground = true }.Start();
        until(() => m.hero != null);
        // As P1 the game sends "@" and a spawn index, and the digits after "@" are returned; as P2
        // the test plays P1 itself and picks spawn 3.
        string spawn = p1 ? next('@').Substring(1) : "3";
        if(!p1) {
            send("@3");
        }
        until(() => shown("Jwalk"));
        return spawn;
    }

    [Fact]
    public void StartScreenShowsMenuOnly()
    {
        Assert.True(shown("panelMain") && shown("btnLogin"));
        Assert.False(shown("Jwalk") || shown("btnShoot") || shown("PanelTop") || shown("btnMenu"));
        // Leaderboard and achievements stay disabled until sign-in.
        Assert.False(GameObject.Find("btnLeaderboard").GetComponent<dfButton>().IsEnabled);
        Assert.False(GameObject.Find("btnAchievements").GetComponent<dfButton>().IsEnabled);
    }

    [Fact]
    public void SignInShowsPlayOnline()
    {
        signIn();
        Assert.False(shown("btnLogin") || shown("lblPleaseWait") || shown("lblLoginFailed"));
        Assert.True(GameObject.Find("btnLeaderboard").GetComponent<dfButton>().IsEnabled);
        Assert.True(GameObject.Find("btnAchievements").GetComponent<dfButton>().IsEnabled);
    }

    [Fact]
    public void SignInWithNoAccountFails()
    {
        // With no account the login must fail and leave the login button.
        GoogleGPGS.account = null;
        cmd("tap btnLogin");
        until(() => shown("lblLoginFailed"));
        Assert.True(shown("btnLogin"));
        Assert.False(shown("btnPlayOnline") || shown("lblPleaseWait"));
    }

    [Fact]
    public void QuickMatchAsP1DrawsTheSpawnPoint()
    {
        string spawn = match(true);
        Assert.Equal("P1", m.hero.name);
        Assert.Equal("P2", m.enemy.name);
        // Only z is compared, so the hero stands on the spawn row that P1 drew.
        Assert.Equal(GameObject.Find("SPAWN" + spawn).transform.position.z, m.hero.transform.position.z);
        Assert.True(m.heroSp.GetComponent<MeshRenderer>().enabled && m.enemySp.GetComponent<MeshRenderer>().enabled);
        Assert.True(shown("btnShoot") && shown("Jgun") && shown("btnMenu") && shown("bullet3"));
        Assert.False(shown("panelMain"));
    }

    [Fact]
    public void QuickMatchAsP2TakesAnotherSpawnPoint()
    {
        match(false);
        Assert.Equal("P2", m.hero.name);
        int spawn = -1;
        for(int i = 0; i < 10; i++) {
            // Finds whichever of SPAWN0 to SPAWN9 lies within 1 unit of the hero; it must not be
            // 3, the one P1 took.
            if(Vector3.Distance(GameObject.Find("SPAWN" + i).transform.position, m.hero.transform.position) < 1) {
                spawn = i;
            }
        }
        Assert.True(spawn >= 0 && spawn != 3);
        Assert.Equal(-1, m.spawnPointToIgnore);
    }

    [Fact]
    public void QuickMatchWithNoOpponentFails()
    {
        signIn();
        cmd("tap btnPlayOnline");
        until(() => shown("lblFailedToStartMatch"));
        Assert.True(shown("btnPlayOnline"));
        Assert.False(shown("lblPleaseWait"));
    }

    [Fact]
    public void PointsAreExchanged()
    {
        // A score submitted before the match is what the game sends as its points, "$7", and the
        // label joins both sides as "7 - 12".
        GoogleGPGS.Instance().SubmitScore("YOUR_LEADERBOARD_ID", 7);
        match(true);
        Assert.Equal("$7", next('$'));
        send("$12");
        until(() => m.lblPoints.Text == "7 - 12");
    }

    [Fact]
    public void WalkAndAimMoveTheHeroAndReachTheOpponent()
    {
        match(true);
        float x = m.hero.transform.position.x;
        cmd("walk 1 0");
        frames(20);
        Assert.True(m.hero.transform.position.x > x + 1);
        Assert.Equal("walk", anim(m.hero));
        // Skips position packages until one reports movement, which shows walking is sent to the
        // opponent.
        while(!next('{').Contains("\"eMoves\":true")) {
        }
        cmd("walk -1 0");
        cmd("aim 0 1");
        frames(2);
        // Walking left turns the hero, its x axis pointing to negative x, while an aim of 0 1 puts
        // the bullet trail more than 30 units along z.
        Assert.True(m.hLeft);
        Assert.True((m.hero.transform.rotation * new Vector3(1, 0, 0)).x < 0);
        Vector3 aim = m.heroBulletTrail.transform.position - m.heroBulletEffect.transform.position;
        Assert.True(aim.z > 30 && Math.Abs(aim.x) < 0.01);
        cmd("walk 0 0");
        frames(2);
        Assert.Equal("idle", anim(m.hero));

        // The opponent's copy: its packages move, turn and animate the enemy.
        sendPos(20, 30, true, 450);
        until(() => anim(m.enemy) == "walk");
        // A second package 0.01 further on moves the enemy, and the test waits until it stands
        // within 0.1 of it.
        sendPos(20.01f, 30, true, 450);
        until(() => Vector3.Distance(m.enemy.transform.position, new Vector3(20.01f, 0, 30)) < 0.1f);
        Assert.True((m.enemy.transform.rotation * new Vector3(1, 0, 0)).x < 0);
        Vector3 enemyAim = m.enemyBulletTrail.transform.position - m.enemyBulletEffect.transform.position;
        Assert.True(enemyAim.z > 30);
    }

    /// <summary>
    /// Places the enemy dx units along x from the hero: the first package, 0.01 short and facing
    /// left, is awaited through eLeft, then the exact position, not facing left, is sent.
    /// </summary>
    void enemyBeside(float dx)
    {
        Vector3 at = m.hero.transform.position + new Vector3(dx, 0, 0);
        sendPos(at.x - 0.01f, at.z, true);
        until(() => m.eLeft);
        sendPos(at.x, at.z);
        until(() => Vector3.Distance(m.enemy.transform.position, at) < 0.1f);
    }

    [Fact]
    public void ShotAlongTheAimKillsTheOpponent()
    {
        match(true);
        enemyBeside(60);
        cmd("aim 1 0");
        frames(1);
        cmd("tap btnShoot");
        // One tap uses one of three bullets and hides the third bullet icon; the kill is reported
        // as "_" with the death code, 2 playing die1 and 3 die2.
        Assert.Equal(2, VARS.bullets);
        Assert.False(shown("bullet3"));
        Assert.Contains(VARS.enemyDead, new[] { 2, 3 });
        Assert.Equal("_" + VARS.enemyDead, next('_'));
        Assert.Equal(VARS.enemyDead == 2 ? "die1" : "die2", anim(m.enemy));
        frames(70);
        cmd("tap btnShoot");
        // A tap 70 frames after the kill does not use another bullet.
        Assert.Equal(2, VARS.bullets);
    }

    [Fact]
    public void ShotsAwayMissAndTheThirdReloads()
    {
        match(true);
        enemyBeside(60);
        cmd("aim -1 0");
        frames(1);
        for(int i = 0; i < 3; i++) {
            cmd("tap btnShoot");
            // Two taps in the same frame fire once: each round yields one "_1" miss and one
            // bullet, with 61 frames between rounds.
            cmd("tap btnShoot");
            Assert.Equal("_1", next('_'));
            Assert.Equal(2 - i, VARS.bullets);
            frames(61);
        }
        Assert.False(shown("bullet1"));
        Assert.Equal("reload", anim(m.hero));
        // A tap during the reload animation leaves the count at 0, and waiting restores all three
        // bullets.
        cmd("tap btnShoot");
        Assert.Equal(0, VARS.bullets);
        until(() => VARS.bullets == 3);
        Assert.True(shown("bullet1") && shown("bullet3"));
        Assert.Equal("idle", anim(m.hero));
    }

    [Fact]
    public void BeingShotKillsTheHero()
    {
        match(true);
        send("_2");
        // Being hit makes the game answer "_4", play die1, show the lost label and stop shooting.
        Assert.Equal("_4", next('_'));
        Assert.Equal("die1", anim(m.hero));
        Assert.True(m.lblLOST.gameObject.activeSelf);
        cmd("tap btnShoot");
        Assert.Equal(3, VARS.bullets);
    }

    [Fact]
    public void MissByTheOpponentCountsDownTheirAmmo()
    {
        match(true);
        send("_1");
        until(() => m.enemyBulletEffect.activeSelf);
        until(() => !m.enemyBulletEffect.activeSelf);
        // An opponent's miss spends one of their bullets and leaves the hero alive, IamDead
        // staying 1.
        Assert.Equal(2, VARS.enemyBullets);
        Assert.Equal(1, VARS.IamDead);
        Assert.True(shown("Jwalk"));
    }

    [Fact]
    public void RoundsAreLostAndWonAndRestart()
    {
        match(true);
        send("_3");
        Assert.Equal("_4", next('_'));
        // A failed death report is sent again as it was, and starts no second restart.
        m.OnFailedToSendReliableMessage(VARS.roomId, VARS.enemyId, "lost");
        Assert.Equal("_4", next('_'));
        send("#1");
        until(() => VARS.enemyScore == 1);
        until(() => shown("PanelWin"));
        Assert.True(shown("lblLOST") && !shown("lblWON"));
        Assert.Equal("0 - 1", m.lblScores.Text);
        Assert.Equal("0 - 1", m.lblPoints.Text);
        Assert.False(shown("Jwalk"));
        // The "@" for the new round is taken here; after more than 20 position packages none has
        // followed, so the resend started no second round.
        next('@');
        until(() => shown("Jwalk"));
        until(() => Array.FindAll(got.ToArray(), s => s[0] == '{').Length > 20);
        Assert.DoesNotContain(got.ToArray(), s => s[0] == '@');
        Assert.Equal(1, VARS.IamDead);
        Assert.Equal(3, VARS.bullets);
        Assert.True(m.heroSp.GetComponent<MeshRenderer>().enabled);

        // The second "_4" checks that a duplicate report still yields a single "#1" win and a
        // score of 1.
        send("_4");
        send("_4");
        Assert.Equal("#1", next('#'));
        until(() => shown("PanelWin"));
        Assert.True(shown("lblWON") && !shown("lblLOST"));
        Assert.Equal(1, VARS.myScore);
        Assert.Equal("1 - 1", m.lblScores.Text);
        Assert.Equal(1, VARS.myTpoints);
    }

    [Fact]
    public void ExactTotalUnlocksAnAchievementOnce()
    {
        GoogleGPGS.Instance().SubmitScore("YOUR_LEADERBOARD_ID", 4);
        match(true);
        send("_4");
        until(() => shown("PanelAch"));
        Assert.Equal("Noob", m.lblTextAch.Text);
        // The unlocked achievement is kept in PlayerPrefs under this key, and its panel is gone
        // within 260 frames.
        Assert.Equal(1, PlayerPrefs.GetInt("duelingMaze_a"));
        frames(260);
        Assert.False(shown("PanelAch"));

        // A later score submission does not show the same achievement again.
        m.OnScoreSubmitted("YOUR_LEADERBOARD_ID");
        frames(5);
        Assert.False(shown("PanelAch"));
    }

    [Fact]
    public void ChatGoesBothWays()
    {
        match(true);
        cmd("tap btnChat");
        Assert.True(shown("PanelKeyboard"));
        // Spaces around the text are trimmed, so "|hi" is sent; a failed send repeats it, and
        // whitespace-only text closes the keyboard and sends nothing.
        cmd("type  hi ");
        cmd("tap send");
        Assert.Equal("|hi", next('|'));
        m.OnFailedToSendReliableMessage(VARS.roomId, VARS.enemyId, "lost");
        Assert.Equal("|hi", next('|'));
        Assert.False(shown("PanelKeyboard"));
        cmd("tap btnChat");
        cmd("type   ");
        cmd("tap send");
        Assert.False(shown("PanelKeyboard"));
        send("|yo");
        until(() => shown("PanelText"));
        Assert.Equal("yo", m.lblTextGet.Text);
        frames(240);
        // A new message 240 frames after the first replaces the text; the panel is still shown 30
        // frames later and gone 260 frames after the new message.
        send("|again");
        until(() => m.lblTextGet.Text == "again");
        frames(30);
        Assert.True(shown("PanelText"));
        frames(230);
        Assert.False(shown("PanelText"));
        Assert.DoesNotContain(got.ToArray(), s => s[0] == '|');
    }

    [Fact]
    public void MenuLeavesTheRoom()
    {
        match(true);
        cmd("tap btnMenu");
        Assert.True(shown("panelMain") && shown("btnPlayOnline"));
        Assert.False(shown("Jwalk") || shown("btnMenu"));
        Assert.Null(GoogleGPGS.Instance().GetCurrentRoom());
        // Leaving the room closes the connection, so the reader thread queues "closed".
        Assert.Equal("closed", next('c'));
    }

    [Fact]
    public void OpponentLeavingGoesBackToTheMenu()
    {
        match(true);
        // Closing the opponent's end alone sends the game back to the main panel.
        peer.Close();
        until(() => shown("panelMain"));
        Assert.False(shown("Jwalk") || shown("btnMenu"));
    }

    [Fact]
    public void ExitEndsTheProgram()
    {
        // The test ends only when Run returns after the exit tap.
        PlayerLoop.Run(() => cmd("tap btnExit"));
    }

    [Fact]
    public void KeyPAsksForANumberedScreenshot()
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        // Console output is captured for two frames and restored before the assertion, so a
        // failure does not leave it redirected.
        Console.SetOut(log);
        cmd("key P");
        PlayerLoop.Step();
        PlayerLoop.Step();
        Console.SetOut(console);
        // Exactly one line is expected, with a numbered DuelingMaze_Screen file name.
        Assert.Matches(@"^screenshot asked for: .*DuelingMaze_Screen_\d+\.png\s*$", log.ToString());
    }

    [Fact]
    public void NearerSpritesStandHigherBelowTheCamera()
    {
        // A smaller z gives a larger y, and even an extreme z keeps y under 950.
        Assert.True(VARS.getY(-100) > VARS.getY(100));
        Assert.True(VARS.getY(-1e9f) < 950);
    }
}
