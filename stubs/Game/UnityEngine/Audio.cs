// Stand-in for Unity's audio (nothing plays here): AudioSource with its output group, and
// UnityEngine.Audio's AudioMixer, whose groups are declared by path ("Master/SFX") and found by
// FindMatchingGroups as in Unity: a group matches when the sub-path is a run of its path's names,
// so a group's children match with it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        [field: SerializeField] public AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        /// <summary>Declared by the host (or a test), parents before children.</summary>
        public List<AudioMixerGroup> groups = new();

        public AudioMixer() => Resources.Track(this);

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            string needle = "/" + (subPath ?? "").Trim('/') + "/";
            return groups.Where(g => g != null && ("/" + g.path + "/").Contains(needle, StringComparison.Ordinal)).ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        /// <summary>The group's path in its mixer, e.g. "Master/SFX"; its name is the last part.</summary>
        public string path;

        private AudioMixerGroup() => Resources.Track(this);

        public AudioMixerGroup(string path) : this()
        {
            this.path = path.Trim('/');
            name = this.path.Split('/').Last();
        }
    }
}
