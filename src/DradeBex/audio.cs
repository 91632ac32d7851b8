using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace DradeBex;

internal static class Sfx
{
    /// <summary>
    /// Master multiplier applied on top of each call's own volume; at zero or below, Play and Hum
    /// return before doing any work.
    /// </summary>
    internal static float Volume = 0.7f;
    internal static bool HoverSounds = true;
    /// <summary>
    /// Each group owns four sources, and Voice cycles through them in turn.
    /// </summary>
    private const int Voices = 4;
    private const int UiGroup = 0;
    private const int TerminalGroup = 1;
    private const int MovementGroup = 2;
    private const int SelectGroup = 3;
    private const int MenuGroup = 4;

    /// <summary>
    /// Indexed by the group constants 0 to 4, and used as the GameObject names of that group's
    /// sources.
    /// </summary>
    private static readonly string[] Groups =
    {
        "UIAudio", "TerminalAudio", "MovementAudio", "SelectAudio", "MenuManager",
    };

    /// <summary>
    /// _lastPlayed is indexed by (int)cue, and Preload casts 0 to CueCount-1 back to Cue, so the
    /// enum values must run contiguously from zero.
    /// </summary>
    private static readonly int CueCount = Enum.GetValues(typeof(Cue)).Length;
    /// <summary>
    /// Round-robin cursor per group; it is not reset when Attach discards the sources.
    /// </summary>
    private static readonly int[] Next = new int[Groups.Length];
    private static Transform _host;
    private static Transform _root;
    private static AudioSource[][] _voices;
    private static AudioSource _hum;
    /// <summary>
    /// HUD instance whose mixer group was last applied; Ready clears it so freshly built sources
    /// get routed again.
    /// </summary>
    private static HUDManager _mixedFor;
    private static Terminal _terminal;
    /// <summary>
    /// Unscaled time each cue last started, where -1 means never played.
    /// </summary>
    private static float[] _lastPlayed;
    private static bool _namesLogged;
    /// <summary>
    /// KeyGap is about 0.067 s, which limits keyboard clicks to roughly fifteen per second; every
    /// other cue uses the 35 ms gap.
    /// </summary>
    private const float SameClipGap = 0.035f;
    private const float KeyGap = 1f / 15f;
    /// <summary>
    /// The hum's own 0–1 level, kept apart from Volume so Tick can rescale it when the master
    /// volume changes.
    /// </summary>
    private static float _humVolume;

    /// <summary>
    /// A call with the same host and a live tree does nothing. Otherwise the old source tree is
    /// destroyed and _root cleared, so the next Ready rebuilds under the new host.
    /// </summary>
    internal static void Attach(Transform host)
    {
        if (_host == host && _root)
            return;
        if (_root)
            UnityEngine.Object.Destroy(_root.gameObject);
        _host = host;
        _root = null;
    }

    /// <summary>
    /// Builds the pool lazily and always returns true. It creates its own host object if none was
    /// attached, giving 5 groups × 4 voices = 20 sources plus the hum.
    /// </summary>
    private static bool Ready()
    {
        if (_root)
            return true;
        if (!_host)
            _host = new GameObject("DradeBex Sfx").transform;
        _root = new GameObject("Sounds").transform;
        _root.SetParent(_host, false);
        _voices = new AudioSource[Groups.Length][];
        for (var group = 0; group < Groups.Length; group++)
        {
            _voices[group] = new AudioSource[Voices];
            for (var voice = 0; voice < Voices; voice++)
                _voices[group][voice] = NewSource(Groups[group]);
        }
        // The hum lives outside the groups, so Voice never steals it and Busy never counts it.
        _hum = NewSource("UIAudio");
        _hum.loop = true;
        _mixedFor = null;
        // A rebuild starts with fresh timestamps, so no cue is throttled by plays made before the
        // rebuild.
        _lastPlayed = new float[CueCount];
        for (var i = 0; i < _lastPlayed.Length; i++)
            _lastPlayed[i] = -1f;
        // Routing may fail here if no HUD exists yet; Tick retries through Mix later.
        Mix();
        return true;
    }

