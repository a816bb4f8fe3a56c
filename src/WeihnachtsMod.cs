/*
 * Adds a winter overlay and looping music to the game's main menu while the scene named
 * Main_Menu_Scene is active. Each frame, OnUpdate compares the active scene name with the last
 * known state, calling EnterMenu on entry and LeaveMenu on exit. EnterMenu builds a WinterMenu
 * overlay and either starts an asynchronous load of a user MP3 or starts music at once. If no clip
 * has loaded, StartMusic falls back to a clip generated by WinterLoop. Slider and toggle values
 * from the overlay are copied into MelonPreferences entries, and the file is written after a short
 * delay or when the menu is left.
 */
using System;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(WeihnachtsHauptmenue.WeihnachtsMod), "WeihnachtsHauptmenue", "1.0.0", null)]

namespace WeihnachtsHauptmenue;

/// <summary>
/// Holds everything that exists only while the menu is shown; LeaveMenu resets each of these fields
/// to null so the next EnterMenu starts from scratch.
/// </summary>
public sealed class WeihnachtsMod : MelonMod
{
    private const string MenuScene = "Main_Menu_Scene";
    private MelonPreferences_Category? settings;
    private MelonPreferences_Entry<float>? volume;
    private MelonPreferences_Entry<bool>? muted;
    private MelonPreferences_Entry<bool>? localMp3;
    private UnityWebRequest? request;
    private GameObject? audioRoot;
    private AudioSource? audio;
    private AudioClip? clip;
    private WinterMenu? overlay;
    private bool inMenu;
    /// <summary>
    /// pendingSave and saveAt delay writing: each overlay change pushes saveAt 0.55 s further out,
    /// so dragging the slider writes the file once, after the drag stops.
    /// </summary>
    private bool pendingSave;
    private float saveAt;

    /// <summary>
    /// Creates the entries that every other method dereferences with "!", so this must run before
    /// any scene callback.
    /// </summary>
    public override void OnInitializeMelon()
    {
        settings    = MelonPreferences.CreateCategory(nameof(WeihnachtsHauptmenue));
        volume      = settings.CreateEntry("Volume", 0.32f);
        muted       = settings.CreateEntry("Muted", false);
        localMp3    = settings.CreateEntry("UseLocalMp3", true);
    }

    /// <summary>
    /// Leaves on unload as well as through the polling in OnUpdate; the inMenu check keeps
    /// LeaveMenu from running twice.
    /// </summary>
    public override void OnSceneWasUnloaded(int index, string name)
    {
        if (name == MenuScene && inMenu) LeaveMenu();
    }

    public override void OnUpdate()
    {
        // Scene changes are found by polling the active scene name, so entering and leaving take
        // effect on the first frame after the switch.
        bool menu = SceneManager.GetActiveScene().name == MenuScene;
        if (menu != inMenu)
        {
            if (menu) EnterMenu();
            else LeaveMenu();
        }
        if (!inMenu)
            return;

        if (overlay != null)
        {
            overlay.Animate(Time.unscaledDeltaTime);
            // The overlay's controls are the source of truth: when they differ from the stored
            // preferences, they overwrite them. For example, moving the slider to 0.5 sets Volume
            // to 0.5 and schedules a save for 0.55 s later.
            if (overlay.Volume != volume!.Value || overlay.Muted != muted!.Value)
            {
                volume.Value = overlay.Volume;
                muted.Value = overlay.Muted;
                pendingSave = true;
                saveAt = Time.unscaledTime + 0.55f;
            }
        }

        if (request != null && request.isDone)
        {
            // The field is cleared before the result is read, so a finished download is handled
            // exactly once even if reading it throws.
            UnityWebRequest finished = request;
            request = null;
            try
            {
                if (finished.result == UnityWebRequest.Result.Success)
                {
                    clip = DownloadHandlerAudioClip.GetContent(finished);
                    if (clip != null)
                        clip.name = "weihnachtsmusik.mp3";
                }
                else LoggerInstance.Warning("Lokale MP3: " + finished.error);
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Lokale MP3: " + ex.Message);
            }
            finally
            {
                finished.Dispose();
            }
            // Runs on success and on failure alike; if no clip came back, clip is still null and
            // StartMusic uses the generated loop.
            StartMusic();
        }

        if (audio != null)
        {
            // Volume and mute are applied every frame from the preferences, so overlay changes are
            // heard on the next frame.
            audio.volume = Mathf.Clamp01(volume!.Value);
            audio.mute = muted!.Value;
        }
        // Writes only after the delay has passed and only if something changed since the last
        // write.
        if (pendingSave && Time.unscaledTime >= saveAt) SaveSettings();
    }

