/*
 * Recolours the "Paint_"-prefixed material slots on every child renderer, in edit mode as well as
 * play mode. It reruns on enable and on every inspector change. Colours, pattern, region and the
 * optional atlas go into a per-slot MaterialPropertyBlock, so the shared material assets stay
 * unchanged. Only a non-negative pattern swaps a slot's material, for a new one built from the
 * Resources paint shader.
 */
using UnityEngine;

[ExecuteAlways]
public sealed class FormulaLivery : MonoBehaviour
{
    public Color bodyColor = new Color(0.68f, 0.72f, 0.74f);
    public Color wingColor = new Color(0.07f, 0.09f, 0.10f);
    public Color accentColor = new Color(0.00f, 0.74f, 0.64f);
    public int pattern = -1;
    public Color trimColor = new Color(0.90f, 0.85f, 0.70f);
    [Tooltip("Optional custom 4096px livery atlas aligned to the supplied UV guides.")]
    public Texture2D liveryAtlas;
    public int teammate;

    void OnEnable()
    {
        Apply();
    }

    void OnValidate()
    {
        Apply();
    }

    [ContextMenu("Apply Livery")]
    public void Apply()
    {
        // Passing true includes inactive children, so hidden parts are painted too.
        var renderers = GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            var materials = renderers[r].sharedMaterials;
            for (int m = 0; m < materials.Length; m++)
            {
                if (materials[m] == null) continue;
                var name = materials[m].name;
                if (!name.StartsWith("Paint_")) continue;
                if (pattern >= 0 && materials[m].shader.name != "ZenneVik/OwlTeamPaint")
                {
                    // The new material keeps the old name so the prefix and region checks still
                    // match on later runs; the array is written back so the renderer uses it.
                    var paint = new Material(Resources.Load<Shader>("Shaders/OwlTeamPaint")) { name = name };
                    materials[m] = paint;
                    renderers[r].sharedMaterials = materials;
                }
                // "01_" is tested first, so "Paint_02_Wing" gets wingColor and region 1, and a
                // name with neither gets accentColor and region 2.
                var color = name.Contains("01_") ? bodyColor : name.Contains("02_") ? wingColor : accentColor;
                var block = new MaterialPropertyBlock();
                // Reading the existing block first keeps overrides set elsewhere on this slot.
                renderers[r].GetPropertyBlock(block, m);
                block.SetColor("_Trim", trimColor);
                block.SetColor("_Accent", teammate == 1 && renderers[r].name.Contains("Mirror") ? trimColor : accentColor);
                block.SetFloat("_Pattern", pattern);
                block.SetFloat("_Region", name.Contains("01_") ? 0 : name.Contains("02_") ? 1 : 2);
                // For teammate 1, parts whose renderer name contains "Mirror" or "Camera" take the
                // trim colour as base; Mirror parts also took it as accent above.
                if (teammate == 1)
                {
                    if (renderers[r].name.Contains("Mirror") || renderers[r].name.Contains("Camera"))
                    {
                        color = trimColor;
                    }
                }
                // Both property names are set so shaders using either one get the colour; the two
                // texture names below follow the same rule.
                block.SetColor("_Color", color);
                block.SetColor("_BaseColor", color);
                if (liveryAtlas != null)
                {
                    block.SetTexture("_MainTex", liveryAtlas);
                    block.SetTexture("_BaseMap", liveryAtlas);
                }
                renderers[r].SetPropertyBlock(block, m);
            }
        }
    }
}
