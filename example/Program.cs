// Does the engine's part for main.cs: it sets up in code the objects that main's fields
// and lookups name, adds main, runs the player loop in real time and feeds it the player's typed
// commands. Arguments: the player's name (none: sign-in fails) and the match port.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

public static class Program
{
    // The widgets that stand inside a panel, the panel first.
    static string[] panels = {
        "panelMain btnLogin btnApp btnLeaderboard btnAchievements btnExit btnPlayOnline lblPleaseWait lblLoginFailed lblFailedToStartMatch",
        "PanelKeyboard kblbl send", "PanelText lblTextGet", "PanelAch lblTextAch", "PanelWin lblWON lblLOST lblScores", "PanelTop lblPoints" };
    // What each button calls.
    static string[] buttons = {
        "btnLogin OnUserLogging", "btnPlayOnline OnStartingGame", "btnExit test", "btnMenu disconnect",
        "btnChat kb", "btnShoot btnShootDown", "send sendChat" };

    /// <summary>
    /// Selects the fields that build fills and show reports. They are declared on main itself,
    /// which leaves out inherited ones such as gameObject. They are typed GameObject or a Component
    /// type. Names starting with hero or enemy are skipped.
    /// </summary>
    static bool scene(FieldInfo f)
    {
        return f.DeclaringType == typeof(main) && !f.Name.StartsWith("hero") && !f.Name.StartsWith("enemy")
            && (f.FieldType == typeof(GameObject) || f.FieldType.IsSubclassOf(typeof(Component)));
    }
    static GameObject child(GameObject parent, string name)
    {
        GameObject o = new GameObject(name);
        o.transform.parent = parent.transform;
        return o;
    }