    /// <summary>
    /// If the overlay fails to build, the error is logged, overlay stays null, and the music still
    /// starts.
    /// </summary>
    private void EnterMenu()
    {
        inMenu = true;
        try
        {
            overlay = new WinterMenu(Mathf.Clamp01(volume!.Value), muted!.Value);
        }
        catch (Exception ex)
        {
            LoggerInstance.Error("Winteroberfläche konnte nicht aufgebaut werden: " + ex);
        }
        LoggerInstance.Msg("Weihnachtsmenü aktiv (Main_Menu_Scene).");

        if (localMp3!.Value)
        {
            string file = Path.Combine(MelonEnvironment.UserDataDirectory, "WeihnachtsMusik", "weihnachtsmusik.mp3");
            if (File.Exists(file))
            {
                try
                {
                    request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, AudioType.MPEG);
                    request.SendWebRequest();
                    // Returns early so StartMusic is deferred until OnUpdate sees the request
                    // finish.
                    return;
                }
                catch (Exception ex)
                {
                    // Disposes whichever request was created before the exception, then falls
                    // through to the generated music.
                    request?.Dispose();
                    request = null;
                    LoggerInstance.Warning("Lokale MP3: " + ex.Message);
                }
            }
            else
            {
                LoggerInstance.Warning("UserData/WeihnachtsMusik/weihnachtsmusik.mp3 fehlt. Der mitgelieferte Loop wird verwendet.");
            }
        }

        StartMusic();
    }

    /// <summary>
    /// Wraps the clip in a fresh GameObject with a looping, non-spatial AudioSource (spatialBlend 0
    /// means fully 2D). Any failure, including one inside WinterLoop.Create, is logged rather than
    /// thrown.
    /// </summary>
    private void StartMusic()
    {
        try
        {
            if (clip == null) clip = WinterLoop.Create();
            audioRoot = new GameObject("WeihnachtsHauptmenue.Audio");
            audio = audioRoot.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 0f;
            audio.loop = true;
            audio.volume = Mathf.Clamp01(volume!.Value);
            audio.mute = muted!.Value;
            audio.clip = clip;
            audio.Play();
            LoggerInstance.Msg($"Menümusik: {clip.name} | {clip.length:F1} s | aktiv={audio.isPlaying} | Loop={audio.loop}");
        }
        catch (Exception ex)
        {
            LoggerInstance.Error("Menümusik konnte nicht gestartet werden: " + ex);
        }
    }

    /// <summary>
    /// Aborts a download that is still running, and destroys the audio object and the clip whether
    /// it came from the MP3 or from WinterLoop. The final SaveSettings call writes any change still
    /// waiting on its delay.
    /// </summary>
    private void LeaveMenu()
    {
        inMenu = false;
        overlay?.Dispose();
        overlay = null;
        if (request != null)
        {
            request.Abort();
            request.Dispose();
            request = null;
        }
        if (audio != null) audio.Stop();
        if (audioRoot != null) UnityEngine.Object.Destroy(audioRoot);
        if (clip != null) UnityEngine.Object.Destroy(clip);
        audio = null;
        audioRoot = null;
        clip = null;
        SaveSettings();
        LoggerInstance.Msg("Weihnachtsmenü und Menümusik beendet.");
    }

    /// <summary>
    /// Cleans up if the mod is unloaded while the menu is still shown.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        if (inMenu) LeaveMenu();
    }

    private void SaveSettings()
    {
        // Does nothing unless a change is pending, so LeaveMenu can call this without causing
        // extra writes.
        if (!pendingSave) return;
        pendingSave = false;
        settings!.SaveToFile(false);
    }
}

/// <summary>
/// Builds a mono clip from a note table by adding sine voices into one sample buffer.
/// </summary>
internal static class WinterLoop
{
    private const int SampleRate = 24000;
    /// <summary>
    /// Length of one melody step in seconds.
    /// </summary>
    private const double Beat = 0.65;