    /// <summary>
    /// A fully 2D source with spatialBlend 0 that bypasses reverb zones, so a sound is unaffected
    /// by where the host sits in the world.
    /// </summary>
    private static AudioSource NewSource(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root, false);
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.bypassReverbZones = true;
        return source;
    }

    /// <summary>
    /// Runs only when a new HUD instance appears, then points every pooled voice and the hum at the
    /// mixer group of the HUD's UIAudio source.
    /// </summary>
    private static void Mix()
    {
        var hud = HUDManager.Instance;
        if (!hud || hud == _mixedFor || !hud.UIAudio || _voices == null)
            return;
        _mixedFor = hud;
        var group = hud.UIAudio.outputAudioMixerGroup;
        foreach (var groupVoices in _voices)
            foreach (var voice in groupVoices)
                if (voice)
                    voice.outputAudioMixerGroup = group;
        if (_hum)
            _hum.outputAudioMixerGroup = group;
    }

    /// <summary>
    /// Does nothing before the first Ready. It also reapplies the hum volume so a change to Volume
    /// takes effect while the loop keeps playing.
    /// </summary>
    internal static void Tick()
    {
        if (!_root)
            return;
        Mix();
        if (_hum && _hum.isPlaying)
            _hum.volume = _humVolume * Volume;
    }

    /// <summary>
    /// Caches the found Terminal; Unity's null check on a destroyed one triggers a new search, and
    /// the search runs on every call while no Terminal exists.
    /// </summary>
    private static Terminal Terminal =>
        _terminal ? _terminal : _terminal = UnityEngine.Object.FindObjectOfType<Terminal>();

    /// <summary>
    /// Null and empty arrays both give null.
    /// </summary>
    private static AudioClip First(AudioClip[] clips) =>
        clips is { Length: > 0 } ? clips[0] : null;

    /// <summary>
    /// Returns a clip owned by a game singleton, or null when that singleton is absent or the cue
    /// is not listed. Several cues share one clip: Flip and Scan both give scanSFX.
    /// </summary>
    internal static AudioClip Clip(Cue cue)
    {
        var hud = HUDManager.Instance;
        var start = StartOfRound.Instance;
        var net = GameNetworkManager.Instance;
        switch (cue)
        {
            case Cue.Tick:
                return hud ? hud.addToScrapTotalSFX : null;
            case Cue.TickDone:
                return hud ? hud.finishAddingToTotalSFX : null;
            case Cue.Scan:
                return hud ? hud.scanSFX : null;
            case Cue.Injury:
                return hud ? hud.criticalInjury : null;
            case Cue.Notify:
                return hud ? hud.globalNotificationSFX : null;
            case Cue.Tip:
                return hud ? First(hud.tipsSFX) : null;
            case Cue.Warning:
                return hud ? First(hud.warningSFX) : null;
            case Cue.Bleep:
                return hud ? First(hud.dialogueBleeps) : null;
            case Cue.LevelUp:
                return hud ? hud.levelIncreaseSFX : null;
            case Cue.XpDown:
                return hud ? hud.decreaseXPSFX : null;
            case Cue.Collect:
                return hud ? hud.displayCollectedScrapSFX : null;
            case Cue.CollectSmall:
                return hud ? hud.displayCollectedScrapSFXSmall : null;
            case Cue.XpUp:
                return hud ? hud.increaseXPSFX : null;
            case Cue.LevelDown:
                return hud ? hud.levelDecreaseSFX : null;
            case Cue.Flip:
                return hud ? hud.scanSFX : null;
            case Cue.Reveal:
                return hud ? hud.globalNotificationSFX : null;
            case Cue.Chime:
                return hud ? hud.increaseXPSFX : null;
            case Cue.Jackpot:
                return hud ? hud.levelIncreaseSFX : null;
            case Cue.Sting:
                return hud ? First(hud.warningSFX) : null;
            case Cue.Alert:
                return start ? start.HUDSystemAlertSFX : null;
            case Cue.Deny:
                return ShipBuildModeManager.Instance ? ShipBuildModeManager.Instance.denyPlacementSFX : null;
            case Cue.Enter:
                return Terminal ? Terminal.enterTerminalSFX : null;
            case Cue.Leave:
                return Terminal ? Terminal.leaveTerminalSFX : null;
            case Cue.Key:
                // Picks a random keyboard clip on each call, so repeated keys vary in sound.
                var clips = Terminal ? Terminal.keyboardClips : null;
                return clips is { Length: > 0 }
                    ? clips[UnityEngine.Random.Range(0, clips.Length)] : null;
            case Cue.Purchase:
                return Terminal ? First(Terminal.syncedAudios) : null;
            case Cue.Broadcast:
                return Terminal ? Terminal.codeBroadcastSFX : null;
            case Cue.Suit:
                return start ? start.changeSuitSFX : null;
            case Cue.Select:
                return net ? net.buttonSelectSFX : null;
            case Cue.Press:
                return net ? net.buttonPressSFX : null;
            case Cue.Cancel:
                return net ? net.buttonCancelSFX : null;
            case Cue.Tune:
                return net ? net.buttonTuneSFX : null;
        }
        return null;
    }

    /// <summary>
    /// Relies on the enum order: cues up to Deny go to the UI group, cues up to Broadcast to the
    /// terminal group, and Suit to the movement group. The remaining button cues split by clip
    /// name. A clip named "ButtonPress..." goes to the select group, and any other name goes to the
    /// menu group. Play guarantees clip is non-null.
    /// </summary>
    private static int Group(Cue cue, AudioClip clip)
    {
        if (cue <= Cue.Deny)
            return UiGroup;
        if (cue <= Cue.Broadcast)
            return TerminalGroup;
        if (cue == Cue.Suit)
            return MovementGroup;
        var name = clip.name;
        return name.StartsWith("HoverButton", StringComparison.Ordinal) ||
               name.StartsWith("ButtonPress", StringComparison.Ordinal)
            ? SelectGroup
            : MenuGroup;
    }

    /// <summary>
    /// Minor cues never steal a busy voice and are skipped while Busy reports other sounds playing.
    /// </summary>
    private static bool Minor(Cue cue) =>
        cue == Cue.Select || cue == Cue.Key || cue == Cue.Tick || cue == Cue.Tune || cue == Cue.Bleep;

    internal static void Play(Cue cue, float volume = 1f, float pitch = 1f)
    {
        // A silent request returns before any clip lookup or object creation.
        if (Volume <= 0f || volume <= 0f)
            return;
        var clip = Clip(cue);
        // Sources are built only once a real clip exists, so nothing is created while the game
        // singletons are missing.
        if (!clip || !Ready())
            return;
        LogNames();
        var now = Time.unscaledTime;
        var last = _lastPlayed[(int)cue];
        // Example: Key played at 1.00 s and again at 1.05 s gives 0.05 < 0.067, so the second is
        // dropped. Tick at 1.00 s and 1.04 s gives 0.04 ≥ 0.035, so both play.
        if (last >= 0f && now - last < (cue == Cue.Key ? KeyGap : SameClipGap))
            return;
        if (Minor(cue) && Busy(clip))
            return;
        // Major cues may take over a playing voice; minor cues get null when their group is full
        // and are dropped.
        var source = Voice(Group(cue, clip), !Minor(cue));
        if (!source)
            return;
        // The timestamp is set only after a voice is found, so a dropped request does not throttle
        // the next one.
        _lastPlayed[(int)cue] = now;
        if (clip.loadState == AudioDataLoadState.Unloaded)
            clip.LoadAudioData();
        // Stopping first makes a taken-over voice restart cleanly with the new clip.
        source.Stop();
        source.clip = clip;
        source.pitch = pitch;
        // Example: volume 1.5 clamps to 1 and, with Volume 0.7, plays at 0.7.
        source.volume = Mathf.Clamp01(volume) * Volume;
        source.Play();
    }

    /// <summary>
    /// A quieter select cue for pointer hover, off when HoverSounds is false or effects are off,
    /// and still throttled like any Play call.
    /// </summary>
    internal static void Hover(float volume = 0.3f, float pitch = 1f)
    {
        if (!HoverSounds || Fx.Mode == FxMode.Off)
            return;
        Play(Cue.Select, volume, pitch);
    }

    /// <summary>
    /// True when voices across all groups are playing at least two different clips other than the
    /// given one. Example: A, A, B playing with clip C gives true, while A, A alone gives false.
    /// </summary>
    private static bool Busy(AudioClip clip)
    {
        AudioClip first = null;
        for (var group = 0; group < _voices.Length; group++)
            foreach (var voice in _voices[group])
            {
                if (!voice || !voice.isPlaying || !voice.clip || voice.clip == clip)
                    continue;
                if (first)
                {
                    if (voice.clip != first)
                        return true;
                }
                else
                    first = voice.clip;
            }
        return false;
    }

    /// <summary>
    /// Searches from the group's cursor for an idle voice and moves the cursor past it. Example:
    /// Next 2, voices 2 and 3 playing, voice 0 idle returns voice 0 and sets Next to 1. If every
    /// voice is busy, the voice at the cursor is taken when steal is set.
    /// </summary>
    private static AudioSource Voice(int group, bool steal)
    {
        var voices = _voices[group];
        for (var step = 0; step < Voices; step++)
        {
            var index = (Next[group] + step) % Voices;
            if (voices[index] && !voices[index].isPlaying)
            {
                Next[group] = (index + 1) % Voices;
                return voices[index];
            }
        }
        if (!steal)
            return null;
        var pick = Next[group];
        Next[group] = (pick + 1) % Voices;
        return voices[pick];
    }

    /// <summary>
    /// A looping tone built from the HUD's XP-increase clip. Repeated calls with on set update
    /// pitch and volume without restarting playback, and off only stops it.
    /// </summary>
    internal static void Hum(bool on, float pitch = 1f, float volume = 0.6f)
    {
        if (!on)
        {
            if (_hum && _hum.isPlaying)
                _hum.Stop();
            return;
        }
        var hud = HUDManager.Instance;
        var clip = hud ? hud.increaseXPSFX : null;
        if (!clip || Volume <= 0f || !Ready() || !_hum)
            return;
        _humVolume = Mathf.Clamp01(volume);
        _hum.pitch = pitch;
        _hum.volume = _humVolume * Volume;
        // The clip is assigned only when it differs, so repeated calls leave the running source
        // untouched.
        if (_hum.clip != clip)
            _hum.clip = clip;
        if (clip.loadState == AudioDataLoadState.Unloaded)
            clip.LoadAudioData();
        if (!_hum.isPlaying)
            _hum.Play();
    }

    /// <summary>
    /// Loads audio data for every cue ahead of use, including all keyboard clips, since Clip picks
    /// only one at random, plus the hum clip. It builds no sources.
    /// </summary>
    internal static void Preload()
    {
        for (var i = 0; i < CueCount; i++)
        {
            var cue = (Cue)i;
            if (cue == Cue.Key)
            {
                var clips = Terminal ? Terminal.keyboardClips : null;
                if (clips != null)
                    foreach (var clip in clips)
                        Load(clip);
            }
            else
                Load(Clip(cue));
        }
        if (HUDManager.Instance)
            Load(HUDManager.Instance.increaseXPSFX);
    }

    private static void Load(AudioClip clip)
    {
        if (clip && clip.loadState == AudioDataLoadState.Unloaded)
            clip.LoadAudioData();
    }

    /// <summary>
    /// Logs once, after GameNetworkManager exists, the names of the menu button clips that Group
    /// classifies by name prefix.
    /// </summary>
    private static void LogNames()
    {
        if (_namesLogged)
            return;
        var net = GameNetworkManager.Instance;
        if (!net)
            return;
        _namesLogged = true;
        UiKit.Log?.Invoke("Sounds: menu clips select " + Name(net.buttonSelectSFX) +
                          ", press " + Name(net.buttonPressSFX) +
                          ", cancel " + Name(net.buttonCancelSFX) +
                          ", tune " + Name(net.buttonTuneSFX));
    }

    private static string Name(AudioClip clip) => clip ? clip.name : "none";
}

