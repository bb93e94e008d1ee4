// Stand-in for the Google Play Games plug-in (a sign-in service and a multiplayer server, not
// rebuilt). The account is the one named by GoogleGPGS.account; a quick match pairs two copies of
// the game on this machine over loopback TCP on GoogleGPGS.port; leaderboard and achievements are
// kept in memory for the run. Every result reaches the game through GoogleGPGSListener on a later
// frame, as a call of the handler of that name.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

public enum GoogleLeaderboardTimeSpan { ALL }
public enum GoogleLeaderboardCollection { PUBLIC }

public class GoogleParticipant
{
}

public class GooglePlayerInfo
{
    public string id;
    public string name;
}

public class GoogleScoreInfo
{
    public long rawScore;
    public string displayScore;
}

public class GoogleGPGSAgent : MonoBehaviour
{
}

public class GoogleGPGSListener : MonoBehaviour
{
    void Update()
    {
        object[] e;
        while(GoogleGPGS.Instance().events.TryPeek(out e) && (int)e[0] < Time.frameCount && GoogleGPGS.Instance().events.TryDequeue(out e)) {
            foreach(MonoBehaviour b in PlayerLoop.all<MonoBehaviour>()) {
                PlayerLoop.call(b, (string)e[1], (object[])e[2]);
            }
        }
    }
}

public class GoogleGPGS
{
    // Settings: the signed-in account, the match port and how long a match waits for an opponent.
    public static string account;
    public static int port = 47000;
    public static float matchWait = 30;

    static GoogleGPGS instance = new GoogleGPGS();
    internal ConcurrentQueue<object[]> events = new ConcurrentQueue<object[]>();
    Dictionary<string, long> scores = new Dictionary<string, long>();
    string user;
    string myId;
    string room, peer;
    Stream stream;

    public static GoogleGPGS Instance()
    {
        return instance;
    }
    void send(string handler, params object[] args)
    {
        events.Enqueue(new object[] { Time.frameCount, handler, args });
    }

    public void Login()
    {
        if(string.IsNullOrEmpty(account)) {
            send("OnUserFailedToLogIn", "no account");
            return;
        }
        user = account;
        send("OnUserLoggedIn");
        send("OnUserInfoArrived", new GooglePlayerInfo { id = "g" + account.GetHashCode(), name = account });
    }
    public bool IsUserLoggedIn()
    {
        return user != null;
    }

    // The first copy to ask listens on the port; the second finds it taken and connects.
    public void StartQuickGame(int minOpponents, int maxOpponents)
    {
        if(user == null) {
            send("OnFailedToStartQuickGame", "not signed in");
            return;
        }
        // Participant ids, and so room ids, are new for each match.
        myId = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
        new Thread(() => {
            TcpClient client = null;
            try {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                try {
                    listener.Start();
                }
                catch(SocketException) {
                    client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    listener = null;
                }
                if(listener != null) {
                    var accept = listener.AcceptTcpClientAsync();
                    bool paired = accept.Wait(TimeSpan.FromSeconds(matchWait));
                    listener.Stop();
                    if(!paired) {
                        send("OnFailedToStartQuickGame", "no opponent came");
                        return;
                    }
                    client = accept.Result;
                }
                Stream s = client.GetStream();
                write(s, Encoding.UTF8.GetBytes(myId));
                string other = Encoding.UTF8.GetString(read(s));
                room = string.CompareOrdinal(myId, other) < 0 ? myId + "+" + other : other + "+" + myId;
                peer = other;
                stream = s;
                send("OnQuickGameStarted");
                send("OnPeersConnected", room, new List<GoogleParticipant> { new GoogleParticipant(), new GoogleParticipant() }, new List<string> { other });
                send("OnGameReadyToStart");
                receive(s, other);
            }
            catch(Exception e) {
                send("OnFailedToStartQuickGame", e.Message);
            }
        }) { IsBackground = true }.Start();
    }
    void receive(Stream s, string sender)
    {
        try {
            while(true) {
                send("OnMessageReceived", sender, read(s));
            }
        }
        catch(Exception) {
            if(stream == s) {
                stream = null;
                room = null;
                send("OnPeersDisconnected");
            }
        }
    }
    // A frame is its length, then its bytes.
    static void write(Stream s, byte[] b)
    {
        lock(s) {
            s.Write(BitConverter.GetBytes(b.Length), 0, 4);
            s.Write(b, 0, b.Length);
        }
    }
    static byte[] read(Stream s)
    {
        BinaryReader r = new BinaryReader(s);
        int n = r.ReadInt32();
        byte[] b = r.ReadBytes(n);
        if(b.Length < n) {
            throw new EndOfStreamException();
        }
        return b;
    }
    public object GetCurrentRoom()
    {
        return room;
    }
    public string GetSelfParticipantId(string roomId)
    {
        return myId;
    }
    public void LeaveRoom(string roomId)
    {
        Stream s = stream;
        stream = null;
        room = null;
        if(s != null) {
            s.Close();
        }
    }
    bool deliver(string roomId, string participantId, byte[] data)
    {
        Stream s = stream;
        if(s == null || roomId != room || participantId != peer) {
            return false;
        }
        try {
            write(s, data);
            return true;
        }
        catch(IOException) {
            return false;
        }
    }
    public void SendReliableMessage(string roomId, string participantId, byte[] data)
    {
        if(deliver(roomId, participantId, data)) {
            send("OnReliableMessageSent", roomId, participantId);
        }
        else {
            send("OnFailedToSendReliableMessage", roomId, participantId, "not in that room");
        }
    }
    public void SendUnreliableMessage(string roomId, string participantId, byte[] data)
    {
        if(!deliver(roomId, participantId, data)) {
            send("OnFailedToSendUnreliableMessage", roomId, new List<string> { participantId }, "not in that room");
        }
    }

    public void LoadCurrentPlayerLeaderboardScore(string leaderboardId, GoogleLeaderboardTimeSpan span, GoogleLeaderboardCollection collection)
    {
        if(user == null) {
            send("OnFailedToLoadLeaderboardScores", leaderboardId, "not signed in");
            return;
        }
        long score;
        scores.TryGetValue(leaderboardId, out score);
        send("OnCurrentPlayerLeaderboardScoreLoaded", leaderboardId, new GoogleScoreInfo { rawScore = score, displayScore = score.ToString() });
    }
    public void SubmitScore(string leaderboardId, long score)
    {
        long best;
        if(!scores.TryGetValue(leaderboardId, out best) || score > best) {
            scores[leaderboardId] = score;
        }
        send("OnScoreSubmitted", leaderboardId);
    }
    public void UnlockAchievement(string achievementId)
    {
        send("OnAchievementUnlocked", achievementId);
    }
}
