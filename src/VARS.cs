using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

// Static game state shared by the scripts.
public static class VARS
{
    public static bool kbon;
    public static string kbtext = string.Empty;
    public static string roomId;
    public static string myId;
    public static string enemyId;
    public static string myLoginId;
    public static string myName;
    public static int myScore;
    public static int enemyScore;
    public static string myPoints;
    public static string enemyPoints;
    public static long myPointsL;
    public static long myTpoints;
    public static long enemyTpoints;
    public static int bullets = 3;
    public static int enemyBullets = 3;
    public static int IamDead = 1;
    public static int enemyDead = 1;
    public static bool restartInitiated;

    public static byte[] ser(object o)
    {
        MemoryStream ms = new MemoryStream();
        new BinaryFormatter().Serialize(ms, o);
        return ms.ToArray();
    }
    public static object deser(byte[] b)
    {
        return new BinaryFormatter().Deserialize(new MemoryStream(b));
    }
    // Height of a sprite standing at floor depth z: smaller z stands higher, always between 100
    // and 900, below the camera at 950.
    public static float getY(float z)
    {
        return 500 - 400 * z / (Math.Abs(z) + 1000);
    }
}