internal static class UiKit
{
    /// <summary>
    /// Applied by Text when set; otherwise TMP's default font is kept.
    /// </summary>
    internal static TMP_FontAsset Font;
    internal static Action<string> Log;
    private static Sprite _frame;
    private static Texture2D _hazard;
    private static Texture2D _noise;
    private static Texture2D _perforation;
    private static Texture2D _dotLeader;
    private static Texture2D _scanline;
    private static Texture2D _barcode;
    private static Texture2D _band;
    /// <summary>
    /// Wanted and Fallbacks pair up by index across twelve symbols; for example '✓' at index 8
    /// falls back to "+".
    /// </summary>
    private const string Wanted = "★◆▲▼█▓░→✓›·▪";
    private static readonly string[] Fallbacks = { "*", "+", "^", "v", "#", "#", ":", ">", "+", ">", ".", "-" };
    /// <summary>
    /// All entries stay false until Probe runs.
    /// </summary>
    private static readonly bool[] Present = new bool[Wanted.Length];
    private static readonly string[] GlyphText = Split(Wanted);
    private static TMP_FontAsset _probed;

    /// <summary>
    /// Scales against a 1920×1080 reference; Expand keeps that whole area visible at any aspect
    /// ratio.
    /// </summary>
    internal static void Fit(CanvasScaler scaler)
    {
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
    }

