// Stand-in for Unity's scene management (UnityEngine.SceneManagement), which src/ names in a using
// directive and takes nothing from. A plain stand-in written for this project.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
