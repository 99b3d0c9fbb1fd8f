using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IsometricView;

// Thins fog and fog-like particles while the isometric camera is active, scaled by the
// camera's distance from the player, and hides rain that falls under covered rooms.
// Valheim fog is world state rather than camera state, so restore it exactly whenever the
// overlay yields control.
sealed class IsometricFog {
  /// <summary>
  /// The fog factor runs from NearDensity at 16 units of camera distance to FarDensity at 65 or
  /// more; at 40.5 units it is halfway, 0.1025.
  /// </summary>
  const float NearDensity = 0.16f, FarDensity = 0.045f,
              ParticleAlpha = 0.12f;
  // Particle systems above these counts are left unmodified.
  const int MaxScopedParticles = 4096,
            MaxRainParticles = 16384;
  static readonly AccessTools.FieldRef<EnvMan, GameObject> EnvObject = AccessTools.FieldRefAccess<EnvMan, GameObject>("m_currentEnvObject");
  static readonly AccessTools.FieldRef<EnvMan, GameObject[]> EnvParticles = AccessTools.FieldRefAccess<EnvMan, GameObject[]>("m_currentPSystems");
  readonly HashSet<ParticleSystemRenderer> emitters = new();
  readonly HashSet<ParticleSystemRenderer> rainEmitters = new();
  readonly List<ParticleSystemRenderer> search = new();
  readonly Dictionary<ParticleSystem, ParticleSystem.Particle[]> originals = new();
  readonly List<ParticleSystem> expired = new();
  readonly List<(ParticleSystem system, int count, bool scaled)> leased = new();
  ParticleSystem.Particle[] particles = new ParticleSystem.Particle[MaxScopedParticles];
  readonly RainRoofCoverage roofs = new();
  float nextSearch;
  GameObject environment;
  GameObject[] environmentParticles;
  bool applied;
  float density, end;

  internal void Apply(Camera camera, Player player, RoomCutawayController room, float roofRadius) {
    // A second call before Restore returns at once, so the saved fog values are never overwritten
    // with already thinned ones.
    if (applied) return;
    float distance = Vector3.Distance(camera.transform.position, player.GetCenterPoint()),
          densityScale = Mathf.Lerp(NearDensity, FarDensity,
                               Mathf.InverseLerp(16f, 65f, distance));
    density = RenderSettings.fogDensity;
    end = RenderSettings.fogEndDistance;
    applied = true;
    if (RenderSettings.fogMode == FogMode.Linear) {
      float start = RenderSettings.fogStartDistance;
      // Dividing the fog range by the factor pushes the end out: start 0, end 100 and a factor of
      // 0.16 give an end of 625.
      RenderSettings.fogEndDistance = start + (end - start) / densityScale;
    } else RenderSettings.fogDensity = density * densityScale;
    // The particle alpha scale falls from 0.12 near the player to 0.048 far away.
    ApplyParticles(Mathf.Lerp(ParticleAlpha, ParticleAlpha * 0.4f,
                              Mathf.InverseLerp(16f, 65f, distance)),
                   camera, player, room, roofRadius);
  }

  // Scene scans are costly, so rescan only when the environment object or its particle
  // array changes, or about once a second; filtering runs on the cached sets every call.
  void ApplyParticles(float alphaScale, Camera camera, Player player,
                      RoomCutawayController room, float roofRadius) {
    var currentEnvironment = EnvMan.instance;
    GameObject currentEnvObject = currentEnvironment ? EnvObject(currentEnvironment) : null;
    GameObject[] currentParticles = currentEnvironment ?
      EnvParticles(currentEnvironment) : null;
    if (Time.unscaledTime >= nextSearch || environment != currentEnvObject ||
        environmentParticles != currentParticles) {
      nextSearch = Time.unscaledTime + 1f;
      environment = currentEnvObject;
      environmentParticles = currentParticles;
      emitters.Clear();
      rainEmitters.Clear();
      expired.Clear();
      // Prune destroyed or inactive systems during each cached-search refresh.
      foreach (var key in originals.Keys)
        if (!key || !key.gameObject.activeInHierarchy) expired.Add(key);
      foreach (var key in expired) originals.Remove(key);
      foreach (var emitter in UnityEngine.Object.FindObjectsByType<DistantFogEmitter>(
                 FindObjectsSortMode.None))
        Collect(emitter.gameObject, requireFogName: false);
      foreach (var emitter in UnityEngine.Object.FindObjectsByType<MistEmitter>(
                 FindObjectsSortMode.None))
        Collect(emitter.gameObject, requireFogName: false);
      // The environment object's fog-named children cover volume emitters outside
      // DistantFogEmitter/MistEmitter.
      if (environment) Collect(environment, requireFogName: true);
      if (environmentParticles != null) foreach (var particleObject in environmentParticles)
        CollectRain(particleObject);
      CollectRain(environment);
      // Also catch particle emitters outside those roots that share fog/mist or rain names.
      foreach (var candidate in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(
                 FindObjectsSortMode.None)) {
        Material material = candidate.sharedMaterial;
        if (RainRenderer(candidate)) rainEmitters.Add(candidate);
        else if (FogName(candidate.name) ||
            (material && (FogName(material.name) ||
                          material.shader && FogName(material.shader.name))))
          emitters.Add(candidate);
      }
      // Rain emitters are handled only by the rain path.
      emitters.ExceptWith(rainEmitters);
    }
    foreach (var renderer in emitters) FilterParticles(renderer, alphaScale, false);
    if (rainEmitters.Count == 0) return;
    // Roof coverage is rebuilt for this camera before any drop is tested.
    roofs.Begin(camera, player, room, roofRadius);
    // Rain gets an alpha scale of 0, so every hidden drop becomes fully transparent.
    foreach (var renderer in rainEmitters) FilterParticles(renderer, 0f, true);
  }

