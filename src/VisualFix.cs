/*
 * Replaces the material on every renderer under a root object, including inactive ones, with a
 * runtime clone tuned by four config callbacks. Apply reads the callbacks once per call, treats a
 * null callback as keep, and returns at once if nothing is overridden. When HDRP/Unlit is
 * requested and found, each clone switches to it and carries over the source's base or unlit
 * texture. Otherwise metallic is zeroed and the smoothness and emission overrides apply. The
 * double-sided override applies in both paths, and the first patched material across all calls is
 * logged in detail once, guarded by a static flag.
 */
using System;
using UnityEngine;

namespace VelreNia
{
    // 贴图修复：把玩偶材质换成 HDRP Unlit（不吃灯光 => 解决发灰）。
    // 按「克隆来源材质 + 当前主贴图」纠正，不给特例。
    public static class VisualFix
    {
        public static Func<bool> ConfigUnlit;           // PlushUseUnlit：换成 HDRP/Unlit
        public static Func<int> ConfigDoubleSidedOverride; // PlushDoubleSidedOverride：-1 沿用 / 0 关闭背面 / 1 强制双面
        public static Func<float> ConfigSmoothness;     // PlushSmoothness：<0 沿用
        public static Func<float> ConfigEmission;       // PlushEmission：<0 沿用

        public static Action<string> Log;

        static readonly int BaseMapId = Shader.PropertyToID("_BaseColorMap");
        static readonly int UnlitMapId = Shader.PropertyToID("_UnlitColorMap");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");
        static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
        static readonly int DoubleSidedId = Shader.PropertyToID("_DoubleSidedEnable");
        static readonly int CullModeId = Shader.PropertyToID("_CullMode");
        static readonly int CullModeFwdId = Shader.PropertyToID("_CullModeForward");

        /// <summary>
        /// Static and never reset, so the detail dump happens at most once per process, not once
        /// per Apply call.
        /// </summary>
        static bool dumped;

        static void Say(string msg) { if (Log != null) Log("[VelreNia][vis] " + msg); }

        public static void Apply(GameObject root, string when)
        {
            if (root == null) return;
            bool unlit = ConfigUnlit != null && ConfigUnlit();
            // An override of -1, which is also used when the callback is null, leaves the
            // double-sided and cull settings untouched further down.
            int dbl = ConfigDoubleSidedOverride != null ? ConfigDoubleSidedOverride() : -1;
            float smooth = ConfigSmoothness != null ? ConfigSmoothness() : -1f;
            float emis = ConfigEmission != null ? ConfigEmission() : -1f;
            // PlushDoubleSidedOverride 单独控制双面，不依赖 PlushUseUnlit；
            // 否则关掉 unlit 时双面强制/关闭配置永远不生效。
            if (!unlit && dbl < 0 && smooth < 0f && emis < 0f) return;

            // Shader.Find returns null when the shader is not available, and in that case every
            // renderer takes the lit branch below.
            Shader hdrpUnlit = unlit ? Shader.Find("HDRP/Unlit") : null;
            if (unlit && hdrpUnlit == null) Say("HDRP/Unlit shader not found, staying lit");

            var rends = root.GetComponentsInChildren<Renderer>(true);
            int n = 0;
            for (int i = 0; i < rends.Length; i++)
            {
                var r = rends[i];
                // 读 sharedMaterial：读 .materials 会让 Unity 实例化一份新材质。
                var src = r.sharedMaterial;
                if (src == null) continue;

                // 克隆，别就地改。
                var mat = new Material(src);
                mat.name = src.name + "_Runtime";

                Texture tex = null;
                if (src.HasProperty(BaseMapId)) tex = src.GetTexture(BaseMapId);
                // This fallback still yields a texture when the source already uses an unlit map.
                if (tex == null && src.HasProperty(UnlitMapId)) tex = src.GetTexture(UnlitMapId);

                if (hdrpUnlit != null)
                {
                    mat.shader = hdrpUnlit;
                    if (tex != null) mat.SetTexture(UnlitMapId, tex);
                    // White keeps the texture untinted, and the normal-map keywords inherited from
                    // the lit source are switched off on the clone.
                    mat.SetColor(UnlitColorId, Color.white);
                    mat.DisableKeyword("_NORMALMAP");
                    mat.DisableKeyword("_NORMALMAP_TANGENT_SPACE");
                }
                else
                {
                    // Unlit 不响应这些；但万一 shader 没解析出来，至少把 lit 的高光拍平，
                    // 免得又成了"滑腻"的白塑料
                    mat.SetFloat(MetallicId, 0f);
                    if (smooth >= 0f) mat.SetFloat(SmoothnessId, smooth);
                    if (emis >= 0f)
                    {
                        if (mat.HasProperty(EmissiveColorId)) mat.SetColor(EmissiveColorId, new Color(emis, emis, emis, 1f));
                    }
                }

                if (dbl >= 0)
                {
                    // 强制双面，或关闭双面并剔除背面。
                    mat.SetFloat(DoubleSidedId, dbl > 0 ? 1f : 0f);
                    mat.SetFloat(CullModeId, dbl > 0 ? 0 : 2);   // Off(0)/Back(2)
                    mat.SetFloat(CullModeFwdId, dbl > 0 ? 0 : 2);
                }

                // Only renderers with a source material reach this point, so n counts patched
                // renderers, not every renderer found.
                r.sharedMaterial = mat;
                n++;

                if (!dumped)
                {
                    dumped = true;
                    string kw = "";
                    var arr = mat.shaderKeywords;
                    // Keywords are joined with commas; for example, A and B give A,B.
                    for (int k = 0; k < arr.Length; k++) kw += (k == 0 ? "" : ",") + arr[k];
                    var t2 = tex as Texture2D;
                    Say("at=" + when
                        + " renderer=" + r.name
                        + " from=" + src.shader.name + " to=" + mat.shader.name
                        + " kw=" + kw
                        + " dblOverride=" + dbl + " smooth=" + (smooth < 0f ? "keep" : smooth.ToString())
                        + " emis=" + emis
                        + " tex=" + (t2 == null ? "null" : t2.name + " " + t2.width + "x" + t2.height
                            + " fmt=" + t2.format + " mips=" + t2.mipmapCount)
                        + " queue=" + mat.renderQueue);
                }
            }

            // 还没有任何带材质的 renderer 被处理过时记一条。
            if (!dumped)
            {
                // Because dumped stays true once set, this note only appears while no earlier call
                // has patched anything.
                Say("at=" + when + " no renderer with a material under " + root.name
                    + " (seen=" + rends.Length + ")");
                return;
            }
            // The count is logged only for calls tagged start.
            if (when == "start") Say("patched " + n + " renderer(s)");
        }
    }
}
