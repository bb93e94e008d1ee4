// Stand-ins for the other plug-ins: Daikon Forge GUI widgets, Easy Touch controls, the 2D Toolkit
// sprite animator and Appnext ads (not rebuilt: nothing is shown, the log says what would be).
using UnityEngine;

public class dfLabel : MonoBehaviour
{
    public string Text = string.Empty;
}

public class dfPanel : MonoBehaviour
{
}

public class dfSprite : MonoBehaviour
{
}

public class dfButton : MonoBehaviour
{
    public bool IsEnabled = true;
    public void Enable() { IsEnabled = true; }
    public void Disable() { IsEnabled = false; }
}

public class EasyJoystick : MonoBehaviour
{
    public Vector2 JoystickAxis;
}

public class EasyButton : MonoBehaviour
{
}

// "idle" and "walk" loop; the other clips play once and end after clipLength seconds.
public class tk2dSpriteAnimator : MonoBehaviour
{
    public const float clipLength = 1;
    public string clip;
    float started;

    public void Play(string name)
    {
        if(name != clip || !IsPlaying(name)) {
            clip = name;
            started = Time.time;
        }
    }
    public bool IsPlaying(string name)
    {
        return name == clip && (name == "idle" || name == "walk" || Time.time < started + clipLength);
    }
}

public static class appnextAndroid
{
    public static void showMoreGames() { Debug.Log("ad: more games"); }
    public static void hideMoreGames() { Debug.Log("ad: more games hidden"); }
    public static void showPopupInActivity(string placement) { Debug.Log("ad: popup " + placement); }
}
