// Part of the Unity stand-in (stubs/UnityEngine): the UnityEngine.Rendering enums that the game sets (values held, nothing is drawn).
namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}
