// Stand-in for Unity's scene management (UnityEngine.SceneManagement): the one scene the
// stand-in runs. A plain stand-in written for this project.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get { return "stage"; } }
        public bool isLoaded { get { return true; } }
        public bool IsValid() { return true; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene(); }
    }
}
