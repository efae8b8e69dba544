/*
 * Spawns a plush and compares its Model renderer's shared material before and after one frame,
 * checking how Start rebuilds it from the Visual config. By default, a clone moves to HDRP/Unlit
 * with the base colour map and a white tint, drops all keywords, and leaves the source Lit
 * material untouched. With unlit turned off, a Lit clone takes metallic 0 and the configured
 * smoothness and emission. The double-sided override sets the matching enable and cull floats.
 * With only PlushUseUnlit = false and the other visual settings left at their defaults, the
 * original material stays on the renderer.
 */
using UnityEngine;
using VelreNia.Example;
using Xunit;

namespace VelreNia.Tests
{
    public class VisualTests
    {
        static int Id(string property) { return Shader.PropertyToID(property); }

        // The plush's model material before and after Start.
        static (Material source, Material patched) StartPlush()
        {
            PlushBehaviour plush = Scene.Plush(Vector3.zero, 3f, 3f);
            Renderer renderer = plush.transform.Find("Model").GetComponent<Renderer>();
            Material source = renderer.sharedMaterial;
            // The single frame runs Start, which may replace renderer.sharedMaterial, so the
            // second read can differ from source.
            FrameLoop.Step();
            return (source, renderer.sharedMaterial);
        }

        [Fact]
        public void StartClonesTheMaterialOntoUnlit()
        {
            Harness.Load();
            var (source, patched) = StartPlush();
            Assert.Equal("PlushMat_Runtime", patched.name);
            Assert.Equal("HDRP/Unlit", patched.shader.name);
            Assert.Same(source.GetTexture(Id("_BaseColorMap")), patched.GetTexture(Id("_UnlitColorMap")));
            Assert.Equal(Color.white, patched.GetColor(Id("_UnlitColor")));
            // The clone carries no keywords even though the source still has _NORMALMAP, as the
            // assertion two lines below confirms.
            Assert.Empty(patched.shaderKeywords);
            Assert.Equal("HDRP/Lit", source.shader.name);
            Assert.Contains("_NORMALMAP", source.shaderKeywords);
            Assert.Contains("[Info   :VelreNia] [VelreNia][vis] patched 1 renderer(s)", Harness.Log);
        }

        [Fact]
        public void TheLitPathDoubleSidedAndKeepFollowTheConfig()
        {
            Harness.Load("[Visual]", "PlushUseUnlit = false", "PlushSmoothness = 0.3", "PlushEmission = 0.5", "PlushDoubleSidedOverride = 1");
            var (source, lit) = StartPlush();
            Assert.Equal("HDRP/Lit", lit.shader.name);
            // The Lit path also works on a copy, so the shared source asset is not edited.
            Assert.NotSame(source, lit);
            Assert.Equal(0f, lit.GetFloat(Id("_Metallic")));
            Assert.Equal(0.3f, lit.GetFloat(Id("_Smoothness")));
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 1f), lit.GetColor(Id("_EmissiveColor")));
            // An override of 1 turns double-sided on with both cull modes 0, which is Unity's
            // CullMode.Off.
            Assert.Equal(new[] { 1f, 0f, 0f }, new[] { lit.GetFloat(Id("_DoubleSidedEnable")), lit.GetFloat(Id("_CullMode")), lit.GetFloat(Id("_CullModeForward")) });

            Harness.Load("[Visual]", "PlushDoubleSidedOverride = 0");
            var (_, culled) = StartPlush();
            // An override of 0 turns double-sided off and sets both cull modes to 2, which is
            // CullMode.Back.
            Assert.Equal(new[] { 0f, 2f, 2f }, new[] { culled.GetFloat(Id("_DoubleSidedEnable")), culled.GetFloat(Id("_CullMode")), culled.GetFloat(Id("_CullModeForward")) });

            Harness.Load("[Visual]", "PlushUseUnlit = false");
            var (kept, after) = StartPlush();
            Assert.Same(kept, after);
        }
    }
}