    internal static AudioClip Create()
    {
        // Note numbers follow MIDI numbering, and 0 means a rest, which Create skips.
        int[] melody =
        { 76, 79, 81, 79, 74, 76, 72, 0, 77, 81, 84, 81, 79, 74, 71, 0,
          76, 79, 84, 83, 81, 76, 72, 0, 77, 81, 79, 74, 76, 74, 72, 0 };
        // One bass note per four melody steps: 8 × 4 = 32 steps, the melody's length.
        int[] bass = { 48, 45, 53, 55, 52, 45, 53, 48 };
        // 0.65 × 24000 × 32 = 499200 samples, about 20.8 s.
        float[] samples = new float[(int)(Beat * SampleRate * melody.Length)];
        for (int index = 0; index < melody.Length; ++index)
        {
            if (melody[index] != 0) AddNote(samples, melody[index], index * Beat, 1.72, 0.24, true);
            if (index % 4 == 0)
            {
                AddNote(samples, bass[index / 4], index * Beat, 2.45, 0.12, false);
                // Adds a second, quieter bass note seven semitones higher, two steps after each
                // bass note.
                AddNote(samples, bass[index / 4] + 7, (index + 2) * Beat, 1.48, 0.07, false);
            }
        }
        var clip = AudioClip.Create("Winterlichter", samples.Length, 1, SampleRate, false);
        // SetData needs an IL2CPP array, so the managed buffer is converted first. On failure the
        // clip is destroyed before throwing, so no half-filled clip is left behind.
        if (!clip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(samples), 0))
        {
            UnityEngine.Object.Destroy(clip);
            throw new InvalidOperationException("Unity konnte die Audiodaten nicht übernehmen.");
        }
        return clip;
    }

    private static void AddNote(float[] samples, int midi, double start, double duration, double gain, bool bell)
    {
        // Equal temperament with note 69 at 440 Hz. For example, 76 gives 440 × 2^(7/12), about
        // 659 Hz.
        double frequency = 440d * Math.Pow(2, (midi - 69) / 12d);
        int first = (int)Math.Round(start * SampleRate);
        int count = (int)(duration * SampleRate);
        for (int i = 0; i < count; ++i)
        {
            double offset = i / (double)SampleRate;
            double wave = Math.Sin(2 * Math.PI * frequency * offset);
            if (bell)
            {
                // The bell voice adds second and slightly sharp third harmonics that die out
                // faster than the fundamental.
                wave += 0.32 * Math.Sin(4 * Math.PI * frequency * offset) * Math.Exp(-5 * offset) +
                        0.14 * Math.Sin(6.02 * Math.PI * frequency * offset) * Math.Exp(-8 * offset);
            }
            // The envelope has three factors: an 18 ms linear attack, an exponential decay (faster
            // for bells), and a fade to zero over the last 0.15 s so the note ends without a
            // click.
            double envelope = Math.Min(1, offset / 0.018) * Math.Exp(-(bell ? 3.1 : 1.8) * offset) *
                              Math.Min(1, (duration - offset) / 0.15);
            // The index wraps around the buffer, so notes past the end continue at the start. The
            // last melody note starts at 19.5 s and lasts 1.72 s, so it spills about 0.42 s into
            // the start, keeping the loop seamless.
            samples[(first + i) % samples.Length] += (float)(wave * gain * envelope);
        }
    }
}

/// <summary>
/// Builds a screen-space canvas with snow, a greeting ribbon, a music panel holding a slider and a
/// toggle, and a tree. Animate must be called each frame; Volume and Muted expose the current
/// control values.
/// </summary>
internal sealed class WinterMenu : IDisposable
{
    private static readonly Color Gold = new(0.94f, 0.77f, 0.44f);
    private static readonly Color Ivory = new(1f, 0.97f, 0.89f);
    private static readonly Color Burgundy = new(0.25f, 0.065f, 0.10f, 0.96f);
    private static readonly Color Pine = new(0.055f, 0.16f, 0.13f, 0.97f);
    private readonly GameObject root;
    private readonly Flake[] flakes = new Flake[95];
    private readonly Image[] lights = new Image[28];
    private readonly Slider volume;
    private readonly Toggle mute;
    private readonly Il2CppTMPro.TMP_Text volumeLabel;
    private readonly Il2CppTMPro.TMP_Text muteLabel;
    private float time;
    /// <summary>
    /// Slider keeps Unity's default 0 to 1 range, which matches the clamped volume.
    /// </summary>
    internal float Volume => volume.value;
    internal bool Muted => mute.isOn;

