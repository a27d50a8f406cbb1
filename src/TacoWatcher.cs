/*
 * Two persistent helper objects, each created once and kept across scene loads. TacoWatcher, while
 * its mode is nonzero, rescans the scene every 0.1 s of unscaled time, testing renderers, particle
 * colours, material ramps and shader colours with GreenRecolor's purple checks, and logs each
 * distinct description once plus a heartbeat every 3 s. TacoTicker calls
 * GreenRecolor.ApplyReaperMaterials and GoldPurpleLeftovers every 3 s while a run exists.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenneTo {
  // Diagnostics for purple visuals. Logs active renderers and lights together with the
  // shader colour properties, ramps and particle gradients that look purple.
  //   mode 1 - log only what has purple on it
  //   mode 2 - log every active renderer
  //   mode 0 - off
  internal class TacoWatcher : MonoBehaviour {
    private static TacoWatcher instance;
    private int mode;
    private float nextScan;
    private float nextBeat;
    /// <summary>
    /// Log lines already written; an entry is logged again only if its text changes. Cleared by
    /// SetMode so a new mode starts fresh.
    /// </summary>
    private readonly HashSet<string> seen = new HashSet<string>();

    /// <summary>
    /// Creates the watcher on first use. Any nonzero mode other than 1 logs every active renderer
    /// like mode 2, and a nonzero mode scans at once instead of waiting for Update.
    /// </summary>
    internal static void SetMode(int mode) {
      if (instance == null) {
        var go = new GameObject("TacoWatcher");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<TacoWatcher>();
      }
      instance.mode = mode;
      instance.seen.Clear();
      Plugin.Log.LogInfo("[purple] mode " + mode + (mode == 0 ? " (off)" : ""));
      if (mode != 0) instance.Scan();
    }

    /// <summary>
    /// Builds the full hierarchy path from the root, e.g. Root/Body/Fx.
    /// </summary>
    static string PathOf(Transform t) {
      string s = t.name;
      while (t.parent) { t = t.parent; s = t.name + "/" + s; }
      return s;
    }

    static string Col(Color c) { return "(" + c.r.ToString("0.00") + "," + c.g.ToString("0.00") + "," + c.b.ToString("0.00") + ")"; }

    private void Update() {
      if (mode == 0) return;
      if (Time.unscaledTime < nextScan) return;
      nextScan = Time.unscaledTime + 0.1f;
      Scan();
    }

    private void Scan() {
      try {
        int renderers = 0, matched = 0, playingSystems = 0;
        foreach (var r in FindObjectsOfType<Renderer>()) {
          if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
          renderers++;
          var pcomp = r.GetComponent<ParticleSystem>();
          // Particle systems that are not playing are counted as renderers but not examined.
          if (pcomp && !pcomp.isPlaying) continue;
          if (pcomp) playingSystems++;
          bool hasPurple = false;
          string info = "";
          if (pcomp) {
            var start = pcomp.main.startColor;
            Color c = start.mode == ParticleSystemGradientMode.TwoColors ? start.colorMax : start.color;
            info += "startColor=" + Col(c) + " ";
            if (GreenRecolor.MinMaxGradientHasPurple(start)) { hasPurple = true; info += "{startPurple}"; }
            if (pcomp.colorOverLifetime.enabled) {
              if (GreenRecolor.MinMaxGradientHasPurple(pcomp.colorOverLifetime.color)) { hasPurple = true; info += "{colorOverLifetimePurple}"; }
            }
            if (pcomp.trails.enabled) {
              if (GreenRecolor.MinMaxGradientHasPurple(pcomp.trails.colorOverLifetime) || GreenRecolor.MinMaxGradientHasPurple(pcomp.trails.colorOverTrail)) { hasPurple = true; info += "{trailsPurple}"; }
            }
            int pc = pcomp.particleCount;
            if (pc > 0) {
              // Samples at most 16 live particles and stops at the first purple one.
              var particles = new ParticleSystem.Particle[Mathf.Min(pc, 16)];
              int got = pcomp.GetParticles(particles);
              for (int i = 0; i < got; i++) {
                Color liveColor = particles[i].GetCurrentColor(pcomp);
                if (GreenRecolor.IsPurple(liveColor)) { hasPurple = true; info += "{liveParticle=" + Col(liveColor) + "}"; break; }
              }
            }
          }
          var trail = r as TrailRenderer;
          if (trail != null && GreenRecolor.GradientHasPurple(trail.colorGradient)) { hasPurple = true; info += "{trailRendererPurple}"; }
          var line = r as LineRenderer;
          if (line != null && GreenRecolor.GradientHasPurple(line.colorGradient)) { hasPurple = true; info += "{lineRendererPurple}"; }
          foreach (var m in r.sharedMaterials) {
            if (!m || !m.shader) continue;
            info += m.name;
            if (m.HasProperty("_RemapTex") && m.GetTexture("_RemapTex")) {
              string ramp = m.GetTexture("_RemapTex").name;
              info += "(ramp " + ramp + ")";
              if (GreenRecolor.RampIsPurple(m.GetTexture("_RemapTex"))) { hasPurple = true; info += "{rampPurple}"; }
              // Where PathLooksReaperPublic accepts the renderer's path, a ramp without
              // _taco_green in its name is flagged even if its colours don't test purple.
              if (GreenRecolor.PathLooksReaperPublic(r.transform) && ramp.IndexOf("_taco_green", StringComparison.Ordinal) < 0) {
                hasPurple = true; info += "{UNCONVERTED}";
              }
              // Ramp names with these words mark the renderer without adding a tag to info.
              if (ramp.IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  ramp.IndexOf("Acolyte", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  ramp.IndexOf("Purple", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  ramp.IndexOf("Nullifier", StringComparison.OrdinalIgnoreCase) >= 0) hasPurple = true;
            }
            // Checks every colour property the shader declares, reading the material's current
            // value.
            int props = m.shader.GetPropertyCount();
            for (int p = 0; p < props; p++) {
              if (m.shader.GetPropertyType(p) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
              string pn = m.shader.GetPropertyName(p);
              Color c = m.GetColor(pn);
              if (GreenRecolor.IsPurple(c)) { hasPurple = true; info += "[" + pn + "=" + Col(c) + "]"; }
            }
            info += " ";
          }
          // In mode 1 only renderers with a purple hit are logged; in other modes all are, and
          // matched counts every logged one.
          if (mode == 1 && !hasPurple) continue;
          matched++;
          string entry = PathOf(r.transform) + " | " + r.GetType().Name + " | " + info;
          if (seen.Add(entry)) Plugin.Log.LogInfo("[purple] " + entry);
        }
        // Lights are logged only when purple, in any mode, and are left out of the heartbeat
        // counts.
        foreach (var l in FindObjectsOfType<Light>()) {
          if (!l || !l.enabled || !l.gameObject.activeInHierarchy) continue;
          if (!GreenRecolor.IsPurple(l.color)) continue;
          string entry = PathOf(l.transform) + " | Light | color=" + Col(l.color);
          if (seen.Add(entry)) Plugin.Log.LogInfo("[purple] " + entry);
        }
        if (Time.unscaledTime >= nextBeat) {
          nextBeat = Time.unscaledTime + 3f;
          Plugin.Log.LogInfo("[purple] heartbeat: renderers=" + renderers
            + " playingParticleSystems=" + playingSystems + " matched=" + matched + " unique=" + seen.Count);
        }
      } catch (Exception e) {
        Plugin.Log.LogError("[purple] scan failed: " + e);
        // A failed scan turns the watcher off so the error is not repeated every 0.1 s.
        mode = 0;
      }
    }
  }

  internal class TacoTicker : MonoBehaviour {
    private static TacoTicker instance;
    private float next;

    /// <summary>
    /// Only the first call creates the persistent ticker object; later calls return at once.
    /// </summary>
    internal static void Ensure() {
      if (instance != null) return;
      var go = new GameObject("TacoTicker");
      DontDestroyOnLoad(go);
      instance = go.AddComponent<TacoTicker>();
    }

    private void Update() {
      if (Time.unscaledTime < next) return;
      // The 3 s timer advances even outside a run, so the first call after a run starts can come
      // up to 3 s late.
      next = Time.unscaledTime + 3f;
      if (!Run.instance) return;
      GreenRecolor.ApplyReaperMaterials();
      GreenRecolor.GoldPurpleLeftovers();
    }
  }
}
