// Stand-in for Unity's physics, navigation, sound, clip loading and the rendering components the
// plug-in touches (UnityEngine, UnityEngine.AI, UnityEngine.Audio, UnityEngine.Networking,
// UnityEngine.UI). Colliders are boxes placed by the level; the navmesh is a flat open floor at
// height 0; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
    }

    public class Collider : Behaviour { }

    /// <summary>A box on the collider's layer, axis-aligned, of this size around its position.</summary>
    public class BoxCollider : Collider
    {
        internal static readonly List<BoxCollider> all = new List<BoxCollider>();
        public Vector3 size = new Vector3(1f, 1f, 1f);

        public BoxCollider() => all.Add(this);
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);
        }

        // The nearest box on a layer of the mask that the ray enters within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit { distance = float.MaxValue };
            Vector3 dir = direction.normalized;
            BoxCollider.all.RemoveAll(b => b == null);
            foreach (var box in BoxCollider.all)
            {
                // Only the layer mask filters; disabled colliders and inactive objects still
                // count, which Unity skips.
                if ((layerMask & (1 << box.gameObject.layer)) == 0)
                    continue;
                Vector3 min = box.transform.position - box.size / 2f, max = box.transform.position + box.size / 2f;
                // A ray whose origin is inside a box hits it at distance 0 here, unlike Unity,
                // where a collider containing the origin is not detected.
                float near = 0f, far = maxDistance;
                for (int a = 0; a < 3 && near <= far; a++)
                {
                    if (Math.Abs(dir[a]) < 1e-8f)
                    {
                        if (origin[a] < min[a] || origin[a] > max[a])
                            near = float.MaxValue;
                        continue;
                    }
                    float t1 = (min[a] - origin[a]) / dir[a], t2 = (max[a] - origin[a]) / dir[a];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far && near < hitInfo.distance)
                    hitInfo.distance = near;
            }
            return hitInfo.distance <= maxDistance;
        }
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
    }

    public class Light : Behaviour
    {
        public float range = 10f;
        public float intensity = 1f;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) => bools[name] = value;
    }

    public class Renderer : Behaviour { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshRenderer : Renderer { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class RectTransform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public float length { get; internal set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    /// <summary>Keeps the clock of what it plays; nothing is heard.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        private float startedAt = -1f, oneShotUntil = -1f;

        public void Play() => startedAt = Time.time;
        public void Stop() => startedAt = oneShotUntil = -1f;
        public void PlayOneShot(AudioClip c, float volumeScale) => oneShotUntil = Math.Max(oneShotUntil, Time.time + c.length);

        public float time
        {
            // The clock ignores pitch; in Unity a source at pitch 2 moves through its clip twice
            // as fast.
            get => startedAt < 0f || clip == null ? 0f : loop ? (Time.time - startedAt) % clip.length : Math.Min(Time.time - startedAt, clip.length);
            set => startedAt = Time.time - value;
        }

        public bool isPlaying => Time.time < oneShotUntil || (startedAt >= 0f && clip != null && (loop || Time.time - startedAt < clip.length));
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;
        /// <summary>
        /// A plain object of its own, unlike Unity, where this is the game object's RectTransform
        /// component.
        /// </summary>
        public RectTransform rectTransform { get; } = new RectTransform();
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        // The floor under the point, if it lies within maxDistance of it.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return Math.Abs(sourcePosition.y) <= maxDistance;
        }

        // The straight line; it reaches only a target on the floor.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = Math.Abs(targetPosition.y) < 0.5f ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
    }

    /// <summary>Walks its transform straight to its destination at speed, each frame.</summary>
    public class NavMeshAgent : MonoBehaviour
    {
        public float speed = 3.5f;
        private Vector3? destination;

        /// <summary>
        /// Always true here; Unity reports false for an agent not placed on a navmesh.
        /// </summary>
        public bool isOnNavMesh => true;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            destination = null;
            return true;
        }

        public void ResetPath() => destination = null;

        // The destination is the floor under the target.
        public bool SetDestination(Vector3 target)
        {
            destination = new Vector3(target.x, 0f, target.z);
            return true;
        }

        private void Update()
        {
            // Full speed from the first frame and no turning toward the destination, unlike Unity,
            // which accelerates the agent and by default rotates it along its path.
            if (destination.HasValue)
                transform.position = Vector3.MoveTowards(transform.position, destination.Value, speed * Time.deltaTime);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>Loads an audio clip from a file URI; an Ogg Vorbis file's length comes from its headers.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string uri;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // The whole file is read before SendWebRequest returns and the operation is already
            // done, where Unity finishes the request over later frames.
            try
            {
                clip = ReadOggVorbis(File.ReadAllBytes(new Uri(uri).LocalPath));
                clip.name = Path.GetFileNameWithoutExtension(uri);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = e is IOException ? Result.ConnectionError : Result.DataProcessingError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        // The rate is in the identification header on the first page; the length is the last
        // page's granule position (samples) over the rate.
        private static AudioClip ReadOggVorbis(byte[] d)
        {
            int p = d.Length > 27 ? 27 + d[26] : 0;
            if (p == 0 || d.Length < p + 16 || Encoding.ASCII.GetString(d, 0, 4) != "OggS" || d[p] != 1 || Encoding.ASCII.GetString(d, p + 1, 6) != "vorbis")
                throw new InvalidDataException("not an Ogg Vorbis file");
            int rate = BitConverter.ToInt32(d, p + 12);
            int last = d.Length - 4;
            while (last > 0 && Encoding.ASCII.GetString(d, last, 4) != "OggS")
                last--;
            return new AudioClip { length = (float)BitConverter.ToInt64(d, last + 6) / rate };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored; every file is read as Ogg Vorbis.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { uri = uri };
    }

    public class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