    /// <summary>
    /// A centred 1920×1080 rect matching the scaler's reference size.
    /// </summary>
    internal static RectTransform Root(Transform canvas, string name)
    {
        var rect = Empty(canvas, name);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(1920f, 1080f);
        return rect;
    }

    // A bare rect with no visual.
    internal static RectTransform Empty(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// The text neither wraps nor catches raycasts, so clicks pass through to whatever lies beneath
    /// it.
    /// </summary>
    internal static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
        TextAlignmentOptions align = TextAlignmentOptions.Center)
    {
        var tmp = Empty(parent, "Text").gameObject.AddComponent<TextMeshProUGUI>();
        if (Font)
            tmp.font = Font;
        tmp.fontSize = size;
        tmp.color = color;
        tmp.alignment = align;
        tmp.enableWordWrapping = false;
        tmp.richText = true;
        tmp.raycastTarget = false;
        tmp.text = text;
        return tmp;
    }

    /// <summary>
    /// The multiplier scales the sliced border inversely: thickness 2 gives 0.5, which doubles the
    /// drawn outline. fillCenter false keeps the inside empty.
    /// </summary>
    internal static Image SoftFrame(Transform parent, Color color, float thickness = 2f)
    {
        var image = Empty(parent, "Frame").gameObject.AddComponent<Image>();
        image.sprite = FrameSprite();
        image.type = Image.Type.Sliced;
        image.fillCenter = false;
        image.pixelsPerUnitMultiplier = 1f / thickness;
        image.color = color;
        image.raycastTarget = false;
        Stretch(image.rectTransform);
        return image;
    }

