/*
 * Recolours the purple visual effects of a Reaper-style character to green or yellow-green at
 * runtime by moving colours around in HSV space. ToGreen, ToYellowGreen and ToGold feed texture
 * remappers, which blit a texture to a readable copy and rewrite its pixels, and material helpers,
 * which swap a material's _RemapTex ramp and _TintColor. ApplyExecuteEffect clones materials on a
 * loaded prefab. ApplyReaperMaterials edits Reaper-named materials and their particle start
 * colours in place. GoldPurpleLeftovers scans effects under Reaper-named hierarchies and recolours
 * only elements where IsPurple finds purple. Static caches and done-sets, shared by every pass,
 * stop any texture, material or particle system from being converted twice.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using EntityStates.AcidLarva;
using EntityStates.Enforcer;
using EntityStates.Captain;
namespace RenneTo
{
    /// <summary>
    /// All state is static, so every cache and done-set lives for the whole process and is shared
    /// by every caller.
    /// </summary>
    internal static class GreenRecolor
    {
        // Reaper green restyle.
        // Hues around the purple sector are remapped to green; saturations below
        // 0.12 (white flashes, white streaks) pass through untouched.
        internal static Color ToGreen(Color c)
        {
            Color.RGBToHSV(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)),
                out float h, out float s, out float v);
            if (s < 0.12f) { return c; }   // grayscale inputs pass through
            // hue delta from the purple sector (~0.72) wrapped to [-0.5,0.5];
            // green centre 0.34 gives a narrow hue band
            float d = (((h - 0.72f + 1.5f) % 1f) - 0.5f);
            // The 0.20 scale squeezes the whole wheel into hues 0.24 to 0.44, with saturation and
            // value kept. h=0.80 maps to 0.34+0.016 = 0.356, and purple itself maps to 0.34.
            Color o = Color.HSVToRGB(0.34f + d * 0.20f, s, v);
            float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // Example: the input (2, 0.5, 2) is converted as (1, 0.5, 1), and the green result is
            // then scaled by mx=2. This scaling also multiplies alpha, which is why alpha is
            // overwritten only after it.
            if (mx > 1f) { o *= mx; }    // restore HDR brightness so glow is preserved
            o.a = c.a;
            return o;
        }

        // ShiftTexture - copies `src` to a CPU-readable texture, remaps every
        // pixel with ToGreen (or ToYellowGreen), caches the result keyed on the original.
        static readonly Dictionary<Texture, Texture> texCache = new Dictionary<Texture, Texture>();
        /// <summary>
        /// This is a separate cache for the yellow-green variant. One source texture can have both
        /// a green copy and a yellow-green copy without one returning the other.
        /// </summary>
        static readonly Dictionary<Texture, Texture> texCacheYG = new Dictionary<Texture, Texture>();
        private static Texture ShiftTexture(Texture src, bool yellowGreen = false)
        {
            // Null or destroyed textures are returned as given, so callers can pass whatever a
            // material property holds.
            if (!src) { return src; }
            Texture cached;
            var cache = yellowGreen ? texCacheYG : texCache;
            // Each source texture is converted at most once per variant, and later calls reuse the
            // same readable copy.
            if (cache.TryGetValue(src, out cached)) { return cached; }

            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            // The source may not be CPU-readable, so it is drawn into a temporary RenderTexture
            // and read back from there.
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            Texture2D readable = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            // The previously active RenderTexture is restored before the temporary one is
            // released, so other rendering state is left as it was.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            Color[] px = readable.GetPixels();
            for (int i = 0; i < px.Length; i++) { px[i] = yellowGreen ? ToYellowGreen(px[i]) : ToGreen(px[i]); }
            readable.SetPixels(px);
            readable.Apply();
            // Copying the wrap and filter modes makes the copy sample like the original when it is
            // used as a ramp.
            readable.wrapMode = src.wrapMode;
            readable.filterMode = src.filterMode;
            // The suffix marks the copy as already converted.
            readable.name = src.name + "_taco_green";

            cache[src] = readable;
            return readable;
        }

        /// <summary>
        /// This holds Reaper materials that have already been changed in place by
        /// ApplyReaperMaterials. Without it, a second pass would shift them again: a hue of 0.31
        /// would drift to 0.31 + (-0.41)*0.05 ≈ 0.29.
        /// </summary>
        static readonly HashSet<Material> reaperDone = new HashSet<Material>();
        // The same for particle start colours, which are also edited in place.
        static readonly HashSet<ParticleSystem> reaperPsDone = new HashSet<ParticleSystem>();

        /// <summary>
        /// Maps an original material to its green clone, so every renderer that shares a material
        /// ends up sharing one clone.
        /// </summary>
        static readonly Dictionary<Material, Material> matCache = new Dictionary<Material, Material>();

        /// <summary>
        /// Caches the purple test for each ramp texture, including false results and failed reads,
        /// so a ramp is read back from the GPU once at most.
        /// </summary>
        private static readonly Dictionary<Texture, bool> rampPurpleCache = new Dictionary<Texture, bool>();

        static readonly Dictionary<Texture, Texture> texCacheGold = new Dictionary<Texture, Texture>();
        static readonly Dictionary<Material, Material> matCacheGold = new Dictionary<Material, Material>();

        private static bool executeDone = false;

        /// <summary>
        /// Materials without _RemapTex are returned unchanged. Others are cloned, so the shared
        /// original keeps its colours for anything that is not passed through here.
        /// </summary>
        private static Material GreenMaterial(Material m)
        {
            if (!m || !m.HasProperty("_RemapTex")) { return m; }
            Material cached;
            if (matCache.TryGetValue(m, out cached)) { return cached; }
            Material inst = new Material(m);
            // The "_taco_green" suffix makes IsReaperMaterialName skip the clone and makes
            // GoldPurpleLeftovers' "_taco_" check skip it too.
            inst.name = m.name + "_taco_green";
            inst.SetTexture("_RemapTex", ShiftTexture(m.GetTexture("_RemapTex")));
            if (m.HasProperty("_TintColor")) { inst.SetColor("_TintColor", ToGreen(m.GetColor("_TintColor"))); }
            matCache[m] = inst;
            return inst;
        }

        private static ParticleSystem.MinMaxGradient GreenGradient(ParticleSystem.MinMaxGradient g)
        {
            // Only the fixed-colour modes are remapped here; gradient and random-colour modes fall
            // to default and keep their original colours.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(ToGreen(g.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(ToGreen(g.colorMin), ToGreen(g.colorMax));
                default: return g;
            }
        }

        /// <summary>
        /// Particle systems are matched against skipNames by their own GameObject's exact name.
        /// Lights are not filtered by that list.
        /// </summary>
        internal static void RecolorHierarchy(GameObject root, params string[] skipNames)
        {
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (Array.IndexOf(skipNames, ps.gameObject.name) >= 0) { continue; }
                var main = ps.main;
                main.startColor = GreenGradient(main.startColor);
                var ren = ps.GetComponent<ParticleSystemRenderer>();
                if (ren)
                {
                    var mats = ren.sharedMaterials;
                    // Each slot gets the cached clone from GreenMaterial, and the changed array is
                    // assigned back so the renderer uses the clones.
                    for (int i = 0; i < mats.Length; i++) { mats[i] = GreenMaterial(mats[i]); }
                    ren.sharedMaterials = mats;
                }
            }
            foreach (Light l in root.GetComponentsInChildren<Light>(true))
            {
                l.color = ToGreen(l.color);
            }
        }

        /// <summary>
        /// Unlike ToGreen, strong colours get saturation of at least 0.75 and 85% value, and bright
        /// near-white colours are tinted. Dark grays pass through unchanged.
        /// </summary>
        internal static Color ToYellowGreen(Color c)
        {
            Color.RGBToHSV(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)),
                out float h, out float s, out float v);
            Color o;
            if (s >= 0.12f)
            {
                float d = (((h - 0.72f + 1.5f) % 1f) - 0.5f);
                // The 0.05 scale keeps hues within 0.285 to 0.335. For example, h=0.80 gives 0.31
                // + 0.08*0.05 = 0.314.
                o = Color.HSVToRGB(0.31f + d * 0.05f, Mathf.Max(s, 0.75f), v * 0.85f);
            }
            else if (v > 0.7f)
            {
                // A near-white input such as (1,1,1) is moved 55% of the way toward
                // (0.55,0.95,0.5), which gives about (0.80, 0.97, 0.78).
                o = Color.Lerp(new Color(c.r, c.g, c.b), new Color(0.55f, 0.95f, 0.5f) * v, 0.55f);
            }
            else
            {
                return c;
            }
            float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b));   // HDR-aware handling, capped at 1.2
            // HDR gain is capped, so an input with mx=3 scales the result by only 1.2, which
            // limits how far the glow can bloom.
            if (mx > 1f) { o *= Mathf.Min(mx, 1.2f); }
            o.a = c.a;
            return o;
        }

        /// <summary>
        /// ToGold gives exactly the same result as ToYellowGreen; it is the name the leftover pass
        /// uses.
        /// </summary>
        internal static Color ToGold(Color c) { return ToYellowGreen(c); }

        internal static bool IsPurple(Color c)
        {
            Color.RGBToHSV(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)),
                out float h, out float s, out float v);
            // Purple here means saturation and value both above 0.3 and a hue strictly between
            // 0.68 and 0.9. Pinks above 0.9 and blues below 0.68 do not count.
            return s > 0.3f && v > 0.3f && h > 0.68f && h < 0.9f;
        }

        private static bool IsReaperMaterialName(string n)
        {
            // Names that already carry "_taco_green" are rejected, so clones made by GreenMaterial
            // are never shifted a second time in place.
            return n != null && !n.Contains("_taco_green")
                && (n.IndexOf("Reaper", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("LilReap", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        internal static void ApplyReaperMaterials()
        {
            // The whole pass is skipped when the projectile toggle is off. It can run again later,
            // because every material it changes is tracked in reaperDone.
            if (!Plugin.ReaperGreenProjectiles.Value) { return; }
            try
            {
                int mats = 0;
                // FindObjectsOfTypeAll also returns loaded assets that are not in any scene.
                // Materials are edited in place, so every user of a material, now and later, sees
                // the change.
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (!m || reaperDone.Contains(m) || !IsReaperMaterialName(m.name)) { continue; }
                    if (!m.HasProperty("_RemapTex")) { continue; }
                    Texture remap = m.GetTexture("_RemapTex");
                    // The yellow-green cache is used here, so the same ramp shared by several
                    // Reaper materials is converted only once.
                    if (remap) { m.SetTexture("_RemapTex", ShiftTexture(remap, true)); }
                    if (m.HasProperty("_TintColor")) { m.SetColor("_TintColor", ToYellowGreen(m.GetColor("_TintColor"))); }
                    reaperDone.Add(m);
                    mats++;
                    Plugin.Log.LogInfo("[green] recolored material " + m.name);
                }
                int pss = 0;
                foreach (ParticleSystemRenderer r in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
                {
                    if (!r) { continue; }
                    bool match = false;
                    foreach (Material m in r.sharedMaterials)
                    {
                        // A renderer qualifies if any of its materials was recoloured, whether in
                        // this call or an earlier one.
                        if (m && reaperDone.Contains(m)) { match = true; break; }
                    }
                    if (match)
                    {
                        ParticleSystem ps = r.GetComponent<ParticleSystem>();
                        // HashSet.Add returns false for a system that is already recorded, so
                        // start colours are changed only once.
                        if (ps && reaperPsDone.Add(ps))
                        {
                            var main = ps.main;
                            ParticleSystem.MinMaxGradient sc = main.startColor;
                            // Gradient-based start colours are left alone in this pass;
                            // GoldPurpleLeftovers can pick them up later if they contain purple.
                            if (sc.mode == ParticleSystemGradientMode.Color)
                            {
                                main.startColor = new ParticleSystem.MinMaxGradient(ToYellowGreen(sc.color));
                                pss++;
                            }
                            else if (sc.mode == ParticleSystemGradientMode.TwoColors)
                            {
                                main.startColor = new ParticleSystem.MinMaxGradient(ToYellowGreen(sc.colorMin), ToYellowGreen(sc.colorMax));
                                pss++;
                            }
                        }
                    }
                }
                // Only passes that changed something are logged, so repeated calls that find
                // nothing new stay quiet.
                if (mats > 0 || pss > 0)
                {
                    Plugin.Log.LogInfo("[green] reaper pass: " + mats + " material(s), " + pss + " particle system(s).");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[green] reaper material pass failed: " + e);
            }
        }

        /// <summary>
        /// Decides whether a ramp is purple by sampling it as a 32×1 strip instead of reading the
        /// full texture.
        /// </summary>
        internal static bool RampIsPurple(Texture src)
        {
            if (!src) { return false; }
            bool cached;
            if (rampPurpleCache.TryGetValue(src, out cached)) { return cached; }
            bool purple = false;
            try
            {
                RenderTexture rt = RenderTexture.GetTemporary(32, 1, 0, RenderTextureFormat.ARGB32);
                RenderTexture prev = RenderTexture.active;
                // Blitting the ramp to 32×1 averages it down to 32 samples along its width.
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                Texture2D strip = new Texture2D(32, 1, TextureFormat.RGBA32, false);
                strip.ReadPixels(new Rect(0, 0, 32, 1), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                int n = 0;
                foreach (Color c in strip.GetPixels()) { if (IsPurple(c)) { n++; } }
                // The temporary Texture2D is destroyed because only the count is kept.
                UnityEngine.Object.Destroy(strip);
                // At least 3 of the 32 samples (about a tenth of the ramp) must be purple.
                purple = n >= 3;   // a visible purple stretch
            }
            catch (Exception) { }
            // The result is stored even when the read threw an exception, so that texture is then
            // always reported as not purple.
            rampPurpleCache[src] = purple;
            return purple;
        }

        internal static void GoldPurpleLeftovers()
        {
            if (!Plugin.ReaperGreenProjectiles.Value) { return; }
            try
            {
                int n = 0;
                foreach (ParticleSystem ps in Resources.FindObjectsOfTypeAll<ParticleSystem>())
                {
                    // Only particle systems with a Reaper-like name somewhere up their hierarchy
                    // are considered.
                    if (!ps || !PathLooksReaper(ps.transform)) { continue; }
                    var main = ps.main;
                    // If any key in a gradient is purple, every key is passed through ToGold, and
                    // grays inside it are kept.
                    if (MinMaxGradientHasPurple(main.startColor)) { main.startColor = RecolorMinMaxGradient(main.startColor, ToGold); n++; }
                    var col = ps.colorOverLifetime;
                    // Colour over lifetime and trails are changed only while their modules are
                    // enabled.
                    if (col.enabled && MinMaxGradientHasPurple(col.color)) { col.color = RecolorMinMaxGradient(col.color, ToGold); n++; }
                    var trails = ps.trails;
                    if (trails.enabled)
                    {
                        if (MinMaxGradientHasPurple(trails.colorOverLifetime)) { trails.colorOverLifetime = RecolorMinMaxGradient(trails.colorOverLifetime, ToGold); n++; }
                        if (MinMaxGradientHasPurple(trails.colorOverTrail)) { trails.colorOverTrail = RecolorMinMaxGradient(trails.colorOverTrail, ToGold); n++; }
                    }
                    var pr = ps.GetComponent<ParticleSystemRenderer>();
                    if (pr)
                    {
                        Material[] mats = pr.sharedMaterials;
                        bool changed = false;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            Material m = mats[i];
                            // Materials whose names contain "_taco_" are skipped, because the
                            // green and gold clones were already converted. Ramps are tested for
                            // purple before any material is cloned.
                            if (m && m.HasProperty("_RemapTex") && m.name.IndexOf("_taco_", StringComparison.Ordinal) < 0 && RampIsPurple(m.GetTexture("_RemapTex")))
                            {
                                mats[i] = GoldMaterial(m);
                                changed = true;
                                n++;
                            }
                        }
                        // Materials are assigned back only when a slot changed, so untouched
                        // renderers keep their arrays as they were.
                        if (changed) { pr.sharedMaterials = mats; }
                    }
                }
                foreach (TrailRenderer tr in Resources.FindObjectsOfTypeAll<TrailRenderer>())
                {
                    if (tr && PathLooksReaper(tr.transform) && GradientHasPurple(tr.colorGradient)) { tr.colorGradient = RecolorGradient(tr.colorGradient, ToGold); n++; }
                }
                foreach (LineRenderer lr in Resources.FindObjectsOfTypeAll<LineRenderer>())
                {
                    if (lr && PathLooksReaper(lr.transform) && GradientHasPurple(lr.colorGradient)) { lr.colorGradient = RecolorGradient(lr.colorGradient, ToGold); n++; }
                }
                // Lights under a reaper path: only PURPLE lights are touched.
                foreach (Light l in Resources.FindObjectsOfTypeAll<Light>())
                {
                    if (l && PathLooksReaper(l.transform) && IsPurple(l.color)) { l.color = ToGold(l.color); n++; }
                }
                // n counts every changed property, material slot, trail, line and light, not every
                // object.
                if (n > 0) { Plugin.Log.LogInfo("[green] turned " + n + " purple leftover(s) gold."); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[green] gold pass failed: " + e.Message); }
        }

        internal static bool PathLooksReaperPublic(Transform t) { return PathLooksReaper(t); }

        /// <summary>
        /// Walks from t up to the scene root and tests each name with a case-insensitive substring
        /// match. "Reap" also covers names such as "LilReap" and "Reaper".
        /// </summary>
        private static bool PathLooksReaper(Transform t)
        {
            while (t)
            {
                string n = t.name;
                if (n.IndexOf("Reap", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Harvester", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("SlashStorm", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("BigSlash", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("ChainStorm", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("SoulStorm", StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
                // A parent of null ends the loop, so a root with no match returns false.
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// There is no null check here; the only caller reaches it through RampIsPurple, which
        /// returns false for a null ramp.
        /// </summary>
        private static Texture GoldTexture(Texture src)
        {
            Texture cached;
            if (texCacheGold.TryGetValue(src, out cached)) { return cached; }
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            Texture2D readable = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color[] px = readable.GetPixels();
            // Unlike ShiftTexture, this changes only pixels that IsPurple accepts, so other
            // colours in the ramp stay as they were.
            for (int i = 0; i < px.Length; i++) { px[i] = IsPurple(px[i]) ? ToGold(px[i]) : px[i]; }
            readable.SetPixels(px);
            readable.Apply();
            readable.wrapMode = src.wrapMode;
            readable.filterMode = src.filterMode;
            readable.name = src.name + "_taco_green_leftover";
            texCacheGold[src] = readable;
            return readable;
        }

        /// <summary>
        /// This relies on the caller having checked for _RemapTex. Like GreenMaterial, it clones,
        /// so the shared original is left as it was.
        /// </summary>
        private static Material GoldMaterial(Material m)
        {
            Material cached;
            if (matCacheGold.TryGetValue(m, out cached)) { return cached; }
            Material inst = new Material(m);
            inst.name = m.name + "_taco_gold";
            inst.SetTexture("_RemapTex", GoldTexture(m.GetTexture("_RemapTex")));
            matCacheGold[m] = inst;
            return inst;
        }

        /// <summary>
        /// Returns a new Gradient with recoloured colour keys and the source's alpha keys and blend
        /// mode.
        /// </summary>
        internal static Gradient RecolorGradient(Gradient g, System.Func<Color, Color> f)
        {
            Gradient result = new Gradient();
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) { keys[i].color = f(keys[i].color); }
            result.SetKeys(keys, g.alphaKeys);
            result.mode = g.mode;
            return result;
        }

        internal static bool GradientHasPurple(Gradient g)
        {
            // A null gradient is treated as not purple, so MinMaxGradientHasPurple is safe to call
            // on unused gradient slots.
            if (g == null) { return false; }
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) { if (IsPurple(keys[i].color)) { return true; } }
            return false;
        }

        internal static bool MinMaxGradientHasPurple(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return IsPurple(g.color);
                case ParticleSystemGradientMode.TwoColors: return IsPurple(g.colorMin) || IsPurple(g.colorMax);
                case ParticleSystemGradientMode.Gradient:
                // RandomColor mode samples from the gradient field, so it is tested the same way
                // as Gradient mode.
                case ParticleSystemGradientMode.RandomColor: return GradientHasPurple(g.gradient);
                case ParticleSystemGradientMode.TwoGradients: return GradientHasPurple(g.gradientMin) || GradientHasPurple(g.gradientMax);
                default: return false;
            }
        }

        internal static ParticleSystem.MinMaxGradient RecolorMinMaxGradient(ParticleSystem.MinMaxGradient g, System.Func<Color, Color> f)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(f(g.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(f(g.colorMin), f(g.colorMax));
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    return new ParticleSystem.MinMaxGradient(RecolorGradient(g.gradient, f));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(RecolorGradient(g.gradientMin, f), RecolorGradient(g.gradientMax, f));
                // Any other mode is returned unchanged.
                default: return g;
            }
        }

        internal static void ApplyExecuteEffect()
        {
            // This runs once per process when the toggle is on. If the toggle is off, the flag is
            // not set, so a later call can still apply it.
            if (executeDone || !Plugin.ReaperGreenExecute.Value) { return; }
            // The flag is set before the try, so a load or recolour failure is not retried on the
            // next call.
            executeDone = true;
            try
            {
                GameObject effect = Addressables.LoadAssetAsync<GameObject>(
                    "RoR2/DLC4/LilReaper/AcoLilReapExecuteEffect.prefab").WaitForCompletion();
                if (!effect) { Plugin.Log.LogWarning("[green] execute effect prefab not found."); return; }
                // The "FakeDamageNumbers" particle system is left out of the recolour.
                RecolorHierarchy(effect, "FakeDamageNumbers");
                // The component is added only if it is missing, so the prefab never gets a second
                // copy.
                if (!effect.GetComponent<TacoReaperNumbers>()) { effect.AddComponent<TacoReaperNumbers>(); }
                Plugin.Log.LogInfo("[green] recolored the Reaper execute effect.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[green] execute recolor failed: " + e);
            }
        }
    }
}