    internal WinterMenu(float initialVolume, bool initiallyMuted)
    {
        root = new GameObject("WeihnachtsHauptmenue.Canvas");
        try
        {
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas above canvases with lower orders.
            canvas.sortingOrder = 28000;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // 0.5 weights width and height equally when scaling from the 1920×1080 reference.
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();
            Transform screen = root.transform;

            // The fixed seed gives the same flake layout on every entry.
            var random = new System.Random(2312);
            for (int i = 0; i < flakes.Length; ++i)
            {
                float size = 1.5f + (float)random.NextDouble() * 4f;
                Image snow = Plate(screen, "Schneeflocke", Vector2.zero, Vector2.zero,
                                   new Vector2(size, size), new Color(.88f, .95f, 1, .25f + size / 13f));
                snow.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
                flakes[i] = new Flake(snow.rectTransform, (float)random.NextDouble(), (float)random.NextDouble(),
                                      .028f + size * .012f, i * .62f);
            }

            Image ribbon = Plate(screen, "Weihnachtsgruß", new Vector2(.5f, 1), new Vector2(0, -62),
                                 new Vector2(570, 84), Burgundy);
            Rule(ribbon.transform, 39, 550);
            Rule(ribbon.transform, -39, 550);
            Label(ribbon.transform, "Frohe Weihnachten", 35, Vector2.zero, new Vector2(550, 76), Ivory);
            foreach (float x in new[] { -236f, 236f })
                Plate(ribbon.transform, "Goldstern", new Vector2(.5f, .5f), new Vector2(x, 0), new Vector2(12, 12), Gold)
                    .rectTransform.localRotation = Quaternion.Euler(0, 0, 45);

            Image music = Plate(screen, "Weihnachtsmusik", Vector2.zero, new Vector2(190, 68),
                                new Vector2(320, 86), Pine);
            Rule(music.transform, 41, 320);
            Label(music.transform, "Weihnachtsmusik", 19, new Vector2(-61, 21), new Vector2(180, 34), Ivory);
            volumeLabel = Label(music.transform, "", 17, new Vector2(60, 21), new Vector2(60, 32), Gold);
            Image track = Plate(music.transform, "Lautstärke", new Vector2(.5f, .5f), new Vector2(-39, -18),
                                new Vector2(219, 28), new Color(1, 1, 1, .10f));
            // Plate turns raycasting off, so it is turned back on here; otherwise the slider would
            // get no clicks. The mute toggle below works the same way.
            track.raycastTarget = true;
            RectTransform area = Place(track.transform, "Reglerbereich", new Vector2(.5f, .5f), Vector2.zero,
                                       new Vector2(195, 28));
            Image grip = Plate(area, "Reglergriff", new Vector2(.5f, .5f), Vector2.zero, new Vector2(14, 24), Gold);
            volume = track.gameObject.AddComponent<Slider>();
            volume.targetGraphic = grip;
            volume.handleRect = grip.rectTransform;
            // Sets the value without raising events; the mod reads the value by polling rather
            // than through listeners.
            volume.SetValueWithoutNotify(initialVolume);

            Image mutePlate = Plate(music.transform, "Stummschaltung", new Vector2(.5f, .5f), new Vector2(116, -6),
                                    new Vector2(70, 38), Burgundy);
            mutePlate.raycastTarget = true;
            muteLabel = Label(mutePlate.transform, "", 17, Vector2.zero, new Vector2(64, 32), Ivory);
            mute = mutePlate.gameObject.AddComponent<Toggle>();
            // The toggle has no checkmark graphic; its state is shown only through muteLabel's
            // text and the plate's tint.
            mute.targetGraphic = mutePlate;
            mute.SetIsOnWithoutNotify(initiallyMuted);
            DrawTree(screen);
            // Places the flakes and fills both labels before the first frame.
            Animate(0);
        }
        catch
        {
            UnityEngine.Object.Destroy(root);
            throw;
        }
    }