    // Hollow square outline on a 5px tile, sliced with 2px borders.
    internal static Sprite FrameSprite()
    {
        if (_frame)
            return _frame;
        var pixels = new Color32[5 * 5];
        for (var y = 0; y < 5; y++)
            for (var x = 0; x < 5; x++)
            {
                // Draws a one-pixel ring on rows and columns 1 and 3, with a clear outer edge and
                // a clear centre pixel. The 2-pixel borders leave column and row 2 as the
                // stretched part.
                var filled = (x == 1 || x == 3) && y >= 1 && y <= 3 ||
                             (y == 1 || y == 3) && x >= 1 && x <= 3;
                pixels[y * 5 + x] = new Color32(255, 255, 255, (byte)(filled ? 255 : 0));
            }
        var texture = NewTexture(5, 5, pixels, TextureWrapMode.Clamp, FilterMode.Bilinear);
        _frame = Sprite.Create(texture, new Rect(0f, 0f, 5f, 5f), new Vector2(0.5f, 0.5f), 100f, 0u,
            SpriteMeshType.FullRect, new Vector4(2f, 2f, 2f, 2f));
        _frame.hideFlags = HideFlags.HideAndDontSave;
        return _frame;
    }

    // White/transparent 16px diagonal stripe tile.
    internal static Texture2D Hazard()
    {
        if (_hazard)
            return _hazard;
        // (x+y)%16 < 8 gives 45° stripes 8 pixels wide, and the 16-pixel period matches the tile,
        // so repeats join seamlessly.
        var pixels = new Color32[16 * 16];
        for (var y = 0; y < 16; y++)
            for (var x = 0; x < 16; x++)
                pixels[y * 16 + x] = new Color32(255, 255, 255, (byte)((x + y) % 16 < 8 ? 255 : 0));
        return _hazard = NewTexture(16, 16, pixels, TextureWrapMode.Repeat, FilterMode.Bilinear);
    }

