// Part of the Unity stand-in (stubs/UnityEngine): the UnityEngine.SceneManagement namespace. Two game files name it in a
// using directive without using any of its types; the stand-in has one scene, so this class holds nothing.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
