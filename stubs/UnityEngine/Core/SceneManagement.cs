// Stand-in for UnityEngine.SceneManagement: only the namespace, which the plug-in imports.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
