using System;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Wendigo;

/// <summary>
/// Sounds from the plug-in's embedded clips. Every call does nothing for a null sound or source.
/// </summary>
internal static class Snd
{
    /// The game's Sound holding the named clips (embedded as Wendigo.Sounds.&lt;name&gt;.wav).
    internal static Sound Make(string name, float volume, float spatialBlend, float pitchRandom, params string[] clips)
    {
        var sound = new Sound { Volume = volume, SpatialBlend = spatialBlend, PitchRandom = pitchRandom, Sounds = new AudioClip[clips.Length] };
        for (var i = 0; i < clips.Length; i++) sound.Sounds[i] = Clip(name + " " + clips[i], Resource.Embedded("Wendigo.Sounds." + clips[i] + ".wav"));
        return sound;
    }

    /// A 16-bit PCM WAV file read into a clip.
    private static AudioClip Clip(string name, byte[] wav)
    {
        int channels = BitConverter.ToInt16(wav, 22), rate = BitConverter.ToInt32(wav, 24), at = 12;
        while (at + 8 <= wav.Length && (wav[at] != 'd' || wav[at + 1] != 'a' || wav[at + 2] != 't' || wav[at + 3] != 'a'))
            at += 8 + BitConverter.ToInt32(wav, at + 4);
        if (at + 8 > wav.Length) throw new FormatException("No sample data in " + name);
        var samples = new float[Math.Min(BitConverter.ToInt32(wav, at + 4), wav.Length - at - 8) / 2];
        for (var i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(wav, at + 8 + i * 2) / 32768f;
        var clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// A looping 3D source on a new child.
    internal static AudioSource Source(Transform parent, string name, float minDistance, float maxDistance)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var src = go.AddComponent<AudioSource>();
        src.loop = true;
        src.playOnAwake = false;
        src.spatialBlend = 1f;
        src.volume = 0f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = minDistance;
        src.maxDistance = maxDistance;
        return src;
    }

    /// A loop sound that plays through the source.
    internal static Sound Loop(Sound sound, AudioSource source, float volume)
    {
        if (sound == null || !source || sound.Sounds.Length == 0) return null;
        source.clip = sound.Sounds[0];
        return new Sound { Sounds = sound.Sounds, Volume = volume, SpatialBlend = sound.SpatialBlend, Source = source };
    }

    /// Fades the loop in (over fadeIn seconds) while playing and out (over fadeOut) while not.
    internal static void PlayLoop(Sound loop, bool playing, float fadeIn, float fadeOut, float pitch, float volume = 1f)
    {
        if (loop == null || !loop.Source) return;
        var src = loop.Source;
        var goal = playing ? loop.Volume * volume : 0f;
        src.volume = Mathf.MoveTowards(src.volume, goal, loop.Volume * Time.deltaTime / Mathf.Max(0.01f, playing ? fadeIn : fadeOut));
        src.pitch = pitch;
        if (src.volume > 0f && !src.isPlaying) src.Play();
        else if (src.volume <= 0f && src.isPlaying) src.Stop();
    }

    /// Plays the sound once at the position, on a short-lived object.
    internal static void Play(Sound sound, Vector3 position, float volume, float pitch)
    {
        if (sound == null || sound.Sounds.Length == 0) return;
        var go = new GameObject("Wendigo Sound");
        go.transform.position = position;
        var src = go.AddComponent<AudioSource>();
        src.clip = sound.Sounds[Random.Range(0, sound.Sounds.Length)];
        src.volume = sound.Volume * volume;
        src.pitch = pitch * (1f + Random.Range(-sound.PitchRandom, sound.PitchRandom));
        src.spatialBlend = sound.SpatialBlend;
        Route(src);
        src.Play();
        Object.Destroy(go, src.clip.length / Mathf.Max(0.1f, src.pitch) + 0.1f);
    }

    /// Sends the source through the game's sound-effects mixer group.
    internal static void Route(AudioSource source)
    {
        if (source && GameDirector.instance) source.outputAudioMixerGroup = GameDirector.instance.SoundEffects;
    }
}