    // Grayscale noise tile.
    internal static Texture2D Noise()
    {
        if (_noise)
            return _noise;
        const int Size = 64;
        var pixels = new Color32[Size * Size];
        // A fixed xorshift seed makes the noise identical on every run.
        var seed = 0x9E3779B9u;
        for (var i = 0; i < pixels.Length; i++)
        {
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            var value = (byte)(seed & 0xFF);
            pixels[i] = new Color32(value, value, value, 255);
        }
        return _noise = NewTexture(Size, Size, pixels, TextureWrapMode.Repeat, FilterMode.Point);
    }

    // Repeating opaque 4px dashes with 2px gaps.
    internal static Texture2D Perforation()
    {
        if (_perforation)
            return _perforation;
        const int Width = 6, Height = 2;
        var pixels = new Color32[Width * Height];
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                pixels[y * Width + x] = new Color32(255, 255, 255, (byte)(x == 2 || x == 3 ? 0 : 255));
        return _perforation = NewTexture(Width, Height, pixels, TextureWrapMode.Repeat, FilterMode.Point);
    }

    // One white dot every fourth pixel, for dotted leader lines.
    internal static Texture2D DotLeader()
    {
        if (_dotLeader)
            return _dotLeader;
        var on = new Color32(255, 255, 255, 255);
        var pixels = new[] { on, new Color32(255, 255, 255, 0), new Color32(255, 255, 255, 0), new Color32(255, 255, 255, 0) };
        return _dotLeader = NewTexture(4, 1, pixels, TextureWrapMode.Repeat, FilterMode.Point);
    }

