/*
 * Draws a soft coloured halo around registered loot meshes using a stencil pass and offset copies
 * of each mesh. SoftGlow holds the shared state: three stencil-configured materials built from the
 * UI/Default shader, the list of registered sources, and a cache of alpha masks made from material
 * textures. SoftGlowCamera, placed on a camera, rebuilds a command buffer every frame. It filters
 * and limits the sources, clears the stencil, stamps each silhouette into it without colour, draws
 * eight-way offset copies that show only outside the silhouettes, then clears the stencil again.
 * Initialize must succeed before Add registers anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HoverLoot
{
    internal static class SoftGlow
    {
        /// <summary>
        /// The Mask material sets stencil bit 1 wherever a silhouette covers the screen. The Glow
        /// material draws colour only where that bit is not set. The Clear material resets the bit
        /// to 0.
        /// </summary>
        internal static Material MaskMaterial, GlowMaterial, ClearMaterial;
        /// <summary>
        /// Stays false until Initialize finds the needed stencil and colour-mask properties. While
        /// it is false, Add registers nothing and the camera draws nothing.
        /// </summary>
        internal static bool Ready;
        internal static readonly List<Source> Sources = new List<Source>();
        /// <summary>
        /// Keyed by texture instance ID and cutoff, so materials that share a texture and cutoff
        /// reuse one mask.
        /// </summary>
        private static readonly Dictionary<string, Texture> Masks =
            new Dictionary<string, Texture>();

        /// <summary>
        /// One registered mesh. masks and uv hold one entry per submesh; uv keeps the texture scale
        /// in xy and the offset in zw, in the layout of _MainTex_ST.
        /// </summary>
        internal sealed class Source
        {
            internal MeshRenderer renderer;
            internal ItemDrop owner;
            internal Mesh mesh;
            internal Color color;
            internal Texture[] masks;
            internal Vector4[] uv;
        }

        internal static bool Initialize()
        {
            Shader shader = Shader.Find("UI/Default");
            if (shader == null || !shader.isSupported) return false;
            MaskMaterial = Make(shader, "HoverLoot_Silhouette", 1, StencilOp.Replace,
                CompareFunction.Always, 0, 1);
            GlowMaterial = Make(shader, "HoverLoot_SoftHalo", 1, StencilOp.Keep,
                CompareFunction.NotEqual, 15, 0);
            ClearMaterial = Make(shader, "HoverLoot_ClearMask", 0, StencilOp.Replace,
                CompareFunction.Always, 0, 1);
            // Alpha clipping on the mask material stops transparent texels from stamping the
            // stencil.
            MaskMaterial.EnableKeyword("UNITY_UI_ALPHACLIP");
            MaskMaterial.SetFloat("_UseUIAlphaClip", 1f);
            // The stencil scheme depends on these shader properties, so the effect is only ready
            // when the shader exposes them.
            Ready = MaskMaterial.HasProperty("_StencilWriteMask") &&
                MaskMaterial.HasProperty("_ColorMask");
            return Ready;
        }

        /// <summary>
        /// All three materials read only stencil bit 1. A colorMask of 0 turns off colour writes,
        /// and 15 allows all four channels.
        /// </summary>
        private static Material Make(Shader shader, string name, int reference,
            StencilOp operation, CompareFunction comparison, int colorMask, int writeMask)
        {
            var material = new Material(shader)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave
            };
            material.SetInt("_Stencil", reference);
            material.SetInt("_StencilOp", (int)operation);
            material.SetInt("_StencilComp", (int)comparison);
            material.SetInt("_StencilReadMask", 1);
            material.SetInt("_StencilWriteMask", writeMask);
            material.SetInt("_ColorMask", colorMask);
            material.DisableKeyword("UNITY_UI_CLIP_RECT");
            return material;
        }

        /// <summary>
        /// Returns null and registers nothing when not ready. Each submesh uses the material at the
        /// same index, or the last material when there are fewer materials than submeshes. With no
        /// materials, a white mask and an identity UV transform are used. The caller keeps the
        /// returned source to pass to Remove later.
        /// </summary>
        internal static Source Add(MeshRenderer renderer, Mesh mesh, Color color, ItemDrop owner)
        {
            if (!Ready) return null;
            Material[] materials = renderer.sharedMaterials;
            var source = new Source
            {
                owner = owner, renderer = renderer, mesh = mesh, color = color,
                masks = new Texture[mesh.subMeshCount],
                uv = new Vector4[mesh.subMeshCount]
            };
            for (int i = 0; i < source.masks.Length; i++)
            {
                Material material = materials.Length == 0 ? null : materials[Mathf.Min(i, materials.Length - 1)];
                source.masks[i] = AlphaMask(material);
                Vector2 scale = material != null && material.HasProperty("_MainTex")
                    ? material.GetTextureScale("_MainTex") : Vector2.one;
                Vector2 offset = material != null && material.HasProperty("_MainTex")
                    ? material.GetTextureOffset("_MainTex") : Vector2.zero;
                source.uv[i] = new Vector4(scale.x, scale.y, offset.x, offset.y);
            }
            Sources.Add(source);
            return source;
        }

        /// <summary>
        /// A missing material, a missing texture, or an opaque material gets the white texture, so
        /// the whole submesh counts as silhouette. Otherwise the texture is copied through a
        /// temporary render target sized 16 to 256 pixels per side. Each pixel becomes white with
        /// alpha 255 if its alpha reaches the cutoff (at least 0.01), and alpha 0 if not.
        /// </summary>
        private static Texture AlphaMask(Material material)
        {
            if (material == null) return Texture2D.whiteTexture;
            Texture texture = material.HasProperty("_MainTex")
                ? material.GetTexture("_MainTex") : material.mainTexture;
            if (texture == null) return Texture2D.whiteTexture;
            // Any one of these marks the material as using alpha; having a _Cutoff property is
            // enough on its own.
            bool transparent =
                material.GetTag("RenderType", false, "").Contains("Transparent") ||
                material.renderQueue >= 2450 ||
                material.IsKeywordEnabled("_ALPHATEST_ON") ||
                material.IsKeywordEnabled("_ALPHACLIP_ON") ||
                material.HasProperty("_Cutoff");
            if (!transparent) return Texture2D.whiteTexture;
            float cutoff = material.HasProperty("_Cutoff")
                ? Mathf.Clamp01(material.GetFloat("_Cutoff")) : 0.05f;
            // A cutoff of 0.5 gives the key suffix ":500".
            string key = texture.GetInstanceID() + ":" + Mathf.RoundToInt(cutoff * 1000f);
            if (Masks.TryGetValue(key, out Texture existing)) return existing;
            RenderTexture temporary = null;
            // The active render target is saved here and restored in finally, so the readback
            // leaves other rendering undisturbed.
            RenderTexture previous = RenderTexture.active;
            Texture2D result = null;
            try
            {
                int width = Mathf.Clamp(texture.width, 16, 256);
                int height = Mathf.Clamp(texture.height, 16, 256);
                temporary = RenderTexture.GetTemporary(width, height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(texture, temporary);
                RenderTexture.active = temporary;
                result = new Texture2D(width, height, TextureFormat.RGBA32, false, true)
                {
                    name = "HoverLoot_AlphaMask",
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = texture.wrapMode
                };
                result.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                Color32[] pixels = result.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    byte value = pixels[i].a / 255f >= Mathf.Max(0.01f, cutoff) ? byte.MaxValue : byte.MinValue;
                    pixels[i] = new Color32(255, 255, 255, value);
                }
                result.SetPixels32(pixels);
                result.Apply(false, true);
                existing = result;
            }
            catch (Exception error)
            {
                if (result != null) UnityEngine.Object.Destroy(result);
                // On failure the item's own texture is used and cached under the same key, so the
                // readback is not tried again for it.
                existing = texture;
                Debug.LogWarning("HoverLoot alpha readback fallback for " + material.name + ": " + error.Message);
            }
            finally
            {
                RenderTexture.active = previous;
                if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            }
            Masks[key] = existing;
            return existing;
        }

        internal static void Remove(Source source)
        {
            if (source != null) Sources.Remove(source);
        }

        internal static void Dispose()
        {
            foreach (SoftGlowCamera camera in UnityEngine.Object.FindObjectsOfType<SoftGlowCamera>())
                UnityEngine.Object.DestroyImmediate(camera);
            Sources.Clear();
            // Only generated masks carry this name. Cached fallbacks, which are the items' own
            // textures, and the shared white texture are left alone.
            foreach (Texture mask in Masks.Values)
                if (mask != null && mask.name == "HoverLoot_AlphaMask")
                    UnityEngine.Object.Destroy(mask);
            Masks.Clear();
            if (MaskMaterial != null) UnityEngine.Object.Destroy(MaskMaterial);
            if (GlowMaterial != null) UnityEngine.Object.Destroy(GlowMaterial);
            if (ClearMaterial != null) UnityEngine.Object.Destroy(ClearMaterial);
            Ready = false;
        }
    }

    /// <summary>
    /// Must sit on an object that has a Camera. OnEnable attaches a command buffer that runs before
    /// opaque image effects, and OnPreCull refills that buffer each frame.
    /// </summary>
    public sealed class SoftGlowCamera : MonoBehaviour
    {
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TexST = Shader.PropertyToID("_MainTex_ST");
        private static readonly int GuiZ = Shader.PropertyToID("unity_GUIZTestMode");
        private readonly List<SoftGlow.Source> visible = new List<SoftGlow.Source>();
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        private Camera view;
        private CommandBuffer commands;
        private Mesh screenQuad;

        private void OnEnable()
        {
            view = GetComponent<Camera>();
            commands = new CommandBuffer { name = "HoverLoot alpha-aware soft glow" };
            view.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, commands);
            // A four-vertex quad whose corners are set each frame to the screen corners, so it
            // clears the stencil over the whole view.
            screenQuad = new Mesh { name = "HoverLoot_StencilClear" };
            screenQuad.vertices = new Vector3[4];
            screenQuad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            screenQuad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        }

        private void OnPreCull()
        {
            if (commands == null) return;
            // The buffer is cleared first, so any early return below leaves it empty and nothing
            // is drawn that frame.
            commands.Clear();
            visible.Clear();
            if (!SoftGlow.Ready || !Plugin.Enabled.Value || Plugin.EffectsHidden ||
                !Plugin.OutlineEnabled.Value) return;
            Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(view);
            GameObject hovered = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
            ItemDrop hoveredDrop = hovered != null ? hovered.GetComponentInParent<ItemDrop>() : null;
            foreach (SoftGlow.Source source in SoftGlow.Sources)
            {
                // Sources are filtered in this order: still valid and allowed to glow, hovered
                // only (visibility 2), near the player only (visibility 1), renderer active,
                // within the outline distance, inside the frustum.
                if (source.owner == null || source.renderer == null || !ModSettings.Glows(source.owner)) continue;
                if (ModSettings.Visibility.Value == 2 && source.owner != hoveredDrop) continue;
                if (ModSettings.Visibility.Value == 1 && Player.m_localPlayer != null &&
                    Vector3.Distance(Player.m_localPlayer.transform.position,
                    source.renderer.bounds.center) > ModSettings.NearDistance.Value)
                    continue;
                if (source.renderer == null || !source.renderer.enabled ||
                    !source.renderer.gameObject.activeInHierarchy) continue;
                if (Vector3.Distance(view.transform.position, source.renderer.bounds.center) > Plugin.OutlineDistance.Value)
                    continue;
                if (!GeometryUtility.TestPlanesAABB(frustum, source.renderer.bounds)) continue;
                visible.Add(source);
            }
            // Sorting nearest first means the limit below keeps the closest drops.
            visible.Sort((a, b) => (a.renderer.bounds.center - view.transform.position).sqrMagnitude
                .CompareTo((b.renderer.bounds.center - view.transform.position).sqrMagnitude));
            int limit = Mathf.Clamp(ModSettings.GlowLimit.Value, 1, 200);
            var selectedDrops = new HashSet<ItemDrop>();
            // The limit counts distinct drops, not sources, so extra sources of an already-kept
            // drop stay. With limit 2 and owners A, A, B, C in order, C's source is removed.
            for (int i = 0; i < visible.Count;)
            {
                ItemDrop owner = visible[i].owner;
                if (!selectedDrops.Contains(owner) && selectedDrops.Count >= limit)
                {
                    visible.RemoveAt(i);
                    continue;
                }
                selectedDrops.Add(owner);
                i++;
            }
            if (visible.Count == 0) return;

            // Read here and restored at the end of the buffer. The code sets Always to ignore
            // depth for clears and LessEqual so hidden parts make no silhouette.
            float previousGuiZTest = Shader.GetGlobalFloat(GuiZ);
            // The corners sit 0.01 beyond the near plane so the quad is not clipped. They are
            // already world positions, which is why the quad is drawn with the identity matrix.
            Vector3[] clip =
            {
                view.ViewportToWorldPoint(new Vector3(0f, 0f, view.nearClipPlane + .01f)),
                view.ViewportToWorldPoint(new Vector3(1f, 0f, view.nearClipPlane + .01f)),
                view.ViewportToWorldPoint(new Vector3(1f, 1f, view.nearClipPlane + .01f)),
                view.ViewportToWorldPoint(new Vector3(0f, 1f, view.nearClipPlane + .01f))
            };
            screenQuad.vertices = clip;
            screenQuad.RecalculateBounds();

            // Clear the stencil before drawing the silhouettes.
            commands.SetGlobalFloat(GuiZ, (int)CompareFunction.Always);
            properties.Clear();
            properties.SetColor(ColorId, Color.white);
            properties.SetTexture(MainTex, Texture2D.whiteTexture);
            commands.DrawMesh(screenQuad, Matrix4x4.identity, SoftGlow.ClearMaterial, 0, 0, properties);

            // Phase one writes the silhouettes into the stencil and draws no colour.
            commands.SetGlobalFloat(GuiZ, (int)CompareFunction.LessEqual);
            foreach (SoftGlow.Source source in visible)
                Draw(source, source.renderer.localToWorldMatrix, SoftGlow.MaskMaterial, Color.white);

            // The pixel radius uses the same range of 1 to 6 that PanelDraft.Apply enforces.
            float pixels = Mathf.Clamp(Plugin.GlowRadius.Value, 1f, 6f);
            float[] pass = { .65f, 1.35f, 2.1f };
            float sharedWeight = 0f;
            // The normaliser is the sum of all 24 copy weights (eight directions for each pass).
            // The pass weights are about 0.810, 0.402 and 0.110, so sharedWeight is about 10.57
            // and the copies' alphas add up to GlowStrength.
            foreach (float width in pass) sharedWeight += 8f * Mathf.Exp(-.5f * width * width);

            // Phase two draws offset copies outside the stencilled silhouettes.
            foreach (SoftGlow.Source source in visible)
            {
                float depth = Vector3.Dot(source.renderer.bounds.center - view.transform.position, view.transform.forward);
                // A source whose centre is at or behind the near plane gets no halo, although its
                // silhouette was already stamped.
                if (depth <= view.nearClipPlane) continue;
                float worldHeight = view.orthographic
                    ? 2f * view.orthographicSize
                    : 2f * depth * Mathf.Tan(view.fieldOfView * Mathf.Deg2Rad * .5f);
                // Converts screen pixels to world units at the source's depth. At depth 10, a
                // 60-degree field of view and 1080 pixels of height, one pixel is about 0.0107
                // units.
                float worldPerPixel = worldHeight / Mathf.Max(1, view.pixelHeight);
                for (int i = 0; i < pass.Length; i++)
                {
                    float weight = Mathf.Exp(-.5f * pass[i] * pass[i]);
                    Color glowColor = source.color; glowColor.a = Mathf.Clamp01(Plugin.GlowStrength.Value) * weight / sharedWeight;
                    for (int direction = 0; direction < 8; direction++)
                    {
                        // Alternate the star's rotation on every pass.
                        float angle = (direction + i % 2 * .5f) * Mathf.PI * .25f;
                        // The offset lies in the camera's plane. With a radius of 2.2, the middle
                        // pass shifts each copy about 2.97 pixels.
                        Vector3 offset = (view.transform.right * Mathf.Cos(angle) + view.transform.up * Mathf.Sin(angle)) *
                            (pixels * pass[i] * worldPerPixel);
                        Draw(source, Matrix4x4.Translate(offset) * source.renderer.localToWorldMatrix, SoftGlow.GlowMaterial, glowColor);
                    }
                }
            }

            // Remove the stencil written by this effect.
            commands.SetGlobalFloat(GuiZ, (int)CompareFunction.Always);
            properties.Clear();
            properties.SetColor(ColorId, Color.white);
            properties.SetTexture(MainTex, Texture2D.whiteTexture);
            commands.DrawMesh(screenQuad, Matrix4x4.identity, SoftGlow.ClearMaterial, 0, 0, properties);
            // Restores the value that was read before the buffer was built.
            commands.SetGlobalFloat(GuiZ, previousGuiZTest);
        }

        /// <summary>
        /// Issues one draw per submesh, each with its own mask and UV transform. The shared
        /// property block is cleared before each draw so no values carry over from the last one.
        /// </summary>
        private void Draw(SoftGlow.Source source, Matrix4x4 matrix, Material material, Color color)
        {
            for (int i = 0; i < source.masks.Length; i++)
            {
                properties.Clear();
                properties.SetVector("_TextureSampleAdd", Vector4.zero);
                properties.SetColor(ColorId, color);
                properties.SetTexture(MainTex, source.masks[i]);
                properties.SetVector(TexST, source.uv[i]);
                commands.DrawMesh(source.mesh, matrix, material, i, 0, properties);
            }
        }

        /// <summary>
        /// Detaches and releases the buffer and destroys the quad; OnEnable creates a fresh buffer
        /// and quad the next time the component is enabled.
        /// </summary>
        private void OnDisable()
        {
            if (view != null && commands != null) view.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, commands);
            if (commands != null) { commands.Release(); commands = null; }
            if (screenQuad != null) Destroy(screenQuad);
        }
    }
}