    public static main build()
    {
        main m = new GameObject("main").AddComponent<main>();
        // Each selected field gets a new object named after it, so GameObject.Find by that name
        // reaches it later. A GameObject field holds the object itself; a Component field holds a
        // new component of the field's type on it.
        foreach(FieldInfo f in typeof(main).GetFields()) {
            if(!scene(f)) {
                continue;
            }
            GameObject o = new GameObject(f.Name);
            if(f.FieldType == typeof(GameObject)) {
                f.SetValue(m, o);
                // Only these three GameObject fields get a component: the plug-in agent, the
                // listener, and a dfButton on the two buttons, whose IsEnabled the tap command
                // checks.
                Type t = f.Name == "oagent" ? typeof(GoogleGPGSAgent) : f.Name == "olistener" ? typeof(GoogleGPGSListener)
                    : f.Name == "btnLeaderboard" || f.Name == "btnAchievements" ? typeof(dfButton) : null;
                if(t != null) {
                    o.AddComponent(t);
                }
            }
            else {
                f.SetValue(m, o.AddComponent(f.FieldType));
            }
        }
        // Puts each widget under the first name on its line, reusing the object made for a main
        // field or making a new one, such as send. This runs before anything is hidden because
        // GameObject.Find skips inactive objects; a panel name with no active object would throw.
        foreach(string line in panels) {
            string[] names = line.Split(' ');
            GameObject panel = GameObject.Find(names[0]);
            for(int i = 1; i < names.Length; i++) {
                (GameObject.Find(names[i]) ?? new GameObject(names[i])).transform.parent = panel.transform;
            }
        }
        foreach(string name in new[] { "btnPlayOnline", "lblPleaseWait", "lblLoginFailed", "lblFailedToStartMatch" }) {
            GameObject.Find(name).SetActive(false);
        }
        // P1 stands at x -50 and P2 at x 50 (i * 100 - 150), each on its own layer.
        for(int i = 1; i <= 2; i++) {
            GameObject p = new GameObject("P" + i);
            p.layer = LayerMask.NameToLayer("p" + i);
            p.transform.position = new Vector3(i * 100 - 150, 0, 0);
            p.AddComponent<Rigidbody>().drag = 2;
            p.AddComponent<SphereCollider>().radius = 6;
            GameObject sprite = child(p, "AnimatedSprite");
            sprite.AddComponent<tk2dSpriteAnimator>().Play("idle");
            sprite.AddComponent<MeshRenderer>();
            sprite.transform.localRotation = Quaternion.Euler(90, 0, 0);
            GameObject gun = child(child(sprite, "gun"), "gunSprite");
            gun.AddComponent<MeshRenderer>();
            // The trail sits 32 further along the gun's x axis than the effect, and show reads
            // trail minus effect as the aim.
            child(gun, "bulletEffect").transform.localPosition = new Vector3(8, 0, 0);
            child(gun, "bulletTrail").transform.localPosition = new Vector3(40, 0, 0);
            gun.transform.Find("bulletEffect").gameObject.SetActive(false);
            gun.transform.Find("bulletTrail").gameObject.SetActive(false);
        }
        for(int i = 0; i < 10; i++) {
            // Two rows of five: i % 5 gives x -120, -60, 0, 60, 120, and i / 5 puts i 0 to 4 at z
            // -40 and 5 to 9 at z 40.
            new GameObject("SPAWN" + i).transform.position = new Vector3(i % 5 * 60 - 120, 0, i / 5 * 80 - 40);
        }
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0, 950, 0);
        return m;
    }

    public static void command(main m, string line)
    {
        // Splits only at the first space, so the text after the verb keeps its own spaces for
        // type.
        string[] w = line.Trim().Split(new[] { ' ' }, 2);
        string rest = w.Length > 1 ? w[1] : string.Empty;
        if(w[0] == "tap") {
            GameObject o = GameObject.Find(rest);
            dfButton b = o == null ? null : o.GetComponent<dfButton>();
            // Matching rest plus a space accepts only an exact button name, so tap btn finds
            // nothing. The listed method then runs on main without arguments only if the object is
            // active and any dfButton on it is enabled.
            string call = Array.Find(buttons, s => s.StartsWith(rest + " "));
            if(o != null && (b == null || b.IsEnabled) && call != null) {
                typeof(main).GetMethod(call.Split(' ')[1]).Invoke(m, null);
            }
        }
        else if(w[0] == "walk" || w[0] == "aim") {
            // The invariant culture makes 0.5 read the same whatever the machine's locale.
            string[] xy = rest.Split(' ');
            (w[0] == "walk" ? m.Jwalk : m.Jgun).JoystickAxis = new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
        }
        else if(w[0] == "type") {
            VARS.kbtext += rest;
            m.kblbl.Text = VARS.kbtext;
        }
        else if(w[0] == "key") {
            Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), rest));
        }
        else if(w[0] == "show") {
            Console.Write(show(m));
        }
        else {
            Console.WriteLine("commands: tap NAME, walk X Y, aim X Y, type TEXT, key P, show");
        }
    }

    public static string show(main m)
    {
        StringBuilder s = new StringBuilder("shown:");
        foreach(FieldInfo f in typeof(main).GetFields()) {
            Component c = f.GetValue(m) as Component;
            GameObject o = c != null ? c.gameObject : f.GetValue(m) as GameObject;
            // Sounds and the plug-in objects whose names start with o are left out, and labels add
            // their Text.
            if(scene(f) && o.activeInHierarchy && !(c is AudioSource) && !f.Name.StartsWith("o")) {
                s.Append(" " + f.Name + (c is dfLabel ? " \"" + ((dfLabel)c).Text + "\"" : ""));
            }
        }
        // send is not a field of main, so it is looked up by name and appears only while its panel
        // is active.
        if(GameObject.Find("send") != null) {
            s.Append(" send");
        }
        s.AppendLine();
        foreach(string name in new[] { "P1", "P2" }) {
            Transform p = GameObject.Find(name).transform;
            Transform sprite = p.Find("AnimatedSprite");
            // With nothing turned, this is (32, 0, 0), read as 0 degrees. With the player turned
            // 180 degrees about y, it is (-32, 0, 0), read as 180, and facing reads left.
            Vector3 aim = sprite.Find("gun/gunSprite/bulletTrail").position - sprite.Find("gun/gunSprite/bulletEffect").position;
            s.AppendFormat("{0}{1} at {2} facing {3}, aiming at {4:0} degrees, {5}, {6}\n", name, m.hero == p.gameObject ? " (you)" : "",
                p.position, (p.rotation * new Vector3(1, 0, 0)).x < 0 ? "left" : "right",
                Math.Atan2(aim.z, aim.x) * 180 / Math.PI, sprite.GetComponent<tk2dSpriteAnimator>().clip,
                sprite.GetComponent<MeshRenderer>().enabled ? "drawn" : "hidden");
        }
        s.AppendLine("ammo " + VARS.bullets);
        return s.ToString();
    }

    static void Main(string[] args)
    {
        GoogleGPGS.account = args.Length > 0 ? args[0] : null;
        if(args.Length > 1) {
            GoogleGPGS.port = int.Parse(args[1]);
        }
        main m = build();
        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so a background thread reads lines and hands them over through
        // the queue. The null queued at end of input makes the loop quit.
        new Thread(() => {
            string l;
            while((l = Console.ReadLine()) != null) {
                lines.Enqueue(l);
            }
            lines.Enqueue(null);
        }) { IsBackground = true }.Start();
        // Queued commands run on the loop thread before each frame, so none lands in the middle of
        // a Step. After Quit, that frame's Step still runs, then Run returns.
        PlayerLoop.Run(() => {
            string l;
            while(lines.TryDequeue(out l)) {
                if(l == null) {
                    Application.Quit();
                }
                else {
                    command(m, l);
                }
            }
        });
    }
}
