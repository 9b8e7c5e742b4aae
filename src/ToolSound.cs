using UnityEngine;

namespace Drip;

/// <summary>
/// A looping sound on a tool that fades in while the tool works and out when it stops; the source
/// plays only while it is audible.
/// </summary>
public sealed class ToolSound
{
    public ToolSound(GameObject owner, AudioClip clip)
    {
        Source = owner.AddComponent<AudioSource>();
        Source.clip = clip;
        Source.loop = true;
        Source.playOnAwake = false;
        Source.volume = 0f;
    }

    public AudioSource Source { get; }

    /// <summary>Moves the volume toward volume while on, or toward silence, by rate per second.</summary>
    public void Update(bool on, float volume, float rate, float dt)
    {
        Source.volume = Mathf.MoveTowards(Source.volume, on ? volume : 0f, rate * dt);
        if (Source.volume > 0f && !Source.isPlaying) Source.Play();
        else if (Source.volume <= 0f && Source.isPlaying) Source.Stop();
    }
}
