/*
 * Gives this object's FakeDamageNumbers particle system one copy per threshold listed in
 * ReaperExecuteNumbers, each tinted along a dark-to-bright green ramp with the last one gold, and
 * stores the threshold in the particles' custom data. Build runs once, on the first OnEnable, and
 * every enable then clears and restarts all the systems.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace RenneTo {
  internal class TacoReaperNumbers : MonoBehaviour {
    private readonly List<ParticleSystem> systems = new List<ParticleSystem>();
    /// <summary>
    /// Set at the start of Build, so a missing child or empty threshold list is not retried on
    /// later enables.
    /// </summary>
    private bool built;

    private void Build() {
      built = true;
      var source = transform.Find("FakeDamageNumbers");
      if (!source) return;
      var baseSystem = source.GetComponent<ParticleSystem>();
      if (!baseSystem) return;
      var thresholds = new List<float>();
      foreach (var part in Plugin.ReaperExecuteNumbers.Value.Split(',')) {
        // Entries that don't parse are skipped; with none left, nothing is built and the original
        // system is untouched.
        if (float.TryParse(part.Trim(), out var threshold)) thresholds.Add(threshold);
      }
      if (thresholds.Count == 0) return;
      // Reuses the original colour-over-lifetime alpha keys when a gradient exists, otherwise
      // stays fully opaque.
      var fade = baseSystem.colorOverLifetime.color.gradient == null
        ? new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) }
        : baseSystem.colorOverLifetime.color.gradient.alphaKeys;
      Color darkGreen = new Color(0.05f, 0.32f, 0.08f, 1f);
      Color brightGreen = new Color(0.72f, 1f, 0.66f, 1f);
      for (int i = 0; i < thresholds.Count; i++) {
        // Spreads the tint evenly: three thresholds give 0, 0.5 and 1, with the third replaced by
        // gold; a single threshold takes the midpoint 0.5 and stays green.
        float amount = thresholds.Count > 1 ? (float)i / (thresholds.Count - 1) : 0.5f;
        Color fill = Color.Lerp(darkGreen, brightGreen, amount);
        if (thresholds.Count > 1 && i == thresholds.Count - 1) {
          fill = new Color(1f, 0.82f, 0.28f, 1f);
        }
        // The first threshold reuses and recolours the original system; the others are clones of
        // the source object parented under this one.
        var system = i == 0 ? baseSystem : Instantiate(source.gameObject, transform).GetComponent<ParticleSystem>();
        system.gameObject.name = "FakeDamageNumbers_taco" + i;
        var main = system.main;
        main.startColor = new ParticleSystem.MinMaxGradient(fill);
        var outlineColor = new Gradient();
        outlineColor.SetKeys(new[] {
          new GradientColorKey(Color.Lerp(fill, Color.white, 0.5f), 0.04f),
          new GradientColorKey(fill, 0.05f),
          new GradientColorKey(fill * 0.45f, 1f)
        }, fade);
        var over = system.colorOverLifetime;
        over.color = new ParticleSystem.MinMaxGradient(outlineColor);
        // Stores the threshold as a constant in component 2 of the Custom1 custom data stream.
        system.customData.SetVector(ParticleSystemCustomData.Custom1, 2, new ParticleSystem.MinMaxCurve(thresholds[i]));
        systems.Add(system);
      }
    }

    private void OnEnable() {
      if (!built) Build();
      foreach (var system in systems) {
        if (!system) continue;
        // Clearing before playing drops particles left over from the previous activation.
        system.Clear(true);
        system.Play(true);
      }
    }
  }
}
