// Stand-in for Unity's KeyCode enum (keyboard keys and mouse buttons with Unity's numeric values).
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Space = 32,
        A = 97,
        D = 100,
        E = 101,
        S = 115,
        W = 119,
        RightArrow = 275,
        LeftArrow = 276,
        F8 = 289,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323
    }
}