    // Scanline tile: two opaque rows then one translucent row.
    internal static Texture2D Scanline()
    {
        if (_scanline)
            return _scanline;
        // The third row has alpha 110 of 255.
        var pixels = new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 110) };
        return _scanline = NewTexture(1, 3, pixels, TextureWrapMode.Repeat, FilterMode.Point);
    }

    // 48px barcode strip with clear columns at both ends.
    internal static Texture2D Barcode()
    {
        if (_barcode)
            return _barcode;
        const int Width = 48;
        const int QuietColumn = 2;
        var pixels = new Color32[Width];
        var seed = 0x2545F491u;
        for (var x = 0; x < Width; x++)
        {
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            // Columns 0–1 and 46–47 stay blank, and (seed & 3) != 0 inks about three columns in
            // four between them.
            var ink = x >= QuietColumn && x < Width - QuietColumn && (seed & 3) != 0;
            pixels[x] = new Color32(255, 255, 255, (byte)(ink ? 255 : 0));
        }
        return _barcode = NewTexture(Width, 1, pixels, TextureWrapMode.Clamp, FilterMode.Point);
    }

    // Vertical white band that fades to transparent at both ends.
    internal static Texture2D Band()
    {
        if (_band)
            return _band;
        const int Height = 32;
        var pixels = new Color32[Height];
        for (var y = 0; y < Height; y++)
        {
            // sin(pi * t): zero at both ends, peak at the middle, so the band fades through white and out.
            var weight = Mathf.Sin(Mathf.PI * (y + 0.5f) / Height);
            // Squaring narrows the peak. The middle rows reach about 254, while y = 0 gives
            // sin(π/64)² × 255 ≈ 0.6, which truncates to 0.
            pixels[y] = new Color32(255, 255, 255, (byte)(255f * weight * weight));
        }
        return _band = NewTexture(1, Height, pixels, TextureWrapMode.Clamp, FilterMode.Bilinear);
    }

    /// <summary>
    /// Builds an RGBA32 texture with no mipmaps, kept out of scene saving and unused-asset
    /// unloading.
    /// </summary>
    private static Texture2D NewTexture(int width, int height, Color32[] pixels, TextureWrapMode wrap, FilterMode filter)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            wrapMode = wrap,
            filterMode = filter,
        };
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixels32(pixels);
        // Uploads the pixels and marks the texture non-readable, so its pixels cannot be read back
        // afterwards.
        texture.Apply(false, true);
        return texture;
    }

    // Checks which picker symbols the font can draw and logs the result for each new font.
    internal static void Probe(TMP_FontAsset font)
    {
        // Probing the same font twice does nothing, so Present reflects the most recent new font.
        if (!font || font == _probed)
            return;
        _probed = font;
        var missing = new StringBuilder();
        for (var i = 0; i < Wanted.Length; i++)
        {
            bool has;
            try
            {
                // Searches the font's fallbacks too, without adding characters to the asset; an
                // exception counts the symbol as missing.
                has = font.HasCharacter(Wanted[i], true, false);
            }
            catch (Exception)
            {
                has = false;
            }
            Present[i] = has;
            if (!has)
                missing.Append(Wanted[i]).Append(' ');
        }
        Log?.Invoke(missing.Length == 0
            ? "Glyphs: " + font.name + " has every symbol"
            : $"Glyphs: {font.name} lacks {missing}(ASCII stand-ins used)");
    }

    // A picker symbol when the font can draw it, otherwise a plain-text stand-in.
    internal static string Glyph(char symbol)
    {
        var index = Wanted.IndexOf(symbol);
        if (index < 0)
            return symbol.ToString();
        // Before any Probe, _probed is null and the real symbol is returned even though Present is
        // all false.
        return !Present[index] && _probed ? Fallbacks[index] : GlyphText[index];
    }

    internal static bool Has(char symbol)
    {
        var index = Wanted.IndexOf(symbol);
        // Symbols outside the set count as drawable. Before Probe, every set member reports false,
        // unlike Glyph.
        return index < 0 || Present[index];
    }

    private static string[] Split(string symbols)
    {
        var pieces = new string[symbols.Length];
        for (var i = 0; i < symbols.Length; i++)
            pieces[i] = symbols[i].ToString();
        return pieces;
    }

    internal static bool PointerOver(RectTransform rect)
    {
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (mouse == null || !rect)
            return false;
        // A null camera suits a Screen Space Overlay canvas, and with no mouse present the result
        // is false.
        return RectTransformUtility.RectangleContainsScreenPoint(rect, mouse.position.ReadValue(), null);
    }
}
