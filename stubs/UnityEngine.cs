// Stand-in for Unity's engine: plain objects that hold state for the host and tests to read. Nothing
// is drawn and no sound is played.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Object
{
    public string name { get; set; } = "";

    /// <summary>
    /// Destroys at once here, while Unity delays the destruction to the end of the current frame.
    /// </summary>
    public static void Destroy(Object obj) => obj.OnDestroy();

    private protected virtual void OnDestroy() { }
}

public sealed class GameObject : Object
{
    // The live objects, in the order they were made.
    internal static readonly List<GameObject> Live = new();
    private readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        Live.Add(this);
    }

    public Transform transform { get; private set; }
    public bool activeSelf { get; private set; } = true;

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        // A RectTransform takes the place of the plain Transform.
        if (component is Transform rect)
        {
            components.Remove(transform);
            transform = rect;
        }
        components.Add(component);
        return component;
    }

    public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Only sets the flag here; Unity also runs the components' OnEnable or OnDisable and changes
    /// the children's activeInHierarchy.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    /// <summary>
    /// Matches the exact name and the object's own active flag, while Unity also accepts a path and
    /// requires the object to be active in the hierarchy.
    /// </summary>
    public static GameObject? Find(string name) => Live.FirstOrDefault(o => o.name == name && o.activeSelf);

    private protected override void OnDestroy()
    {
        transform.SetParent(null, false);
        for (int i = transform.childCount - 1; i >= 0; --i)
            Destroy(transform.GetChild(i).gameObject);
        Live.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
}

public class Transform : Component
{
    private readonly List<Transform> children = new();
    public Transform? parent { get; private set; }
    public Quaternion localRotation { get; set; } = Quaternion.Euler(0, 0, 0);
    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    /// <summary>
    /// worldPositionStays is ignored, as nothing here has a position, while Unity keeps or resets
    /// the world pose by it.
    /// </summary>
    public void SetParent(Transform? newParent, bool worldPositionStays)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; }
}

public record struct Vector2(float x, float y)
{
    public static Vector2 zero => new(0, 0);
}

public record struct Color(float r, float g, float b, float a)
{
    public Color(float r, float g, float b) : this(r, g, b, 1) { }
}

public record struct Quaternion(float x, float y, float z, float w)
{
    // Rotates about z, then x, then y, as Unity does; angles are in degrees.
    public static Quaternion Euler(float x, float y, float z)
    {
        double h = Math.PI / 360, cx = Math.Cos(x * h), sx = Math.Sin(x * h), cy = Math.Cos(y * h),
               sy = Math.Sin(y * h), cz = Math.Cos(z * h), sz = Math.Sin(z * h);
        return new((float)(sx * cy * cz + cx * sy * sz), (float)(cx * sy * cz - sx * cy * sz),
                   (float)(cx * cy * sz - sx * sy * cz), (float)(cx * cy * cz + sx * sy * sz));
    }
}

public static class Mathf
{
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Repeat(float t, float length) => Math.Clamp(t - MathF.Floor(t / length) * length, 0, length);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
}

// The host moves the clock on before each frame.
public static class Time
{
    public static float unscaledTime { get; set; }
    public static float unscaledDeltaTime { get; set; }
}

public enum RenderMode { ScreenSpaceOverlay }

public sealed class Canvas : Component
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}

public enum AudioType { MPEG }

public sealed class AudioClip : Object
{
    private float[] data = Array.Empty<float>();
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => (float)samples / frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels] };

    // Refuses data that doesn't fit into the clip from the offset on.
    public bool SetData(Il2CppStructArray<float> values, int offsetSamples)
    {
        if (!Fits(values, offsetSamples)) return false;
        values.Items.CopyTo(data, offsetSamples * channels);
        return true;
    }

    public bool GetData(Il2CppStructArray<float> values, int offsetSamples)
    {
        if (!Fits(values, offsetSamples)) return false;
        Array.Copy(data, offsetSamples * channels, values.Items, 0, values.Length);
        return true;
    }

    private bool Fits(Il2CppStructArray<float> values, int offsetSamples) =>
        offsetSamples >= 0 && values.Length + offsetSamples * channels <= data.Length;
}

public sealed class AudioSource : Component
{
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public bool loop { get; set; }
    public float volume { get; set; } = 1;
    public bool mute { get; set; }
    public AudioClip? clip { get; set; }
    public bool isPlaying { get; private set; }

    public void Play() => isPlaying = clip != null;
    public void Stop() => isPlaying = false;
}
