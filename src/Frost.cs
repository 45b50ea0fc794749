/*
 * Shared static state drives the frost effect for every wendigo at once, and Tick guards against
 * running more than once a frame however many wendigos call it. Tick picks the nearest active
 * wendigo whose SeesLocal passes, fills Gauge over a distance-scaled time or drains it, and
 * freezes the player and reports to that wendigo on reaching the top. It then updates a lazily
 * built screen overlay, with a procedural texture and a looping sound, and dims nearby lights. The
 * dictionary of original light intensities lets Release restore them once the last wendigo is
 * gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wendigo;

// ------------------------------------------------------------------------------------------------
// Frostbite. A gauge fills while a wendigo watches the local player. At the top it freezes you.
// ------------------------------------------------------------------------------------------------
internal static class Frost
{
    /// <summary>
    /// Held in 0..1 by the clamp in Tick, and pinned at 1 while frozen.
    /// </summary>
    internal static float Gauge;
    // Set on the bitten player's client: until then its gaze no longer fills the gauge.
    internal static float SpareUntil;
    /// <summary>
    /// Time.time at which the freeze ends; UnfreezeLocal sets it to 0.
    /// </summary>
    private static float frozenUntil;
    private static int lastFrame = -1;
    /// <summary>
    /// Latch that allows one freeze report per fill: it is cleared when Gauge falls below 0.9 or on
    /// unfreeze.
    /// </summary>
    private static bool reported;
    /// <summary>
    /// At -99, Time.time minus this always exceeds 15, so the next DimLights rescans.
    /// </summary>
    private static float lightsAt = -99f;
    private static Light[] lights;

    internal static void Tick(WendigoAI ai, float dt)
    {
        // The fill, drain and freeze run once a frame.
        if (Time.frameCount == lastFrame) return;
        lastFrame = Time.frameCount;

        var me = SemiFunc.PlayerAvatarLocal();
        var alive = U.Valid(me);
        var frozenNow = Time.time < frozenUntil;

        // The nearest watcher, so fill time can be scaled by distance. Resolved once here, used twice.
        WendigoAI near = null;
        float nearDist = 999f;
        // While frozen, spared or without a valid avatar, near stays null, so the gauge drains
        // instead of filling.
        if (alive && !frozenNow && Time.time >= SpareUntil)
        {
            var cam = Camera.main;
            var origin = cam ? cam.transform.position : me.transform.position + Vector3.up * 1.5f;
            foreach (var w in WendigoAI.All)
            {
                if (!w || !w.isActiveAndEnabled) continue;
                if (!w.SeesLocal(origin, Plugin.CfgFrostRange.Value, out var d)) continue;
                if (d < nearDist) { nearDist = d; near = w; }
            }
        }

        // Input is disabled in short bursts renewed each frame, so control returns soon after
        // frozenUntil passes.
        if (frozenNow)
        {
            Gauge = 1;
            if (PlayerController.instance) PlayerController.instance.InputDisable(0.15f);
        }
        else if (near)
        {
            var range = Plugin.CfgFrostRange.Value;
            // Example: range 20 and distance 11 give t = 9/18 = 0.5, a fill time halfway between
            // near and far; 2 units or closer uses the near time. The 0.1 floor keeps the divisor
            // positive when range is 2 or less.
            var t = Mathf.Clamp01((nearDist - 2f) / Mathf.Max(0.1f, range - 2f));
            // The config values are seconds from empty to full: a 4 s fill at dt 0.02 adds 0.005.
            Gauge += dt / Mathf.Lerp(Plugin.CfgFillNear.Value, Plugin.CfgFillFar.Value, t);
        }
        else Gauge -= dt / Plugin.CfgDecay.Value;

        if (!alive) Gauge = 0;
        Gauge = Mathf.Clamp01(Gauge);

        // The 0.999 threshold absorbs float error, and near must be set so the report goes to an
        // actual watcher.
        if (!frozenNow && alive && Gauge >= 0.999f && near && !reported)
        {
            reported = true;
            FreezeLocal(Plugin.CfgFreezeTime.Value);
            near.ReportFrozen(me);
        }
        if (Gauge < 0.9f) reported = false;

        // From half full the player is slowed, renewed each frame for 0.25 s.
        if (!frozenNow && alive && Gauge >= 0.5f && PlayerController.instance)
            PlayerController.instance.OverrideSpeed(Plugin.CfgSlow.Value, 0.25f, -1);

        Overlay(frozenNow);
        DimLights();
    }

    internal static void FreezeLocal(float time)
    {
        // Tick sees Time.time below this and keeps the gauge full and input off until it passes.
        frozenUntil = Time.time + time;
        Gauge = 1;
        if (PlayerController.instance) PlayerController.instance.InputDisable(0.2f);
    }

    internal static void UnfreezeLocal()
    {
        frozenUntil = 0;
        Gauge = 0;
        // Clearing the latch lets the next full gauge freeze again.
        reported = false;
        if (PlayerController.instance) PlayerController.instance.InputDisable(0);
    }

    // called when any wendigo leaves the game, so the lights always come back
    internal static void Release(WendigoAI ai)
    {
        // other wendigos may still be out there
        var anyLeft = false;
        foreach (var w in WendigoAI.All)
            if (w && w != ai && w.isActiveAndEnabled) anyLeft = true;
        // While any other active wendigo remains, lights stay dimmed and DimLights keeps managing
        // them.
        if (anyLeft) return;
        // Only lights still at the value set here are restored, so an intensity changed elsewhere
        // is kept.
        foreach (var kv in dimmed)
            if (kv.Key && Mathf.Abs(kv.Key.intensity - kv.Value.y) < 0.01f) kv.Key.intensity = kv.Value.x;
        dimmed.Clear();
        if (Time.time < frozenUntil) UnfreezeLocal();
        Gauge = 0;
        if (overlayGo) overlayGo.SetActive(false);
    }

    // Called when a level is cleared, so a Light found on the previous level is never reused.
    internal static void RefreshLights() => lightsAt = -99f;

    // ---- lights ---------------------------------------------------------------------------------
    private static readonly Dictionary<Light, Vector2> dimmed = new Dictionary<Light, Vector2>(); // x = original, y = what we set

    private static void DimLights()
    {
        var range = Plugin.CfgDimRange.Value;
        // A range of zero or less turns dimming off.
        if (range <= 0) return;

        // The scanned lights are kept and scanned again every 15 seconds.
        if (lights == null || Time.time - lightsAt > 15f)
        {
            lightsAt = Time.time;
            var list = new List<Light>();
            foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (!l || l.type == LightType.Directional) continue;
                // Directional lights and lights on players, grabbable objects or enemies are never
                // dimmed.
                if (l.GetComponentInParent<PlayerAvatar>() || l.GetComponentInParent<PhysGrabObject>() || l.GetComponentInParent<EnemyParent>()) continue;
                list.Add(l);
            }
            lights = list.ToArray();
        }

        var floor = Plugin.CfgDim.Value;

        foreach (var l in lights)
        {
            if (!l) continue;

            float factor = 1f;
            // The strongest dimming among wendigos in range wins; floor is the lowest fraction of
            // intensity allowed.
            foreach (var w in WendigoAI.All)
            {
                if (!w || !w.isActiveAndEnabled) continue;
                var d = Vector3.Distance(l.transform.position, w.Position);
                if (d < range) factor = Mathf.Min(factor, Mathf.Lerp(floor, 1f, U.Smooth(1.5f, range, d)));
            }

            // In the stored vector, x is the original intensity and y the value last set.
            var had = dimmed.TryGetValue(l, out var v);
            if (factor < 0.999f)
            {
                if (!had) v = new Vector2(l.intensity, -1f);
                else if (Mathf.Abs(l.intensity - v.y) > 0.01f) v.x = l.intensity;
                v.y = v.x * factor;
                l.intensity = v.y;
                dimmed[l] = v;
            }
            else if (had)
            {
                // Restore only if the light still holds the value set here.
                if (Mathf.Abs(l.intensity - v.y) < 0.01f) l.intensity = v.x;
                dimmed.Remove(l);
            }
        }
    }

    // ---- 2D overlay ---------------------------------------------------------------------------
    private static GameObject overlayGo;
    private static UnityEngine.UI.RawImage frostImg, tintImg;
    private static AudioSource frostSrc;

    private static void Overlay(bool frozen)
    {
        // The 1.3 power lags the overlay behind the gauge: 0.5 gives about 0.41.
        var target = frozen ? 1f : Mathf.Pow(Gauge, 1.3f);
        // Nothing is built until there is something to show.
        if (target <= 0.001f && !overlayGo) return;
        if (!overlayGo) Build();
        // Build leaves overlayGo null on failure, so it is tried again on the next tick that needs
        // it.
        if (!overlayGo) return;

        overlayGo.SetActive(target > 0.001f);

        // pale blue-white, only visibly edging in near the top
        frostImg.color = new Color(0.86f, 0.95f, 1f, 0.92f * target);
        // The tint stays light while filling, at most 0.12 alpha, and jumps to 0.28 once frozen.
        tintImg.color = new Color(0.75f, 0.9f, 1f, frozen ? 0.28f : 0.12f * target);

        if (frostSrc)
        {
            frostSrc.volume = 0.55f * target;
            if (target > 0.01f && !frostSrc.isPlaying) frostSrc.Play();
            if (target <= 0.01f && frostSrc.isPlaying) frostSrc.Stop();
        }
    }

    private static void Build()
    {
        try
        {
            overlayGo = new GameObject("Wendigo Frost Overlay");
            // Built once and kept across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(overlayGo);
            var canvas = overlayGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 40;

            // The tint is created first, so the frost image, a later sibling, draws on top of it.
            tintImg = Full("Tint", Texture2D.whiteTexture);
            frostImg = Full("Frost", FrostTexture());

            if (Sounds.Frost != null && Sounds.Frost.Sounds.Length > 0)
            {
                frostSrc = overlayGo.AddComponent<AudioSource>();
                frostSrc.clip = Sounds.Frost.Sounds[0];
                frostSrc.loop = true;
                // A spatialBlend of 0 plays the sound without position.
                frostSrc.spatialBlend = 0;
                frostSrc.volume = 0;
                frostSrc.playOnAwake = false;
                Snd.Route(frostSrc);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Frost overlay failed: " + e.Message); overlayGo = null; }
    }

    private static UnityEngine.UI.RawImage Full(string name, Texture tex)
    {
        var go = new GameObject(name);
        go.transform.SetParent(overlayGo.transform, false);
        var img = go.AddComponent<UnityEngine.UI.RawImage>();
        img.texture = tex;
        // The overlay never blocks clicks on UI beneath it.
        img.raycastTarget = false;
        var rt = img.rectTransform;
        // Anchors and offsets stretch the image over the whole screen.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return img;
    }

    // Frost thickening toward the edges, with streaks that grow in from the edges.
    private static Texture2D FrostTexture()
    {
        const int n = 512;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "Wendigo Frost", wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[n * n];
        // A fixed seed gives the same pattern every run.
        var rng = new System.Random(7);

        // where the first frost lands on each edge
        var seeds = new float[n * n];
        for (var s = 0; s < 260; s++)
        {
            // The value 0..4 picks the side: below 1 is row 0, below 2 column n-1, below 3 row
            // n-1, otherwise column 0.
            var edge = rng.NextDouble() * 4;
            float x = edge < 1 ? (float)rng.NextDouble() * n : edge < 2 ? n - 1 : edge < 3 ? (float)rng.NextDouble() * n : 0;
            float y = edge < 1 ? 0 : edge < 2 ? (float)rng.NextDouble() * n : edge < 3 ? n - 1 : (float)rng.NextDouble() * n;
            // Aim at the image center, so every seed grows inward from its edge.
            var d = Mathf.Atan2((n * 0.5f) - y, (n * 0.5f) - x) + (float)(rng.NextDouble() - 0.5) * 1.6f;
            // Streaks run 30 to 170 pixels, with starting strength 0.5 to 1.3.
            var len = 30 + (float)rng.NextDouble() * 140;
            var peak = 0.5f + (float)rng.NextDouble() * 0.8f;
            // Strength fades linearly to 0 at len, and Max keeps the stronger of overlapping
            // streaks.
            for (float t = 0; t < len; t += 0.7f)
            {
                var px = (int)(x + Mathf.Cos(d) * t);
                var py = (int)(y + Mathf.Sin(d) * t);
                if (px < 0 || py < 0 || px >= n || py >= n) break;
                seeds[py * n + px] = Mathf.Max(seeds[py * n + px], peak * (1f - t / len));
                // Past 10 pixels there is a 2% chance per step to bend by up to ±0.45 radians.
                if (t > 10 && rng.NextDouble() < 0.02) d += (float)(rng.NextDouble() - 0.5) * 0.9f;
            }
        }

        for (var py = 0; py < n; py++)
            for (var px = 0; px < n; px++)
            {
                var cy = py / (float)n - 0.5f;
                var cx = px / (float)n - 0.5f;
                // 0 at the center, 1 at the middle of each side and about 1.41 at the corners.
                var edge = Mathf.Sqrt(cy * cy + cx * cx) * 2;

                // value noise, three octaves
                var noise = Mathf.PerlinNoise(px * 0.02f, py * 0.02f) * 0.6f
                          + Mathf.PerlinNoise(px * 0.07f + 13, py * 0.07f) * 0.3f
                          + Mathf.PerlinNoise(px * 0.2f, py * 0.2f + 7) * 0.1f;

                // No cover inside 0.55; full cover only past 1.15, which the corners reach. The
                // middle of a side gets 0.75.
                var cover = Mathf.Clamp01((edge - 0.55f) / 0.6f);
                var a = Mathf.Clamp01(cover * cover * (0.5f + noise) + seeds[py * n + px] * cover * 1.2f);

                // pale, a little blue
                var b = (byte)(215 + 40 * noise);
                // Red sits 15 below green, and blue stays at full.
                pixels[py * n + px] = new Color32((byte)(b - 15), b, 255, (byte)(255 * a));
            }

        tex.SetPixels32(pixels);
        // Builds mipmaps and makes the texture no longer readable from the CPU.
        tex.Apply(true, true);
        return tex;
    }
}
