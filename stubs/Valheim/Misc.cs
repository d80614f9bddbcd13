// Stand-in for small parts of Valheim: the game camera, its log, its sound effect component and its
// analytics (which records nothing).
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
}

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}

public static class Gogan
{
    public static void LogEvent(string category, string action, string label, long value) { }
}
