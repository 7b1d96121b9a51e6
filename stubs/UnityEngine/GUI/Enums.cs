// Part of the Unity stand-in (stubs/UnityEngine): the small enums of the IMGUI family (TextAnchor, FontStyle, ScaleMode,
// TextClipping) and Font (a built-in font object: nothing is rasterised, there is no renderer).
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }

    public sealed class Font : Object
    {
        Material fontMaterial;
        // The glyph atlas material (its texture stays empty: nothing is drawn).
        public Material material { get { return fontMaterial ?? (fontMaterial = new Material((Shader)null)); } }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }
}
