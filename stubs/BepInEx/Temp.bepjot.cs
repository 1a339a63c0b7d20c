namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public enum KeyCode
    {
        None,
        F6
    }
}