  void FilterParticles(ParticleSystemRenderer renderer, float alphaScale, bool rain) {
    if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
        renderer.forceRenderingOff) return;
    ParticleSystem system = renderer.GetComponent<ParticleSystem>();
    int limit = rain ? MaxRainParticles : MaxScopedParticles;
    if (!system || system.particleCount == 0 || system.particleCount > limit) return;
    // The shared buffer only grows, in powers of two: 5000 particles give 8192 slots.
    if (system.particleCount > particles.Length)
      Array.Resize(ref particles, Mathf.NextPowerOfTwo(system.particleCount));
    int count = system.GetParticles(particles);
    if (!originals.TryGetValue(system, out var saved) || saved.Length < count) {
      saved = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(count)];
      originals[system] = saved;
    }
    // Resolve the particle positions' simulation space to world coordinates.
    var main = system.main;
    // World simulation space maps to no transform, so the identity matrix leaves positions
    // unchanged.
    Transform simulationTransform = main.simulationSpace switch {
      ParticleSystemSimulationSpace.Local => system.transform,
      ParticleSystemSimulationSpace.Custom => main.customSimulationSpace,
      _ => null
    };
    Matrix4x4 toWorld = simulationTransform ? simulationTransform.localToWorldMatrix
                                            : Matrix4x4.identity;
    // Stretched rain also checks both ends of its velocity streak.
    bool checkStreak = rain && roofs.HasProjectedInterior &&
                       renderer.renderMode == ParticleSystemRenderMode.Stretch;
    float stretch = checkStreak ? Mathf.Abs(renderer.lengthScale) : 0f,
          velocityStretch = checkStreak ? Mathf.Abs(renderer.velocityScale) : 0f;
    bool changed = false;
    for (int i = 0; i < count; ++i) {
      // Every particle is snapshotted, changed or not, so saved indices line up with what Restore
      // reads back.
      saved[i] = particles[i];
      if (rain && !HideRain(particles[i], toWorld, checkStreak, stretch, velocityStretch))
        continue;
      changed = true;
      var color = (Color32)particles[i].startColor;
      // An alpha of 200 scaled by 0.12 becomes 24.
      color.a = (byte)Mathf.RoundToInt(color.a * alphaScale);
      particles[i].startColor = color;
      // Hidden rain also collapses to zero size.
      if (rain) particles[i].startSize3D = Vector3.zero;
    }
    // Systems with no changed particle are not leased, so Restore never rewrites them.
    if (!changed) return;
    leased.Add((system, count, rain));
    system.SetParticles(particles, count);
  }

  // Hide a drop when its anchor is covered, or for stretched rain when either end of its
  // velocity streak lies in a covered room.
  bool HideRain(ParticleSystem.Particle particle, Matrix4x4 toWorld, bool checkStreak,
               float lengthScale, float velocityScale) {
    Vector3 worldAnchor = toWorld.MultiplyPoint3x4(particle.position);
    if (roofs.CoversRoomInView(worldAnchor) || roofs.Covers(worldAnchor)) return true;
    if (!checkStreak) return false;
    Vector3 velocity = toWorld.MultiplyVector(particle.totalVelocity);
    float speed = velocity.magnitude;
    // A near-still drop has no streak, and this also keeps the division below finite.
    if (speed < 0.001f) return false;
    // The streak reaches at most 6 units each way: length scale 2, size 0.5, velocity scale 0.1
    // and speed 20 give 1 + 2 = 3 units.
    Vector3 tailOffset = velocity * (Mathf.Min(
      6f,
      lengthScale * particle.startSize + velocityScale * speed) / speed);
    return roofs.CoversRoomInView(worldAnchor - tailOffset) ||
      roofs.CoversRoomInView(worldAnchor + tailOffset);
  }

  void CollectRain(GameObject scope) {
    // Search inclusive descendants; a renderer counts as rain when it or an ancestor within
    // the scope has a rain name.
    if (!scope) return;
    search.Clear();
    scope.GetComponentsInChildren(false, search);
    foreach (var renderer in search) {
      if (!renderer) continue;
      if (RainRenderer(renderer)) { rainEmitters.Add(renderer); continue; }
      // The walk starts at the parent because the renderer itself was just tested, and stops once
      // it leaves the scope; the scope's own name still counts.
      for (Transform current = renderer.transform.parent; current && current.IsChildOf(scope.transform);
           current = current.parent) {
        if (!RainName(current.name)) continue;
        rainEmitters.Add(renderer);
        break;
      }
    }
  }

  static bool RainRenderer(ParticleSystemRenderer renderer) {
    Material material = renderer.sharedMaterial;
    return RainName(renderer.name) || (material && (RainName(material.name) ||
      material.shader && RainName(material.shader.name)));
  }

  // Match "rain" at a word/identifier boundary or as part of heavy, light or storm rain,
  // never inside "rainbow".
  static bool RainName(string name) {
    // Only the first "rain" is tested. "Terrain" fails because a letter precedes it, while
    // "HeavyRain" passes through the heavyrain rule. Any "rainbow" rejects the whole name.
    int index = name.IndexOf("rain", StringComparison.OrdinalIgnoreCase);
    if (index < 0 || name.IndexOf("rainbow", StringComparison.OrdinalIgnoreCase) >= 0) return false;
    return index == 0 || !char.IsLetterOrDigit(name[index - 1]) ||
           name.IndexOf("heavyrain", StringComparison.OrdinalIgnoreCase) >= 0 ||
           name.IndexOf("lightrain", StringComparison.OrdinalIgnoreCase) >= 0 ||
           name.IndexOf("stormrain", StringComparison.OrdinalIgnoreCase) >= 0;
  }

  // Do not let a biome named "Mistlands" classify as "Mist".
  static bool FogName(string name) => name.IndexOf("fog", StringComparison.OrdinalIgnoreCase) >= 0 ||
    name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0 &&
    name.IndexOf("mistlands", StringComparison.OrdinalIgnoreCase) < 0;

  void Collect(GameObject scope, bool requireFogName) {
    search.Clear();
    scope.GetComponentsInChildren(false, search);
    foreach (var candidate in search) {
      if (!candidate) continue;
      // The walk includes the candidate itself, so without a fog-name requirement every renderer
      // is added on the first step.
      for (Transform current = candidate.transform; current && current.IsChildOf(scope.transform);
           current = current.parent) {
        if (requireFogName && !FogName(current.name)) continue;
        emitters.Add(candidate);
        break;
      }
    }
  }

  internal void Restore() {
    if (!applied) return;
    // Both fog values are restored whatever the fog mode, since Apply changed only one of them.
    RenderSettings.fogDensity = density;
    RenderSettings.fogEndDistance = end;
    // Restore only particles whose random seed still matches the snapshot, and skip
    // destroyed systems.
    foreach (var entry in leased) {
      // A system that outgrew the buffer is skipped rather than read back truncated.
      if (!entry.system || entry.system.particleCount > particles.Length) continue;
      int count = entry.system.GetParticles(particles);
      var saved = originals[entry.system];
      // Indices shift when particles die or spawn, so a matching seed shows that the slot still
      // holds the snapshot's particle.
      for (int i = 0; i < Mathf.Min(count, entry.count); ++i) {
        if (particles[i].randomSeed != saved[i].randomSeed) continue;
        particles[i].startColor = saved[i].startColor;
        // Only rain had its size collapsed.
        if (entry.scaled) particles[i].startSize3D = saved[i].startSize3D;
      }
      entry.system.SetParticles(particles, count);
    }
    leased.Clear();
    applied = false;
  }

  internal void ClearRainCoverage() => roofs.Clear();
}