    private void DrawTree(Transform screen)
    {
        RectTransform tree = Place(screen, "Weihnachtsbaum", Vector2.zero, new Vector2(190, 132), Vector2.zero);
        Plate(tree, "Stamm", new Vector2(.5f, .5f), new Vector2(0, 17), new Vector2(21, 33),
              new Color(.44f, .24f, .14f));
        // Layers are drawn from the bottom (2) to the top (0), so higher layers overlap lower
        // ones. Each layer is 36 bars widening downward; for layer 0, the bars span y 215.55 to
        // 129.8, and the last bar is 87 wide.
        for (int layer = 2; layer >= 0; --layer)
        {
            float top = 218 - layer * 49;
            float width = 87 + layer * 48;
            Color color = new(.10f - layer * .018f, .41f - layer * .066f, .28f - layer * .046f);
            for (int row = 1; row <= 36; ++row)
                Plate(tree, "Tannenzweig", new Vector2(.5f, .5f), new Vector2(0, top - row * 2.45f),
                      new Vector2(width * row / 36f, 2.65f), color);
        }
        for (int i = 0; i < lights.Length; ++i)
        {
            // Seven lights per row across four rows, with spacing that grows by 4 per row: row 0
            // runs from x −21 to 21, and row 3 from −57 to 57.
            int row = i / 7;
            float x = (i % 7 - 3) * (7 + row * 4);
            float y = 179 - row * 40 + Mathf.Sin(i * .92f) * 6;
            lights[i] = Plate(tree, "Baumlicht", new Vector2(.5f, .5f), new Vector2(x, y), new Vector2(8, 8), Gold);
            lights[i].rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
        }
        Plate(tree, "Spitze", new Vector2(.5f, .5f), new Vector2(0, 228), new Vector2(18, 18), Gold)
            .rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
        Plate(tree, "Stern vertikal", new Vector2(.5f, .5f), new Vector2(0, 228), new Vector2(5, 37), Gold);
        Plate(tree, "Stern horizontal", new Vector2(.5f, .5f), new Vector2(0, 228), new Vector2(30, 5), Gold);
    }

    /// <summary>
    /// Advances a shared clock, moves flakes via their anchors, pulses the lights, and refreshes
    /// the labels.
    /// </summary>
    internal void Animate(float delta)
    {
        time += delta;
        foreach (Flake flake in flakes)
        {
            // The horizontal position sways by ±0.017 and wraps. Vertically, flakes fall from the
            // top and wrap back to the top after reaching the bottom.
            Vector2 anchor = new(Mathf.Repeat(flake.X + Mathf.Sin(time + flake.Phase) * .017f, 1), 1 - Mathf.Repeat(flake.Y + time * flake.Speed, 1));
            flake.Rect.anchorMin = anchor;
            flake.Rect.anchorMax = anchor;
        }
        for (int i = 0; i < lights.Length; ++i)
        {
            // Every third light is red; the rest are gold. Alpha swings between 0.33 and 0.97, and
            // each light's phase is offset by its index.
            Color color = i % 3 == 0 ? new Color(1, .37f, .45f) : Gold;
            color.a = .65f + Mathf.Sin(time * 2.6f + i) * .32f;
            lights[i].color = color;
        }
        // For example, a volume of 0.32 shows "32 %". The text is assigned only when it differs.
        string value = Mathf.RoundToInt(Volume * 100).ToString() + " %";
        if (volumeLabel.text != value) volumeLabel.text = value;
        // The label names the action a click performs, not the current state.
        string state = Muted ? "Ton an" : "Stumm";
        if (muteLabel.text != state) muteLabel.text = state;
    }

    private static void Rule(Transform parent, float y, float width) =>
        Plate(parent, "Goldkante", new Vector2(.5f, .5f), new Vector2(0, y), new Vector2(width, 2), Gold);

    private static RectTransform Place(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        // Passing false keeps the local values, so the anchored position and size below are
        // relative to the parent.
        rect.SetParent(parent, false);
        // Both anchors are set to one point, so sizeDelta is the element's actual size.
        rect.anchorMin = rect.anchorMax = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static Image Plate(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size, Color color)
    {
        Image image = Place(parent, name, anchor, position, size).gameObject.AddComponent<Image>();
        image.color = color;
        // Decorative images ignore the pointer so they do not block clicks on the menu underneath;
        // interactive plates turn this back on.
        image.raycastTarget = false;
        return image;
    }

    private static Il2CppTMPro.TMP_Text Label(Transform parent, string text, float size, Vector2 position,
                                              Vector2 dimensions, Color color)
    {
        var label = Place(parent, "Text", new Vector2(.5f, .5f), position, dimensions)
            .gameObject.AddComponent<Il2CppTMPro.TextMeshProUGUI>();
        label.font = Il2CppTMPro.TMP_Settings.defaultFontAsset;
        label.text = text;
        label.fontSize = size;
        label.alignment = Il2CppTMPro.TextAlignmentOptions.Center;
        label.color = color;
        label.raycastTarget = false;
        return label;
    }

    public void Dispose()
    {
        // Deactivating first hides the canvas at once, because Destroy takes effect only at the
        // end of the frame.
        root.SetActive(false);
        UnityEngine.Object.Destroy(root);
    }

    /// <summary>
    /// X and Y are the base normalized position, Speed is the fall rate, and Phase offsets the
    /// sway.
    /// </summary>
    private record struct Flake(RectTransform Rect, float X, float Y, float Speed, float Phase);
}
