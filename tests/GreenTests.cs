/*
 * Checks the mod's recolouring in four parts: the execute effect turning green with its damage
 * numbers split by value, reaper materials turning yellow-green at stage start, a ticker that
 * turns leftover purple under reaper objects gold during a run, and the GreenRecolor colour rules
 * themselves. Hues are compared through Color.RGBToHSV, where pure green is 1/3 and Host.Purple is
 * about 0.77.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace RenneTo.Tests
{
    [Collection("game")]
    public class GreenTests
    {
        static float Hue(Color c) { Color.RGBToHSV(c, out float h, out _, out _); return h; }
        /// <summary>
        /// A ramp material's hue is read from the first pixel of its _RemapTex.
        /// </summary>
        static float Hue(Material m) => Hue(((Texture2D)m.GetTexture("_RemapTex")).GetPixels()[0]);
        static Color Start(Component c) => c.GetComponent<ParticleSystem>().main.startColor.color;

        /// <summary>
        /// Creates a Run, lets one short frame pass and then one frame of the given length, then
        /// destroys the Run, so code that acts only while a run exists gets its turn.
        /// </summary>
        static void RunFrame(float seconds)
        {
            var run = new GameObject("Run").AddComponent<Run>();
            EngineLoop.Frame(0.02f);
            EngineLoop.Frame(seconds);
            Host.Destroy(run);
        }

        [Fact]
        public void ExecuteEffectTurnsGreenAndSplitsItsNumbersByThreshold()
        {
            RunFrame(0.02f);
            var effect = (GameObject)GameAssets.table[Host.ExecuteEffectKey];
            var flash = effect.transform.Find("Flash");
            // The flash's start colour, ramp, tint and light must all land in the 0.3–0.38 hue
            // band.
            Assert.InRange(Hue(Start(flash)), 0.3f, 0.38f);
            Assert.InRange(Hue(flash.GetComponent<ParticleSystemRenderer>().sharedMaterials[0]), 0.3f, 0.38f);
            Assert.InRange(Hue(flash.GetComponent<ParticleSystemRenderer>().sharedMaterials[0].GetColor("_TintColor")), 0.3f, 0.38f);
            Assert.InRange(Hue(flash.GetComponent<Light>().color), 0.3f, 0.38f);
            Assert.NotNull(effect.GetComponent<TacoReaperNumbers>());

            // Host's effect has a single FakeDamageNumbers child; after the run frame six are
            // expected, with thresholds 6, 66, 666, 6666, 66000 and 666000 in component 2 of their
            // Custom1 data.
            var numbers = effect.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.name.StartsWith("FakeDamageNumbers")).ToArray();
            Assert.DoesNotContain("_taco_green", numbers[0].GetComponent<ParticleSystemRenderer>().sharedMaterials[0].name);
            Assert.Equal(new[] { 6f, 66f, 666f, 6666f, 66000f, 666000f }, numbers.Select(p => p.customData.GetVector(ParticleSystemCustomData.Custom1, 2).constant));
            // The first five fade from dark to pale green in steps of 1/5: i = 0 is (0.05, 0.32,
            // 0.08), and i = 4 lies 80% of the way to (0.72, 1, 0.66). The top band is gold.
            for (int i = 0; i < 5; i++)
                Assert.Equal(Color.Lerp(new Color(0.05f, 0.32f, 0.08f), new Color(0.72f, 1f, 0.66f), i / 5f), Start(numbers[i]));
            Assert.Equal(new Color(1f, 0.82f, 0.28f), Start(numbers[5]));
        }

        [Fact]
        public void ReaperMaterialsTurnYellowGreenOnceAtStageStart()
        {
            var reaper = Host.RampMaterial("matLilReapSlash", Host.Purple);
            var other = Host.RampMaterial("matOther", Host.Purple);
            var slash = new GameObject("Slash");
            Host.StartColor(slash.AddComponent<ParticleSystem>(), Host.Purple);
            slash.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { reaper };
            void StageStart() { var stage = new GameObject("Stage").AddComponent<Stage>(); EngineLoop.Frame(0.02f); Host.Destroy(stage); }

            // The matLilReapSlash material and the slash drawn with it move into hue 0.28–0.34,
            // while matOther stays purple. A second stage start must leave both colours as they
            // were.
            StageStart();
            Color tint = reaper.GetColor("_TintColor"), start = Start(slash.transform);
            Assert.InRange(Hue(reaper), 0.28f, 0.34f);
            Assert.InRange(Hue(tint), 0.28f, 0.34f);
            Assert.InRange(Hue(start), 0.28f, 0.34f);
            Assert.Equal(Host.Purple, other.GetColor("_TintColor"));
            StageStart();
            Assert.Equal(tint, reaper.GetColor("_TintColor"));
            Assert.Equal(start, Start(slash.transform));
            Object.Destroy(slash);
        }

        [Fact]
        public void TickerTurnsPurpleLeftoversUnderReaperPathsGoldDuringARun()
        {
            var root = new GameObject("ReaperSlashStorm");
            var system = Host.StartColor(Host.Child(root, "Sparks").AddComponent<ParticleSystem>(), Host.Purple);
            var purpleGradient = new Gradient();
            purpleGradient.SetKeys(new[] { new GradientColorKey(Host.Purple, 0f) }, new[] { new GradientAlphaKey(1f, 0f) });
            var trail = Host.Child(root, "Trail").AddComponent<TrailRenderer>();
            trail.colorGradient = purpleGradient;
            var line = Host.Child(root, "Line").AddComponent<LineRenderer>();
            line.colorGradient = purpleGradient;
            var light = Host.Child(root, "Light").AddComponent<Light>();
            var white = Host.Child(root, "WhiteLight").AddComponent<Light>();
            light.color = Host.Purple;
            var elsewhere = new GameObject("Campfire").AddComponent<Light>();
            elsewhere.color = Host.Purple;

            // A 3.1 s frame with no run leaves the light purple. Inside a run, the purple start
            // colour, trail and line gradients and light under ReaperSlashStorm take ToGold's
            // colour, while the white light and the campfire outside that root stay as they were.
            EngineLoop.Frame(3.1f);
            Assert.Equal(Host.Purple, light.color);
            RunFrame(3.1f);
            Color gold = GreenRecolor.ToGold(Host.Purple);
            Assert.Equal(gold, system.main.startColor.color);
            Assert.Equal(gold, trail.colorGradient.colorKeys[0].color);
            Assert.Equal(gold, line.colorGradient.colorKeys[0].color);
            Assert.Equal(gold, light.color);
            Assert.Equal(Color.white, white.color);
            Assert.Equal(Host.Purple, elsewhere.color);
            Object.Destroy(root);
            Object.Destroy(elsewhere.gameObject);
        }

        [Fact]
        public void ColourRulesKeepGreysAlphaAndBrightness()
        {
            var grey = new Color(0.5f, 0.5f, 0.55f, 0.3f);
            // A low-saturation colour such as this grey passes through unchanged, alpha included.
            Assert.Equal(grey, GreenRecolor.ToGreen(grey));
            Color green = GreenRecolor.ToGreen(new Color(0.4f, 0.2f, 1f, 0.5f));
            Assert.Equal(0.34f, Hue(green), 2);
            Assert.Equal(0.5f, green.a);
            Color hdr = GreenRecolor.ToGreen(new Color(1.8f, 0.3f, 2.7f));
            // HDR input keeps its brightness: the largest channel stays 2.7.
            Assert.Equal(2.7f, Mathf.Max(hdr.r, Mathf.Max(hdr.g, hdr.b)), 3);

            // Purple (0.4, 0.2, 1) becomes hue 0.31, saturation 0.8, value 0.85. A pale grey is
            // blended 55% toward a dimmed pale green with alpha 1, and a dark grey is left as it
            // is.
            Color.RGBToHSV(GreenRecolor.ToYellowGreen(new Color(0.4f, 0.2f, 1f)), out float h, out float s, out float v);
            Assert.Equal((0.31f, 0.8f, 0.85f), ((float)System.Math.Round(h, 2), (float)System.Math.Round(s, 2), (float)System.Math.Round(v, 2)));
            Color pale = Color.Lerp(new Color(0.9f, 0.9f, 0.9f), new Color(0.55f, 0.95f, 0.5f) * 0.9f, 0.55f);
            pale.a = 1f;
            Assert.Equal(pale, GreenRecolor.ToYellowGreen(new Color(0.9f, 0.9f, 0.9f)));
            Assert.Equal(new Color(0.2f, 0.2f, 0.2f), GreenRecolor.ToYellowGreen(new Color(0.2f, 0.2f, 0.2f)));

            // Hue 0.75 at saturation and value 0.5 counts as purple. Hue 0.66 or 0.92 falls
            // outside the window, and a saturation or value of 0.25 is too low.
            Assert.True(GreenRecolor.IsPurple(Color.HSVToRGB(0.75f, 0.5f, 0.5f)));
            Assert.False(GreenRecolor.IsPurple(Color.HSVToRGB(0.66f, 0.5f, 0.5f)));
            Assert.False(GreenRecolor.IsPurple(Color.HSVToRGB(0.92f, 0.5f, 0.5f)));
            Assert.False(GreenRecolor.IsPurple(Color.HSVToRGB(0.75f, 0.25f, 0.5f)));
            Assert.False(GreenRecolor.IsPurple(Color.HSVToRGB(0.75f, 0.5f, 0.25f)));
        }
    }
}
