using System;
using System.Collections.Generic;
using DradeBex;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CalvoTec;

// The full-screen card choice shown on the ship: three cards are dealt into a fan, flip over one
// at a time, and the one that is picked stays. Either the host picks or the crew votes on a clock.
//
// Every position is in pixels of the 1920x1080 canvas.
internal static class CardScreen
{
    // Card geometry.
    const float CardWidth = 380f;
    const float CardHeight = 540f;
    const float Gap = 60f;        // between two cards in the fan
    const float Top = 250f;        // where every card's top edge sits

    // Every timing below is a full-speed value. Seconds() and Rate() shorten them for the
    // reduced and off animation settings.
    const float DealTime = 0.65f;
    const float FlipTime = 0.42f;

    const float BarWidth = 600f;   // the vote clock, drawn under the three cards

    // Most names a card's voter row lists outright. Past this the last chip counts the rest.
    const int MaxChips = 6;

    // How often the static on a mystery card's back re-rolls.
    const float StaticEvery = 0.05f;

    // The noise texture's texel size in pixels, so it tiles at the same pitch on every card.
    const float StaticTexel = 192f;

    // The arrow on the chooser tag, used when the font has the glyph.
    const char Arrow = '▼';

    static Canvas _canvas;        // the whole thing, so Hide() can switch all of it off at once
    static RectTransform _table;
    static RectTransform _cards;
    static RectTransform _voteFill;
    static RectTransform _chip;   // the "Chooser" tag that follows the hovered card
    static TextMeshProUGUI _title, _subtitle, _hint, _voteInfo;
    static TextMeshProUGUI _chipText;   // who is choosing, shown on the tag
    static Image _spot, _screenFlash, _voteFillImage;
    static GameObject _continue, _voteBar;
    static HoverTile _continueTile;
    static Fx.Brackets _chipBrackets;    // the corner brackets around the chooser tag

    static bool _open;
    static bool _revealed, _voteSet;
    static int _mode, _shownDealt = -1;     // which step, and which deal of it, is on screen
    static int _seenDealt = -1;
    static int _localHover = -1, _pendingVote = -1, _lastVote = -1;
    static int _soundHover = -1;            // which card the hover sound last played for
    static int _othersVotes;                // how many OTHER crew had voted, last time the votes changed
    static int _clockTicked = -1;           // the last second of the vote clock that made a sound
    static int _chipAt = -1;                // which card the chooser tag is on

    static float _dealAt = -1f, _openAt = -1f, _closeAt = -1f;
    const float ReopenSeconds = 1f;
    static float _voteDeadline, _pendingUntil, _hoverSoundAt;
    static float _chipX;                    // where the chooser tag is
    static bool _leaveTerminal;

    static Color _spotColor;

    static readonly List<View> Views = new List<View>();
    static readonly List<Ticker> Tickers = new List<Ticker>();

    // What was played and shown during one deal, logged as one summary line.
    static readonly System.Text.StringBuilder Heard = new System.Text.StringBuilder();
    static int _decrypts, _chipShows;

    internal static bool IsOpen => _open;

    /// <summary>
    /// Clears the per-session state; the built canvas is kept.
    /// </summary>
    internal static void Reset()
    {
        _voteSet = _revealed = _open = false;
        _mode = 0;
        _lastVote = _pendingVote = _localHover = _seenDealt = _shownDealt = -1;
        _chipAt = _clockTicked = _soundHover = -1;
        _dealAt = _openAt = -1f;
        // The cards go with their views; a scene teardown may have taken them already.
        foreach (var view in Views) if (view.Body != null) Object.Destroy(view.Body.parent.gameObject);
        Views.Clear();
        Tickers.Clear();
        Heard.Length = 0;
        _decrypts = _chipShows = 0;
        // The brackets are built with the canvas, so they are hidden rather than dropped.
        _chipBrackets?.Hide();
    }

    // Full stays full speed; Reduced caps a wait at 0.12 s; Off all but skips it.
    static float Seconds(float full)
    {
        // Off returns 0.001 rather than 0 because these times divide elapsed time in Clamp01, and
        // a zero would divide by zero.
        if (Fx.Mode == FxMode.Full) return full;
        return Fx.Mode == FxMode.Reduced ? Mathf.Min(full, 0.12f) : 0.001f;
    }

    static float DealSeconds => Seconds(DealTime);
    static float FlipSeconds => Seconds(FlipTime);

    static float Rate(float perSecond)
    {
        if (Fx.Mode == FxMode.Full) return perSecond;
        // With Reduced, a 0-to-1 blend moves at least 1/0.12 (about 8.3) per second, so it
        // finishes within 0.12 s. Off moves at 1000 per second, which settles in a single frame.
        return Fx.Mode == FxMode.Reduced ? Mathf.Max(perSecond, 1f / 0.12f) : 1000f;
    }

    static void Sound(Cue cue, float volume = 1f, float pitch = 1f)
    {
        Sfx.Play(cue, volume, pitch);
        // Past 600 characters the summary stops growing, but the sounds still play.
        if (Heard.Length > 600) return;   // a cap
        if (Heard.Length > 0) Heard.Append(", ");
        Heard.Append(cue);
    }

    static void Report()
    {
        if (Heard.Length == 0 && _decrypts == 0 && _chipShows == 0) return;
        string chip = _voteSet ? "none (crew votes)"
            : Host.IsHost ? $"hidden on the host's screen ({_chipShows} shown)"
            : $"shown {_chipShows} time(s)";
        Plugin.Log.LogInfo($"Cards: set {_shownDealt} feel: sounds [{Heard}]; {_decrypts} decrypt(s); chooser chip {chip}; animations {Fx.Mode}");
        Heard.Length = 0;
        _decrypts = _chipShows = 0;
    }

    // Decrypts a text onto the screen, counting each one that really runs.
    static void Decrypt(TMP_Text text, string final, float perCharacter, bool ticks)
    {
        if (text == null || string.IsNullOrEmpty(final)) return;
        float seconds = final.Length * perCharacter;
        Fx.Decrypt(text, final, seconds);
        // Only a decrypt that actually started is counted and ticked.
        if (!Fx.IsDecrypting(text)) return;

        _decrypts++;
        for (int i = Tickers.Count - 1; i >= 0; i--)           // one ticker per text
            if (Tickers[i].Text == text) Tickers.RemoveAt(i);
        if (ticks) Tickers.Add(new Ticker { Text = text, Start = Time.unscaledTime, Duration = seconds, Length = final.Length });
    }

    // One soft click per three characters that settle while a name decrypts.
    static void TickTickers(float now)
    {
        for (int i = Tickers.Count - 1; i >= 0; i--)
        {
            Ticker ticker = Tickers[i];
            float t = Mathf.Clamp01((now - ticker.Start) / ticker.Duration);
            int settled = Mathf.FloorToInt(t * ticker.Length);
            // A click sounds each time the settled count crosses a multiple of three. For example,
            // going from 2 to 3 settled characters clicks, and 3 to 5 does not.
            if (settled / 3 > ticker.Settled / 3) Sfx.Play(Cue.Key, 0.7f, 1f);
            ticker.Settled = settled;
            // Ticker is a struct, so a live one is written back into the list. A ticker is dropped
            // once its text is gone, its time is up, or animations leave full mode.
            if (ticker.Text == null || t >= 1f || !Fx.Full) Tickers.RemoveAt(i);
            else Tickers[i] = ticker;
        }
    }

    // Called with every new run state. Schedules the screen to open for a new deal.
    internal static void OnState(RunState run)
    {
        // A new run counts its deals from the start again.
        if (run.Dealt < _seenDealt) _seenDealt = -1;

        if (run.Step != 0 && run.Dealt != _seenDealt)
        {
            _seenDealt = run.Dealt;
            if (!_open)
            {
                // A reward deal waits 7 s before opening; any other deal waits 0.5 s. Only one
                // open is scheduled per deal number.
                _openAt = Time.unscaledTime + (run.Step == 1 ? 7f : 0.5f);
                _leaveTerminal = true;
            }
        }

        // The deadline is re-set from VoteLeft on every state, so the local clock follows the
        // host's count rather than drifting.
        if (run.Vote && run.Step != 0) _voteDeadline = Time.unscaledTime + run.VoteLeft;

        if (!_open) return;
        Sync(run);
        ShowVotes(run);
    }

    internal static void Open()
    {
        var player = Client.Local;
        var ship = StartOfRound.Instance;
        if (_open || Client.Run.Step == 0 || player == null || ship == null
            || !ship.inShipPhase || player.isPlayerDead || player.inTerminalMenu || player.isTypingChat
            || player.quickMenuManager == null || player.quickMenuManager.isMenuOpen) return;

        if (_canvas == null) Build();
        _canvas.gameObject.SetActive(true);
        Fx.CancelAll(_screenFlash);
        _screenFlash.color = Color.clear;
        _open = true;
        _openAt = -1f;
        _shownDealt = -1;
        _mode = 0;
        player.quickMenuManager.isMenuOpen = true;             // freezes movement like the game's menu
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        Sync(Client.Run);
    }

    internal static void Close()
    {
        if (!_open) return;
        Hide();
        var player = Client.Local;
        if (player != null && player.quickMenuManager != null) player.quickMenuManager.isMenuOpen = false;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    static void Hide()
    {
        Report();
        _open = false;
        _dealAt = _closeAt = -1f;
        if (_canvas != null) _canvas.gameObject.SetActive(false);
    }

    internal static void Tick()
    {
        if (!_open)
        {
            // A deal that is still waiting opens the first time you are free.
            if (_openAt < 0f && Client.Run.Step != 0) _openAt = Time.unscaledTime + ReopenSeconds;
            if (_openAt >= 0f && Time.unscaledTime >= _openAt && Client.Run.Step != 0)
            {
                var waiting = Client.Local;
                // Leave the terminal first, or the cards would open under it.
                if (waiting != null && waiting.inTerminalMenu && _leaveTerminal)
                    Object.FindObjectOfType<Terminal>()?.QuitTerminal(true);
                // The terminal is quit at most once per deal. If the player opens it again, the
                // screen waits instead of closing it a second time. While the player is busy,
                // _openAt stays in the past, so every frame tries again.
                _leaveTerminal = false;

                if (waiting != null && !waiting.inTerminalMenu && !waiting.isTypingChat
                    && waiting.quickMenuManager != null && !waiting.quickMenuManager.isMenuOpen)
                    Open();
            }
            return;
        }

        var player = Client.Local;
        var round = StartOfRound.Instance;
        // The game's menu flag doubles as the "still open" signal. If anything clears it, or the
        // player dies or leaves the ship phase, the screen hides without touching the cursor or
        // the flag.
        if (player == null || round == null || !round.inShipPhase || player.isPlayerDead
            || player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen) { Hide(); return; }

        if (_closeAt >= 0f && Time.unscaledTime >= _closeAt) { Close(); return; }

        if (_dealAt >= 0f && Time.unscaledTime >= _dealAt)
        {
            _dealAt = -1f;
            var run = Client.Run;
            if (run.Step != 0) Deal(run.Offers, run.Step, run.Dealt);
            else if (run.PickedStep == 2) { Deal(run.PickedFrom, 2, run.Dealt); Reveal(run); }
            else Close();
        }

        Animate();
    }

    static void Sync(RunState run)
    {
        if (run.Step != 0)
        {
            if (_shownDealt != run.Dealt && _dealAt < 0f)
            {
                // A reward was picked and a new deal follows: show the pick first, then deal.
                if (_mode == 1 && run.PickedStep == 1 && _shownDealt == run.Dealt - 1)
                {
                    ShowPick(run.Picked);
                    _dealAt = Time.unscaledTime + 1.4f;
                    return;
                }
                Deal(run.Offers, run.Step, run.Dealt);
            }
        }
        else
        {
            // Each reveal runs once per deal, guarded by _revealed. If the step ended with nothing
            // to reveal and no deal pending, the screen closes.
            if (_mode == 2 && run.PickedStep == 2 && !_revealed) Reveal(run);
            else if (_mode == 1 && run.PickedStep == 1 && _shownDealt == run.Dealt && !_revealed) Taken(run);
            else if (_mode == 3 && run.PickedStep == 3 && _shownDealt == run.Dealt && !_revealed) Decided(run);
            else if (!_revealed && _dealAt < 0f) Close();
        }
    }

    static void Deal(List<Card> cards, int step, int dealt)
    {
        // Reporting before the old views go means each logged line covers exactly one deal.
        Report();   // one line per deal
        _shownDealt = dealt;
        _mode = step;
        _revealed = false;
        _voteSet = Client.Run.Vote;
        _lastVote = _pendingVote = _localHover = -1;
        _chipAt = _clockTicked = _soundHover = -1;
        // -1 means "no count yet", so filling in the first vote list of a deal makes no sound.
        _othersVotes = -1;
        // Destroying the body's parent also removes the slot, which holds the hit target, the
        // button and the voter row.
        foreach (var view in Views) Object.Destroy(view.Body.parent.gameObject);   // body + hit target
        Views.Clear();
        Tickers.Clear();

        float now = Time.unscaledTime;
        // Cards start 0.15 s apart at full speed, 0.04 s with Reduced, and all at once with Off.
        float stagger = Fx.Full ? 0.15f : Fx.Mode == FxMode.Reduced ? 0.04f : 0f;
        for (int i = 0; i < cards.Count; i++)
            Views.Add(MakeView(i, cards.Count, cards[i], step != 2, now + stagger * i));

        string name = HostName();
        if (step == 1)
        {
            if (_voteSet)
            {
                Titles("QUOTA MET", White, "Vote for a reward card: new moons to fly to, and a bonus.");
                _hint.text = "Click a card to vote. You can change your vote until the time runs out, and the most votes wins.";
            }
            else
            {
                Titles("QUOTA MET", White,
                    Host.IsHost ? "Take one reward card: new moons to fly to, and a bonus." : name + " is picking a reward card: new moons and a bonus.");
                _hint.text = Host.IsHost ? "Click a card to take it." : "Only the host picks. Everyone sees the pick.";
            }
        }
        else if (step == 3)
        {
            TimeOfDay tod = TimeOfDay.Instance;
            string sold = tod != null ? $" ${tod.quotaFulfilled} of ${tod.profitQuota} sold." : "";
            Titles("DEADLINE MISSED", Cards.TierColors[2], "The quota wasn't met." + sold + " Once a run, the Company offers a bailout before the firing.");
            _hint.text = _voteSet ? "Click a card to vote. The most votes wins, and if nobody votes the crew takes the bailout."
                : Host.IsHost ? "Click a card to choose." : name + " chooses. Everyone sees the choice.";
        }
        else
        {
            Titles("MYSTERY CARD", White, "One bad, one middling, one good: from Doomed to Miracle. It stays for the run.");
            _hint.text = _voteSet ? "Vote blind. The most votes wins, and a tie is drawn at random." : Host.IsHost ? "Pick one blind." : name + " picks one blind.";
        }
        _continue.SetActive(false);
        ShowVotes(Client.Run);
    }

    // The picked card is raised; the other two are dropped.
    static void ShowPick(int picked)
    {
        float now = Time.unscaledTime;
        foreach (var view in Views)
        {
            view.Chosen = view.Index == picked;
            view.Dropped = !view.Chosen;
            if (view.Chosen) view.ChosenAt = now;
        }
        _hint.text = _voteSet ? "The crew voted for this one." : "";
        Sound(Cue.Purchase);
    }

    static void Reveal(RunState run)
    {
        _revealed = true;
        float now = Time.unscaledTime;
        bool stagger = Fx.Full;                                // the picked card first, then the others
        // The picked card flips at once. The others follow at full speed after 0.9 s and then 0.25
        // s apart, for example at +0.9 s and +1.15 s. With Reduced that is 0.3 s and 0.1 s apart,
        // and with Off all flip together.
        float at = now + (stagger ? 0.9f : Fx.Mode == FxMode.Reduced ? 0.3f : 0f);
        float step = stagger ? 0.25f : Fx.Mode == FxMode.Reduced ? 0.1f : 0f;
        foreach (var view in Views)
        {
            // A view with no card in PickedFrom keeps its back.
            if (view.Index >= run.PickedFrom.Count) continue;
            view.Card = run.PickedFrom[view.Index];
            view.Chosen = view.Index == run.Picked;
            view.Dropped = !view.Chosen;
            view.FlipStart = view.Chosen ? now : at;
            if (!view.Chosen) at += step;
        }

        Card card = run.Picked >= 0 && run.Picked < run.PickedFrom.Count ? run.PickedFrom[run.Picked] : null;
        DebuffInfo debuff = card != null ? Cards.Debuff(card.Debuff) : null;
        int tier = card != null && card.Tier >= 0 ? card.Tier : 0;
        List<DebuffInfo> more = card != null
            ? card.MoreDebuffs.ConvertAll(id => Cards.Debuff(id)).FindAll(item => item != null)
            : new List<DebuffInfo>();
        string name = debuff != null ? debuff.Name.ToUpperInvariant() : "ALL CLEAR";
        // Extra debuffs show only as a count on the title, for example "NAME +2", and they are
        // listed by name in the subtitle.
        if (more.Count > 0) name += $" +{more.Count}";
        string line = debuff != null ? debuff.Description : "Nothing bad this time.";
        if (more.Count > 0) line += " And: " + string.Join(", ", more.ConvertAll(item => item.Name)) + ".";
        Titles(Cards.TierNames[tier] + ": " + name, Cards.TierColors[tier], line, 0.045f);
        _hint.text = (_voteSet ? "The crew's pick. " : "") + "The other two flip over too, so you see what you dodged.";
        _continue.SetActive(true);
        _continueTile.Init();
        Sound(Cue.Purchase);
    }

    // The reward reveal: the picked card and the moons it opens.
    static void Taken(RunState run)
    {
        _revealed = true;
        ShowPick(run.Picked);
        Card picked = run.Picked >= 0 && run.Picked < run.PickedFrom.Count ? run.PickedFrom[run.Picked] : null;
        List<string> open = picked != null ? picked.AllMoons() : new List<string>();
        Titles("CARD TAKEN", White, open.Count > 0
            ? "Now open: " + string.Join(", ", open) + "."
            : "Every moon is open already.");
        _continue.SetActive(true);
        _continueTile.Init();
    }

    // The deadline reveal: a bailout and its catch, or the firing, which closes by itself.
    static void Decided(RunState run)
    {
        _revealed = true;
        ShowPick(run.Picked);
        Card card = run.Picked >= 0 && run.Picked < run.PickedFrom.Count ? run.PickedFrom[run.Picked] : null;
        Color bad = Cards.TierColors[2];
        if (card != null && card.Choice == "bailout")
        {
            DebuffInfo debuff = Cards.Debuff(card.Debuff);
            Titles("BAILOUT TAKEN", Cards.TierColors[3], $"{Bailout.Days} more days to meet the same quota." + (debuff != null ? " The catch: " + debuff.Name + ", for the rest of the run." : ""));
            // This line only makes sense in a vote with no votes, since the bailout is then the
            // default result.
            if (_voteSet && run.Votes.Count == 0) _hint.text = "Nobody voted, so the crew takes the bailout.";
            if (debuff != null) { Sound(Cue.Injury); Fx.Flash(_screenFlash, bad, 0.22f, 0.8f, true); }
            _continue.SetActive(true);
            _continueTile.Init();
            return;
        }
        Titles("FIRED", bad, "The crew took the firing. The run starts over.");
        Sound(Cue.Warning);
        // A firing has no Continue button; the screen closes itself 4 s later through _closeAt in
        // Tick.
        _closeAt = Time.unscaledTime + 4f;
    }

    // Lands a title with a decrypt, and fades the subtitle in under it.
    static void Titles(string title, Color color, string subtitle, float perCharacter = 1f / 45f)
    {
        _title.color = color;
        Decrypt(_title, title, perCharacter, true);
        _subtitle.text = subtitle;
        // Cancelling first stops an unfinished fade from a quick earlier title from overwriting
        // this alpha.
        Fx.CancelAll(_subtitle);                               // a fast pick must not fight the last fade
        _subtitle.alpha = 0f;
        Fx.Run(_subtitle, 0.4f, t => _subtitle.alpha = t, Ease.OutCubic, 0.2f, null);
    }

    static string HostName()
    {
        var ship = StartOfRound.Instance;
        // The first entry of allPlayerScripts is used as the host's name. "The host" is the
        // fallback when the list is missing or empty.
        return ship != null && ship.allPlayerScripts != null && ship.allPlayerScripts.Length > 0
            ? ship.allPlayerScripts[0].playerUsername
            : "The host";
    }

    static void Build()
    {
        Ui.Prepare();

        _canvas = Ui.Canvas("CalvoTec Cards", 95);

        // The dim takes the whole screen and eats the rest of the input while you are picking.
        var dim = Ui.Box(_canvas.transform, "Dim", new Color(0f, 0f, 0f, 0.975f), false);
        // The dim's Image takes the raycasts, so clicks off the cards land on it and reach nothing
        // behind it.
        dim.GetComponent<Image>().raycastTarget = true;
        Ui.Stretch(dim);

        _table = UiKit.Root(_canvas.transform, "Table");

        // The lamp over the cards, tinted by whatever card is hovered or picked.
        _spot = Ui.Place(Ui.Box(_table, "Spotlight", Color.clear, false), 10f, Top - 230f, 1900f, 1000f).GetComponent<Image>();
        _spot.sprite = Ui.Radial();

        // The cards, kept in their own box.
        _cards = Ui.Empty(_table, "Cards");
        Ui.Stretch(_cards);

        BuildChip();

        _title = Ui.Place(Ui.Text(_table, "", 58f, White, TextAlignmentOptions.Center, false), 0f, Top - 180f, 1920f, 80f);
        _title.characterSpacing = 6f;
        _subtitle = Ui.Place(Ui.Text(_table, "", 26f, Grey, TextAlignmentOptions.Center, false), 260f, Top - 100f, 1400f, 40f);
        _hint = Ui.Place(Ui.Text(_table, "", 24f, Grey, TextAlignmentOptions.Center, false), 0f, Top + CardHeight + 94f, 1920f, 36f);

        // The vote clock and the line that says how long it has left. Hidden when nobody votes.
        _voteInfo = Ui.Place(Ui.Text(_table, "", 22f, White, TextAlignmentOptions.Center, false), 0f, Top + CardHeight + 132f, 1920f, 30f);
        _voteInfo.characterSpacing = 3f;

        RectTransform bar = Ui.Place(Ui.Box(_table, "Vote clock", new Color(1f, 1f, 1f, 0.06f), false), (1920f - BarWidth) / 2f, Top + CardHeight + 168f, BarWidth, 8f);
        _voteBar = bar.gameObject;
        _voteFill = Ui.Place(Ui.Box(bar, "Fuse", Ui.Main, false), 0f, 0f, BarWidth, 8f);
        _voteFillImage = _voteFill.GetComponent<Image>();

        _continueTile = Ui.Place(Ui.Button(_table, "CONTINUE", 28f, () => { Sound(Cue.Press); Close(); }, White, Grey),
            820f, Top + CardHeight + 140f, 280f, 62f);
        _continue = _continueTile.gameObject;

        // The flash and scanlines are added after the table, so they are drawn over the cards.
        _screenFlash = Ui.Box(_canvas.transform, "Flash", Color.clear, false).GetComponent<Image>();
        Ui.Stretch(_screenFlash.rectTransform);
        var overlayLines = Ui.Empty(_canvas.transform, "Scanlines").gameObject.AddComponent<RawImage>();
        overlayLines.texture = Ui.Scanlines();
        // The scanline texture repeats 360 times down the screen.
        overlayLines.uvRect = new Rect(0f, 0f, 1f, 360f);
        overlayLines.raycastTarget = false;
        Ui.Stretch(overlayLines.rectTransform);

        _canvas.gameObject.SetActive(false);
    }

    // The chooser tag: a small box naming who is choosing, over the card they point at.
    static void BuildChip()
    {
        _chip = Ui.Empty(_table, "Chooser");
        _chip.anchorMin = _chip.anchorMax = new Vector2(0f, 1f);
        _chip.pivot = new Vector2(0.5f, 0f);
        Ui.Stretch(Ui.Box(_chip, "Fill", new Color(Ink.r, Ink.g, Ink.b, 0.9f), false));
        UiKit.SoftFrame(_chip, new Color(White.r, White.g, White.b, 0.35f), 1f);
        bool hasArrow = UiKit.Has(Arrow);
        _chipText = Ui.Text(_chip, "", 17f, White, TextAlignmentOptions.Center, false);
        _chipText.characterSpacing = 3f;
        _chipText.richText = false;                  // a name is text, never markup
        Ui.Stretch(_chipText.rectTransform);
        if (!hasArrow)
        {
            // Without the glyph, the lower half of a small diamond draws the arrow.
            _chipText.rectTransform.offsetMin = new Vector2(22f, 0f);
            var arrow = Ui.Empty(_chip, "Arrow");
            arrow.pivot = new Vector2(0f, 0.5f);
            arrow.anchorMin = arrow.anchorMax = arrow.pivot;
            arrow.anchoredPosition = new Vector2(12f, -3f);
            arrow.sizeDelta = new Vector2(14f, 7f);
            arrow.gameObject.AddComponent<RectMask2D>();
            // The 7 px tall mask cuts the 10 px rotated square down to its lower half, leaving a
            // downward point.
            Diamond(arrow, new Vector2(0.5f, 1f), 0f, 0f, 10f, White);
        }
        _chip.gameObject.SetActive(false);
        _chipBrackets = Fx.NewBrackets(White, 8f, 2f, 7f, 3f);
    }

    // Names the chooser on the tag and sizes the tag to the name.
    static void NameChip()
    {
        string name = HostName().ToUpperInvariant();
        // Names over 14 characters become 13 plus a dot, so the tag is at most 14 characters wide.
        if (name.Length > 14) name = name.Substring(0, 13) + ".";
        bool hasArrow = UiKit.Has(Arrow);
        string line = hasArrow ? Arrow + " " + name : name;
        _chipText.text = line;
        // Without the glyph, 50 px of padding leaves room for the drawn diamond, which sits 22 px
        // in. Either way the tag is at least 90 px wide.
        float width = _chipText.GetPreferredValues(line).x + (hasArrow ? 28f : 50f);
        _chip.sizeDelta = new Vector2(Mathf.Max(90f, width), 28f);
    }

    // A card's centre in the fan, as an offset from the middle of the screen.
    static float Slot(int index, int count) => (index - (count - 1) / 2f) * (CardWidth + Gap);

    static View MakeView(int index, int count, Card card, bool reward, float dealStart)
    {
        // x is the slot's left edge. For example, card 0 of 3 is at 960 - 440 - 190 = 330.
        float x = 960f + Slot(index, count) - CardWidth / 2f;
        var slot = Ui.Place(Ui.Empty(_cards, "Card"), x, Top, CardWidth, CardHeight);
        // Each new slot goes to the front of the sibling list, so it is drawn behind the ones
        // before it. In the fan, card 0 is drawn on top.
        slot.SetAsFirstSibling();
        slot.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);   // the invisible hit target
        var view = new View { Index = index, Card = card, DealStart = dealStart };
        view.ReadyAt = dealStart + DealSeconds;
        if (reward)
        {
            // Face-up cards flip over once they land, and take clicks once they have flipped.
            view.FlipStart = dealStart + DealSeconds + (Fx.Mode == FxMode.Off ? 0f : 0.1f);
            view.ReadyAt = view.FlipStart + FlipSeconds;
        }

        // The body moves and scales; it never takes input, so the hit target stays put.
        view.Body = Centered(Ui.Empty(slot, "Body"), CardWidth, CardHeight);
        // The body scales and moves but never blocks raycasts. Hover and clicks go to the slot's
        // invisible Image, so the hit area stays fixed while the card animates.
        view.Body.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;

        view.Halo = new Image[3];
        float[] grow = { 44f, 26f, 12f };
        for (int i = 0; i < 3; i++)
            view.Halo[i] = Centered(Ui.Box(view.Body, "Glow", Color.clear, false), CardWidth + grow[i], CardHeight + grow[i]).GetComponent<Image>();

        view.Burst = Centered(Ui.Empty(view.Body, "Burst"), CardWidth, CardHeight);
        view.BurstLines = Edges(view.Burst, 4f);

        var frame = Ui.Box(view.Body, "Frame", CardFill, false);
        Ui.Stretch(frame);
        view.Edge = frame.gameObject.AddComponent<Outline>();
        view.Edge.effectDistance = new Vector2(3f, -3f);

        view.Content = Ui.Empty(view.Body, "Content");
        Ui.Stretch(view.Content);
        Back(view, reward);

        var clip = Centered(Ui.Empty(view.Body, "Clip"), CardWidth - 6f, CardHeight - 6f);
        clip.gameObject.AddComponent<RectMask2D>();
        view.Shine = Centered(Ui.Box(clip, "Shine", Color.clear, false), 120f, 918f);
        view.Shine.localRotation = Quaternion.Euler(0f, 0f, -22f);
        view.ShineImage = view.Shine.GetComponent<Image>();
        view.ShineImage.sprite = Ui.Band();

        view.Sparks = MakeSparks(view.Body, 10);

        view.Flash = Ui.Box(view.Body, "Flash", Color.clear, false).GetComponent<Image>();
        Ui.Stretch(view.Flash.rectTransform);
        view.Shade = Centered(Ui.Box(view.Body, "Shade", Color.clear, false), CardWidth + 12f, CardHeight + 12f).GetComponent<Image>();

        // The "YOUR VOTE" ribbon across the card's bottom edge.
        view.Ribbon = Ui.Empty(view.Body, "Your vote");
        view.Ribbon.anchorMin = view.Ribbon.anchorMax = new Vector2(0.5f, 0f);
        view.Ribbon.pivot = new Vector2(0.5f, 0.5f);
        view.Ribbon.anchoredPosition = Vector2.zero;
        view.Ribbon.sizeDelta = new Vector2(180f, 34f);
        view.RibbonGroup = view.Ribbon.gameObject.AddComponent<CanvasGroup>();
        var ribbonFill = Ui.Box(view.Ribbon, "Fill", Color.white, false);
        Ui.Stretch(ribbonFill);
        view.RibbonFill = ribbonFill.GetComponent<Image>();
        var ribbonText = Ui.Text(view.Ribbon, "YOUR VOTE", 19f, Ink, TextAlignmentOptions.Center, false);
        ribbonText.fontStyle = FontStyles.Bold;
        ribbonText.characterSpacing = 4f;
        Ui.Stretch(ribbonText.rectTransform);
        view.Ribbon.gameObject.SetActive(false);

        // The vote count on the card's top right corner.
        view.Badge = Ui.Empty(view.Body, "Votes");
        view.Badge.anchorMin = view.Badge.anchorMax = new Vector2(1f, 1f);
        view.Badge.pivot = new Vector2(0.5f, 0.5f);
        view.Badge.anchoredPosition = new Vector2(-10f, -10f);
        view.Badge.sizeDelta = new Vector2(60f, 60f);
        view.BadgeGroup = view.Badge.gameObject.AddComponent<CanvasGroup>();
        Diamond(view.Badge, new Vector2(0.5f, 0.5f), 0f, 0f, 46f, CardFill);
        view.BadgeFill = Diamond(view.Badge, new Vector2(0.5f, 0.5f), 0f, 0f, 38f, Color.white);
        view.BadgeText = Ui.Text(view.Badge, "", 26f, Ink, TextAlignmentOptions.Center, false);
        view.BadgeText.fontStyle = FontStyles.Bold;
        Ui.Stretch(view.BadgeText.rectTransform);
        view.Badge.gameObject.SetActive(false);

        // The names of who voted for it, under the card.
        view.Chips = Ui.Place(Ui.Empty(slot, "Voters"), 0f, CardHeight + 30f, CardWidth, 60f);
        view.ChipsGroup = view.Chips.gameObject.AddComponent<CanvasGroup>();

        var button = slot.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        button.onClick.AddListener(() =>
        {
            // A click only ever votes or, on the host, picks. A client with no vote to cast does
            // nothing.
            if (!Pickable(view)) return;
            if (Client.Run.Vote) { CastVote(view.Index); return; }
            if (Host.IsHost) Host.Pick(view.Index);
        });

        var trigger = slot.gameObject.AddComponent<EventTrigger>();
        AddTrigger(trigger, EventTriggerType.PointerEnter, () =>
        {
            _localHover = view.Index;
            if (!Client.Run.Vote && Pickable(view)) Host.SetHover(view.Index);
        });
        AddTrigger(trigger, EventTriggerType.PointerExit, () =>
        {
            if (_localHover == view.Index) _localHover = -1;
            // Only the pointer that last set the shared hover clears it, so leaving a card after
            // the pointer has entered another one keeps the new card.
            if (!Client.Run.Vote && Client.Run.Hover == view.Index) Host.SetHover(-1);
        });
        return view;
    }

    static readonly Color White = new Color(0.93f, 0.93f, 0.95f);
    static readonly Color Grey = new Color(0.6f, 0.62f, 0.66f);
    static readonly Color Ink = new Color(0.02f, 0.024f, 0.03f);
    static readonly Color CardFill = new Color(0.035f, 0.04f, 0.05f, 1f);
    static readonly Color BackColor = new Color(0.85f, 0.86f, 0.9f);          // card back: cold near-white

    static readonly float[] PileTilt = { 9f, -6f, 4f };     // a straight pile reads as stickers; dealt, they lean apart
    static readonly float[] ShineEvery = { 6f, 5.2f, 4.5f, 3.4f, 2.4f };    // rarity 0 sweeps rarely...
    static readonly float[] ShineStrength = { 0.025f, 0.03f, 0.035f, 0.05f, 0.07f };  // ...and the faintest
    static readonly float[] HaloAlpha = { 0.05f, 0.1f, 0.2f };           // outer, middle, inner ring
    static readonly float[] LandPitch = { 0.95f, 1f, 1.05f };            // the click as each one lands

    // ----- interaction -----

    // A card takes a click once it has landed (and flipped, for face-up cards) while nothing is decided yet.
    static bool Pickable(View view) => !_revealed && _dealAt < 0f && !view.Chosen && !view.Dropped
                                       && Client.Run.Step == _mode && Client.Run.Dealt == _shownDealt
                                       && Time.unscaledTime >= view.ReadyAt;

    static bool Voting => _voteSet && Client.Run.Vote && Client.Run.Step == _mode
                          && Client.Run.Dealt == _shownDealt && !_revealed && _dealAt < 0f;

    // Your vote shows at once; if the host has not confirmed it within two seconds, it falls back.
    static void CastVote(int index)
    {
        // Clicking the card you already voted for sends nothing.
        if (MyVote(Client.Run) == index) return;
        _pendingVote = index;
        _pendingUntil = Time.unscaledTime + 2f;
        Sound(Cue.Press);
        Net.SendVote(index);
        ShowVotes(Client.Run);
    }

    static ulong LocalId => NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0ul;

    // How many are taking part, and so how many votes it takes to end early.
    static int Crew => StartOfRound.Instance != null ? StartOfRound.Instance.connectedPlayersAmount + 1 : 1;

    // Your vote, with your own click shown at once rather than after the host's reply.
    static int MyVote(RunState run)
    {
        ulong me = LocalId;
        int mine = -1;
        foreach (var vote in run.Votes) if (vote.Client == me) mine = vote.Card;
        if (_pendingVote >= 0)
        {
            // A pending click shows until the host's list carries it, or until 2 s pass. After
            // that the confirmed vote, or none, shows again.
            if (mine == _pendingVote || Time.unscaledTime >= _pendingUntil) _pendingVote = -1;
            else return _pendingVote;
        }
        return mine;
    }

    // Re-draws the vote counts and voter names on every card.
    static void ShowVotes(RunState run)
    {
        if (!_voteSet || !run.Vote || run.Step != _mode || run.Dealt != _shownDealt) return;

        ulong me = LocalId;
        int others = 0;
        foreach (var vote in run.Votes) if (vote.Client != me) others++;
        if (_othersVotes >= 0 && others > _othersVotes) Sound(Cue.Select, 0.4f);
        _othersVotes = others;
        foreach (var view in Views)
        {
            var mine = new List<CardVote>();
            // Your own vote goes first so your chip leads the row, and the next line adds everyone
            // else's.
            foreach (var vote in run.Votes) if (vote.Card == view.Index && vote.Client == me) mine.Add(vote);
            foreach (var vote in run.Votes) if (vote.Card == view.Index && vote.Client != me) mine.Add(vote);

            // A rising count starts the badge pop.
            if (mine.Count > view.Votes) view.PopAt = Time.unscaledTime;
            view.Votes = mine.Count;
            view.BadgeText.text = mine.Count.ToString();
            string who = string.Join("|", mine.ConvertAll(vote => vote.Client + ":" + vote.Name));
            // The chips are rebuilt only when the list of voters has changed, not on every state.
            if (who != view.ChipKey) { view.ChipKey = who; Chips(view, mine, me); }
        }
    }

    static void Chips(View view, List<CardVote> votes, ulong me)
    {
        Ui.Clear(view.Chips);

        // Each chip is as wide as its measured name.
        var etched = new List<RectTransform>();
        var widths = new List<float>();
        // Past MaxChips names, one slot is given to the count. For example, 9 votes show 5 names
        // and "+4". With 6 or fewer votes every name is shown and the count chip is skipped.
        int shown = votes.Count > MaxChips ? MaxChips - 1 : votes.Count;
        for (int i = 0; i <= shown; i++)
        {
            bool rest = i == shown;   // the last one stands for the rest
            if (rest && shown == votes.Count) break;
            bool own = !rest && votes[i].Client == me;
            string label = rest ? $"+{votes.Count - shown}" : (votes[i].Name ?? "PLAYER").ToUpperInvariant();
            // Labels over 12 characters are cut to 11 plus a dot.
            if (label.Length > 12) label = label.Substring(0, 11) + ".";
            Color fill = own ? view.Color : new Color(view.Color.r, view.Color.g, view.Color.b, 0.16f);
            var chip = Ui.Box(view.Chips, "Voter", fill, false);
            var text = Ui.Text(chip, label, 15f, own ? Ink : White, TextAlignmentOptions.Center, false);
            text.richText = false;                       // a name is text, never markup
            if (own) text.fontStyle = FontStyles.Bold;
            Ui.Stretch(text.rectTransform);
            etched.Add(chip);
            widths.Add(text.GetPreferredValues(label).x + 18f);
        }

        // Wrap to as many centred rows as it takes.
        int start = 0;
        float row = 0f;
        while (start < etched.Count)
        {
            const float Space = 6f;
            int end = start;
            float width = widths[start];
            while (end + 1 < etched.Count && width + Space + widths[end + 1] <= CardWidth) width += Space + widths[++end];
            float x = (CardWidth - width) / 2f;
            for (int i = start; i <= end; i++)
            {
                Ui.Place(etched[i], x, row, widths[i], 26f);
                x += widths[i] + Space;
            }
            start = end + 1;
            // Rows sit 32 px apart, giving 6 px between 26 px chips.
            row += 32f;
        }
    }

    static void AddTrigger(EventTrigger trigger, EventTriggerType type, Action action)
    {
        var entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(_ => action());
        trigger.triggers.Add(entry);
    }

    // ----- building -----

    // Centred on its parent, which is how every ring and marker around a card works.
    static RectTransform Centered(RectTransform rect, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    // Four bars hugging the card's perimeter, top, bottom, left, right. Stretch anchors size the
    // length axis, so setting it to 0 stretches the bar across.
    static Image[] Edges(RectTransform rect, float width)
    {
        Vector2[] anchorMin = { new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(1f, 0f) };
        Vector2[] anchorMax = { new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        var images = new Image[4];
        for (int i = 0; i < 4; i++)
        {
            var bar = Ui.Box(rect, "Edge", Color.clear, false);
            bar.anchorMin = anchorMin[i];
            bar.anchorMax = anchorMax[i];
            // The top bar pivots on its top edge and the right bar on its right edge, so every bar
            // sits inside the card.
            bar.pivot = new Vector2(i == 3 ? 1f : 0f, i == 0 ? 1f : 0f);
            bar.anchoredPosition = Vector2.zero;
            bar.sizeDelta = i < 2 ? new Vector2(0f, width) : new Vector2(width, 0f);
            images[i] = bar.GetComponent<Image>();
        }
        return images;
    }

    static Image Diamond(Transform parent, Vector2 anchor, float x, float y, float size, Color color)
    {
        var gem = Ui.Box(parent, "Gem", color, false);
        gem.anchorMin = gem.anchorMax = anchor;
        gem.pivot = new Vector2(0.5f, 0.5f);
        gem.anchoredPosition = new Vector2(x, y);
        gem.sizeDelta = new Vector2(size, size);

        gem.localRotation = Quaternion.Euler(0f, 0f, 45f);
        return gem.GetComponent<Image>();
    }

    // Little four-point sparks over a card. Each is two thin bars crossed, over a small bright dot.
    static Spark[] MakeSparks(Transform parent, int count)
    {
        var holder = Centered(Ui.Empty(parent, "Sparks"), 0f, 0f);
        var sparks = new Spark[count];
        for (int i = 0; i < count; i++)
        {
            var rect = Centered(Ui.Empty(holder, "Spark"), 22f, 22f);
            var horizontal = Centered(Ui.Box(rect, "Ray", Color.clear, false), 22f, 2f).GetComponent<Image>();
            var vertical = Centered(Ui.Box(rect, "Ray", Color.clear, false), 2f, 22f).GetComponent<Image>();
            var core = Centered(Ui.Box(rect, "Core", Color.clear, false), 6f, 6f);
            core.localRotation = Quaternion.Euler(0f, 0f, 45f);
            sparks[i] = new Spark
            {
                Rect = rect,
                Parts = new[] { horizontal, vertical, core.GetComponent<Image>() }
            };
        }
        return sparks;
    }

    // The colour border just inside the card's edge.
    static void InnerBorder(View view)
    {
        var soft = new Color(view.Color.r, view.Color.g, view.Color.b, 0.35f);
        var bright = new Color(view.Color.r, view.Color.g, view.Color.b, 0.95f);
        // The border is set 14 px inside the 380x540 card, which leaves 352 px across and 512 px
        // down.
        Ui.Place(Ui.Box(view.Content, "Border", soft, false), 14f, 14f, 352f, 1f);
        Ui.Place(Ui.Box(view.Content, "Border", soft, false), 14f, 525f, 352f, 1f);
        Ui.Place(Ui.Box(view.Content, "Border", soft, false), 14f, 14f, 1f, 512f);
        Ui.Place(Ui.Box(view.Content, "Border", soft, false), 365f, 14f, 1f, 512f);
        // Bright corner ticks.
        for (int c = 0; c < 4; c++)
        {
            bool right = c % 2 == 1, bottom = c >= 2;
            float x = right ? 340f : 14f, y = bottom ? 523f : 14f;
            Ui.Place(Ui.Box(view.Content, "Corner", bright, false), x, y, 26f, 3f);
            Ui.Place(Ui.Box(view.Content, "Corner", bright, false), right ? 363f : 14f, bottom ? 500f : 14f, 3f, 26f);
        }
    }

    // A row of diamonds on the card's top edge: a dark backing, the card's colour, a bright core.
    static void Gems(View view, int count)
    {
        view.Gems.Clear();
        var anchor = new Vector2(0.5f, 1f);
        for (int i = 0; i < count; i++)
        {
            float x = (i - (count - 1) / 2f) * 30f;
            Diamond(view.Content, anchor, x, 0f, 26f, CardFill);           // card-coloured backing
            Diamond(view.Content, anchor, x, 0f, 18f, view.Color);        // the card's colour
            view.Gems.Add(Diamond(view.Content, anchor, x, 0f, 6f, new Color(1f, 1f, 1f, 0.8f)));
        }
    }

    // ----- card faces -----

    static void Back(View view, bool reward)
    {
        Ui.Clear(view.Content);
        view.Color = BackColor;
        view.Edge.effectColor = new Color(BackColor.r, BackColor.g, BackColor.b, 0.7f);

        // Mystery cards carry a faint moving static on their back.
        if (!reward)
        {
            view.Static = Ui.Empty(view.Content, "Static").gameObject.AddComponent<RawImage>();
            view.Static.texture = UiKit.Noise();
            view.Static.color = new Color(1f, 1f, 1f, 0.04f);
            view.Static.raycastTarget = false;
            // At a 192 px texel, the noise repeats about 1.98 times across and 2.81 times down a
            // card. Re-rolling the offset moves it without changing its size.
            view.Static.uvRect = new Rect(0f, 0f, CardWidth / StaticTexel, CardHeight / StaticTexel);
            Ui.Stretch(view.Static.rectTransform);
            view.Static.rectTransform.offsetMin = new Vector2(4f, 4f);
            view.Static.rectTransform.offsetMax = new Vector2(-4f, -4f);
        }

        InnerBorder(view);
        Gems(view, 1);

        // A question mark, and nothing that says what is on the card.
        var mark = Ui.Place(Ui.Text(view.Content, "?", 230f, new Color(BackColor.r, BackColor.g, BackColor.b, 0.85f), TextAlignmentOptions.Center, false), 0f, 110f, CardWidth, 260f);
        if (!reward) view.Mark = mark;
        var caption = Ui.Place(Ui.Text(view.Content, !reward ? "MYSTERY" : string.IsNullOrEmpty(view.Card.Choice) ? "QUOTA CARD" : "DEADLINE", 26f, Grey, TextAlignmentOptions.Center, false), 0f, 450f, CardWidth, 40f);
        caption.characterSpacing = 10f;
    }

    static void Face(View view)
    {
        Ui.Clear(view.Content);
        // The back's static and mark are destroyed with it.
        view.Static = null;
        view.Mark = null;

        Card card = view.Card;
        // The Choice check comes first, then Tier >= 0 for mystery cards. Reward cards carry a
        // negative Tier.
        if (!string.IsNullOrEmpty(card.Choice)) { ChoiceFace(view, card); return; }
        if (card.Tier >= 0) { MysteryFace(view, card); return; }

        int rarity = Mathf.Clamp(card.Rarity, 0, 4);
        view.Color = Cards.RarityColors[rarity];
        view.Edge.effectColor = view.Color;

        InnerBorder(view);
        Gems(view, rarity + 1);
        Header(view, Cards.RarityNames[rarity]);

        float y = 90f;
        if (!string.IsNullOrEmpty(card.Moon))
        {
            Ui.Place(Ui.Text(view.Content, "NEW MOON", 18f, Grey, TextAlignmentOptions.Center, false), 0f, y, CardWidth, 26f);
            var name = Ui.Place(Ui.Text(view.Content, card.Moon.ToUpperInvariant(), 46f, Moons.TierColor(card.Moon), TextAlignmentOptions.Center, false), 20f, y + 26f, CardWidth - 40f, 60f);
            // A long moon name shrinks to fit.
            name.enableAutoSizing = true;
            name.fontSizeMin = 24f;
            name.fontSizeMax = 46f;
            name.richText = false;
            Decrypt(name, card.Moon.ToUpperInvariant(), 0.018f, false);
            string help = Moons.Caption(card.Moon);
            string tier = "TIER " + Moons.TierOf(card.Moon);
            // A caption that begins with "TIER n" gets that prefix re-drawn in the tier's colour.
            if (help.StartsWith(tier))
                help = Moons.InTier(Moons.TierOf(card.Moon), tier) + help.Substring(tier.Length);
            Ui.Place(Ui.Text(view.Content, help, 20f, Grey, TextAlignmentOptions.Center, false), 0f, y + 88f, CardWidth, 28f);
            if (card.MoreMoons.Count > 0)
            {
                // Every further moon, each in its tier's colour.
                var more = card.MoreMoons.ConvertAll(other => Moons.InTier(Moons.TierOf(other),
                    other.ToUpperInvariant().Replace("<", "").Replace(">", "")));
                var count = Ui.Place(Ui.Text(view.Content, "+ " + string.Join("  + ", more), 24f, White, TextAlignmentOptions.Center, true), 20f, y + 118f, CardWidth - 40f, 60f);
                count.richText = true;       // this line's whole point is its colours
                count.enableAutoSizing = true;
                count.fontSizeMin = 16f;
                count.fontSizeMax = 24f;
                y += 64f;
            }
            else if (Views.Exists(other => other != view && other.Card != null && string.IsNullOrEmpty(other.Card.Choice)
                                           && !string.IsNullOrEmpty(other.Card.Moon) && other.Card.MoreMoons?.Count > 0))
            {
                // Leave the same room as a card that lists more moons, so the rows line up across the fan.
                y += 64f;
            }
            Line(view, y + 128f);
            y += 148f;
        }
        else
        {
            DebuffInfo blessing = Cards.Debuff(card.Blessing);
            if (blessing != null)
            {
                Ui.Place(Ui.Text(view.Content, "EVERY MOON IS OPEN  ·  A BLESSING", 18f, Grey, TextAlignmentOptions.Center, false), 0f, y, CardWidth, 26f);
                string name = blessing.Name.ToUpperInvariant();
                var line = Ui.Place(Ui.Text(view.Content, name, 38f, Cards.TierColors[3], TextAlignmentOptions.Center, false), 20f, y + 26f, CardWidth - 40f, 60f);
                line.enableAutoSizing = true;
                line.fontSizeMin = 22f;
                line.fontSizeMax = 38f;
                line.richText = false;
                Decrypt(line, name, 0.018f, false);
                Ui.Place(Ui.Text(view.Content, blessing.Description, 20f, Grey, TextAlignmentOptions.Center, true), 20f, y + 88f, CardWidth - 40f, 52f);
                Line(view, y + 146f);
                y += 166f;
            }
            else
            {
                Ui.Place(Ui.Text(view.Content, "EVERY MOON IS OPEN", 18f, Grey, TextAlignmentOptions.Center, false), 0f, y, CardWidth, 26f);
                y += 50f;
            }
        }

        // Split what is left between the bonuses.
        float each = (500f - y) / Mathf.Max(1, card.Bonuses.Count);
        foreach (Bonus bonus in card.Bonuses)
        {
            Ui.Place(Ui.Text(view.Content, Cards.Title(bonus), 28f, White, TextAlignmentOptions.Center, true), 28f, y, CardWidth - 56f, 72f);
            Ui.Place(Ui.Text(view.Content, Cards.Detail(bonus), 20f, Grey, TextAlignmentOptions.Top, true), 36f, y + 74f, CardWidth - 72f, each - 80f);
            y += each;
        }
    }

    static void MysteryFace(View view, Card card)
    {
        // A tier out of range reads as the first one.
        int tier = Cards.IsTier(card.Tier) ? card.Tier : 0;
        DebuffInfo doom = Cards.Debuff(card.Debuff);
        view.Color = Cards.TierColors[tier];
        view.Edge.effectColor = view.Color;
        InnerBorder(view);
        int rarity = Cards.Rank(tier);
        // Negative ranks show their size as gems, for example -2 gives 2. Ranks from 0 up show one
        // more than the rank, for example 4 gives 5.
        Gems(view, rarity < 0 ? -rarity : rarity + 1);
        Header(view, Cards.TierNames[tier]);

        string loss = doom != null ? doom.Name.ToUpperInvariant() : "ALL CLEAR";
        var more = card.MoreDebuffs.ConvertAll(id => Cards.Debuff(id)).FindAll(item => item != null);
        var name = Ui.Place(Ui.Text(view.Content, loss, 38f, White, TextAlignmentOptions.Center, true), 28f, 110f, CardWidth - 56f, more.Count > 0 ? 100 : 120);
        name.richText = false;       // a name is text, never markup
        Decrypt(name, loss, view.Chosen ? 0.045f : 0.018f, view.Chosen);
        string line = doom != null ? doom.Description : "Nothing bad this time.";

        if (more.Count == 0)
        {
            Ui.Place(Ui.Text(view.Content, line, 22f, Grey, TextAlignmentOptions.Top, true), 36f, 250f, CardWidth - 72f, 160f);
        }
        else
        {
            Ui.Place(Ui.Text(view.Content, line, 20f, Grey, TextAlignmentOptions.Top, true), 36f, 214f, CardWidth - 72f, 80f);
            float rowTop = 296f;
            foreach (var item in more)
            {
                var extra = Ui.Place(Ui.Text(view.Content, "+ " + item.Name.ToUpperInvariant(),
                    24f, Cards.TierColors[item.Tier], TextAlignmentOptions.Center, false), 20f, rowTop, CardWidth - 40f, 30f);
                extra.richText = false;

                // A long description shrinks to fit its row.
                var itemLine = Ui.Place(Ui.Text(view.Content, item.Description, 17f, Grey, TextAlignmentOptions.Top, true), 36f, rowTop + 30f, CardWidth - 72f, 40f);
                itemLine.enableAutoSizing = true;
                itemLine.fontSizeMin = 11f;
                itemLine.fontSizeMax = 17f;
                rowTop += 72f;
            }
        }

        // How many of this debuff the run already has.
        if (doom != null)
        {
            int stacks = Client.Run.Count(doom.Id);
            // The picked card counts itself, so it never shows "STACK 0". The others say what you
            // have, or that you dodged it.
            string amount = doom.MaxStacks > 1 ? $"STACK {Mathf.Max(1, stacks)} OF {doom.MaxStacks}" : "NOW IN THE RUN";
            if (!view.Chosen)
                amount = doom.MaxStacks > 1 ? $"YOU HAVE {stacks} OF {doom.MaxStacks}" : stacks > 0 ? "ALREADY IN THE RUN" : "DODGED";
            Ui.Place(Ui.Text(view.Content, amount, 20f, view.Color, TextAlignmentOptions.Center, false), 0f, 450f, CardWidth, 30f);
        }
    }

    // The deadline cards: a bailout that buys more time, or getting fired and starting over.
    static void ChoiceFace(View view, Card card)
    {
        bool bailout = card.Choice == "bailout";
        view.Color = Cards.TierColors[bailout ? 3 : 2];
        view.Edge.effectColor = view.Color;
        InnerBorder(view);

        Gems(view, 1);
        Header(view, bailout ? "BAILOUT" : "GET FIRED");

        string headline = bailout ? $"{Bailout.Days} MORE DAYS" : "START OVER";
        var name = Ui.Place(Ui.Text(view.Content, headline, 40f, White, TextAlignmentOptions.Center, false), 20f, 100f, CardWidth - 40f, 60f);
        name.richText = false;
        Decrypt(name, headline, 0.018f, false);
        string help = bailout
            ? "The deadline moves back a full quota period. The quota stays the same, and what you sold still counts."
            : "The ship is cleared and the run starts over: every moon locks again and the debuffs go.";
        Ui.Place(Ui.Text(view.Content, help, 21f, Grey, TextAlignmentOptions.Top, true), 36f, 172f, CardWidth - 72f, 120f);

        if (bailout)
        {
            DebuffInfo debuff = Cards.Debuff(card.Debuff);
            Ui.Place(Ui.Text(view.Content, "THE CATCH", 18f, Grey, TextAlignmentOptions.Center, false), 0f, 300f, CardWidth, 26f);
            var catchName = Ui.Place(Ui.Text(view.Content, debuff != null ? debuff.Name.ToUpperInvariant() : "NONE", 28f,
                debuff != null ? Cards.TierColors[2] : White, TextAlignmentOptions.Center, false), 20f, 326f, CardWidth - 40f, 36f);
            // Shrinks for a long name.
            catchName.richText = false;
            catchName.enableAutoSizing = true;
            catchName.fontSizeMin = 18f;
            catchName.fontSizeMax = 28f;
            var detail = Ui.Place(Ui.Text(view.Content, debuff != null ? debuff.Description : "Every Doomed debuff is in the run already.", 18f, Grey, TextAlignmentOptions.Top, true), 36f, 364f, CardWidth - 72f, 72f);
            detail.enableAutoSizing = true;     // a long description shrinks instead of overflowing
            detail.fontSizeMin = 12f;
            detail.fontSizeMax = 18f;
        }

        Ui.Place(Ui.Text(view.Content, bailout ? "ONCE A RUN" : "BACK TO THE FIRST QUOTA", 20f, view.Color, TextAlignmentOptions.Center, false), 0f, 450f, CardWidth, 30f);
    }

    static void Header(View view, string text)
    {
        var header = Ui.Place(Ui.Text(view.Content, text, 26f, view.Color, TextAlignmentOptions.Center, false), 0f, 26f, CardWidth, 34f);
        header.characterSpacing = 8f;

        Line(view, 70f);
    }

    static void Line(View view, float y)
    {
        Ui.Place(Ui.Box(view.Content, "Line", new Color(view.Color.r, view.Color.g, view.Color.b, 0.45f), false), 40f, y, CardWidth - 80f, 2f);
    }

    // ----- animation -----

    // The moment a card turns face up: its sound, and for the picked mystery card a shake and a screen flash.
    static void Turned(View view, float now)
    {
        view.FlashAt = now;
        if (!string.IsNullOrEmpty(view.Card.Choice))
        {
            Sound(view.Card.Choice == "bailout" ? Cue.Flip : Cue.Wrong);
            return;
        }
        if (view.Card.Tier < 0)   // a reward card
        {
            int rarity = Mathf.Clamp(view.Card.Rarity, 0, 4);
            Sound(rarity <= 1 ? Cue.Flip : Cue.Success);
            // Among reward cards, only the rarest adds a second sound and a screen flash.
            if (rarity != 4) return;
            Sound(Cue.TickDone);
            Fx.Flash(_screenFlash, view.Color, 0.08f, 0.8f, true);
            return;
        }
        if (!view.Chosen) return;
        view.ChosenAt = now;
        view.ShakeAt = now;

        int challenge = Cards.Rank(view.Card.Tier);
        // Only the picked mystery card shakes. Higher ranks shake harder, from 3 px up to 16 px,
        // and the flash strength follows the same steps.
        view.ShakeSize = challenge >= 4 ? 16f : challenge == 3 ? 11f : challenge == 2 ? 7f : challenge == 1 ? 3f : 0f;
        Sound(challenge >= 3 ? Cue.Buzz : challenge >= 1 ? Cue.Wrong : Cue.Complete);
        Fx.Flash(_screenFlash, view.Color, challenge >= 4 ? 0.22f : challenge == 3 ? 0.17f : challenge == 2 ? 0.12f : challenge == 1 ? 0.09f : challenge <= -3 ? 0.16f : 0.06f, 0.8f, true);
    }

    static void Animate()
    {
        float now = Time.unscaledTime;
        float dt = Time.unscaledDeltaTime;
        RunState run = Client.Run;
        bool voting = Voting;

        // In a vote each player lifts the card under their own pointer. Otherwise every screen
        // lifts the card the chooser is pointing at.
        int lifted = _voteSet ? _localHover : run.Hover;           // in a vote, your own pointer; else the chooser's
        if (voting) _lastVote = MyVote(run);
        int mine = _voteSet ? _lastVote : -1;
        var tint = new Color(Ui.Main.r, Ui.Main.g, Ui.Main.b, 0.025f);

        bool full = Fx.Full;
        float dealSeconds = DealSeconds;
        float flipSeconds = FlipSeconds;
        Hovered(run, now);
        TickTickers(now);

        foreach (var view in Views)
        {
            bool targetable = Pickable(view);

            // Deal: the card swings up from below the centre into its place in the fan,
            // overshooting a little before it settles.
            float dealT = Mathf.Clamp01((now - view.DealStart) / dealSeconds);
            float overshoot = Fx.Overshoot(dealT);
            float arrival = Fx.OutCubic(dealT);
            if (dealT >= 1f && !view.Landed)
            {
                view.Landed = true;
                // A rising note per card in the fan
                Sound(Cue.Select, 1f, LandPitch[view.Index % LandPitch.Length]);
            }

            view.Lift = Mathf.MoveTowards(view.Lift, lifted == view.Index && targetable ? 1f : 0f, dt * Rate(7f));
            view.Mine = Mathf.MoveTowards(view.Mine, mine == view.Index ? 1f : 0f, dt * Rate(6f));
            view.Pick = Mathf.MoveTowards(view.Pick, view.Chosen ? 1f : 0f, dt * Rate(3f));
            view.Drop = Mathf.MoveTowards(view.Drop, view.Dropped ? 1f : 0f, dt * Rate(3f));

            // The static on a mystery card's back jumps to a new pattern every so often.
            if (view.Static != null && full && now >= view.NextStatic)
            {
                view.NextStatic = now + StaticEvery;
                view.Static.uvRect = new Rect(
                    Random.value,
                    Random.value,
                    CardWidth / StaticTexel,
                    CardHeight / StaticTexel);
            }
            // ...and its mark glitches while the card is hovered
            if (view.Mark != null && lifted == view.Index && targetable && now >= view.NextGlitch)
            {
                view.NextGlitch = now + 0.4f;
                Fx.Glitch(view.Mark, 0.1f);
            }

            float scaleX = 1f;
            if (view.FlipStart >= 0f && now >= view.FlipStart)
            {
                float raw = Mathf.Clamp01((now - view.FlipStart) / flipSeconds);
                // The flip squeezes the width from 1 to 0 and back to 1, for example a quarter of
                // the way through it is 0.5. The face replaces the back at the halfway point,
                // while the card is edge on, so the swap itself is never seen.
                scaleX = Mathf.Abs(1f - 2f * raw);     // 1 -> 0 -> 1: edge on at raw == 0.5, where we swap
                if (raw >= 0.5f && !view.Swapped) { view.Swapped = true; Face(view); Turned(view, now); }
                if (raw >= 1f) view.FlipStart = -1f;
            }

            float lift = Fx.Smooth(view.Lift), voted = Fx.Smooth(view.Mine);
            // A settled card idles with a slow bob and sway, until it is hovered, picked or dropped.
            float idle = dealT >= 1f && full ? (1f - view.Pick) * (1f - view.Drop) * (1f - lift) : 0f;
            float alive = now - view.DealStart;
            float bob = Mathf.Sin(alive * 1.8f + view.Index * 2.1f) * 5f * idle;
            float sway = Mathf.Sin(alive * 1.2f + view.Index * 1.3f) * 0.6f * idle;
            float sinceShake = now - view.ShakeAt;
            // The shake lasts 0.7 s and dies away in a straight line.
            float jolt = full && sinceShake >= 0f && sinceShake < 0.7f
                ? Mathf.Sin(now * 75f) * view.ShakeSize * (1f - sinceShake / 0.7f) : 0f;
            float sinceChosen = now - view.ChosenAt;
            float press = full && sinceChosen >= 0f && sinceChosen < 0.45f
                ? 0.04f * Mathf.Sin(sinceChosen / 0.45f * Mathf.PI) : 0f;

            // The body is offset inside its own slot. At arrival 0 this offset cancels the slot's
            // place in the fan, so every card starts at the screen centre. For example, card 0 of
            // 3 sits at Slot -440 and starts at +440.
            float start = -Slot(view.Index, Views.Count);          // every card is dealt from the centre
            // At deal start the scale is 0.86 and it reaches 1.0 on arrival. Hover, your vote and
            // the pick each add a little on top, and a dropped card loses 6%.
            float scale = (0.86f + 0.14f * arrival) * (1f + 0.04f * lift + 0.025f * voted + 0.06f * view.Pick - 0.06f * view.Drop) + press;
            view.Body.anchoredPosition = new Vector2(
                start * (1f - arrival) + jolt,
                -(1f - overshoot) * 700f + bob + 26f * lift + 12f * voted + 8f * view.Pick);
            view.Body.localRotation = Quaternion.Euler(0f, 0f, PileTilt[view.Index % 3] * (1f - arrival) + sway + jolt * 0.15f);
            // The width is clamped above zero so the card never collapses to a zero-width scale,
            // even exactly edge on.
            view.Body.localScale = new Vector3(scale * Mathf.Max(0.001f, scaleX), scale, 1f);
            view.Shade.color = new Color(0f, 0f, 0f, 0.72f * view.Drop);

            // The halo and gems pulse on the picked card and on the most striking faces.
            bool swatch = view.Swapped && view.Chosen && view.Card.Tier == 2;
            bool mark = view.Pick > 0f || swatch || view.Swapped && view.Card.Tier == 7
                        || view.Swapped && view.Card.Tier < 0 && view.Card.Rarity == 4;
            float glint = full ? 0.5f + 0.5f * Mathf.Sin(now * (swatch ? 6f : 3f)) : 0.5f;
            float close = (0.45f + 0.55f * lift + 0.5f * voted + 0.7f * view.Pick + (mark ? 0.3f * glint : 0f)) * (1f - 0.8f * view.Drop);
            for (int h = 0; h < view.Halo.Length; h++)
                view.Halo[h].color = new Color(view.Color.r, view.Color.g, view.Color.b, Mathf.Clamp01(HaloAlpha[h] * close));
            foreach (var gem in view.Gems)
            {
                if (gem == null) continue;
                gem.color = new Color(1f, 1f, 1f, mark ? 0.45f + 0.5f * glint : 0.8f);
            }

            float sparked = Fx.Mode == FxMode.Off ? 0f : Mathf.Clamp01(1f - (now - view.FlashAt) / Seconds(0.45f));
            Color warm = Color.Lerp(view.Color, Color.white, 0.5f);
            view.Flash.color = new Color(warm.r, warm.g, warm.b, 0.6f * sparked * sparked);

            // A quick swell and a ring that fades away on the picked card.
            const float BurstSeconds = 0.6f;
            float sinceBurst = sinceChosen / BurstSeconds;
            bool bursting = full && sinceBurst >= 0f && sinceBurst < 1f;
            // The swell eases out to 1.22. For example, halfway through it is 1 + 0.22 × 0.75,
            // about 1.165, and the ring fades over the same 0.6 s.
            view.Burst.localScale = Vector3.one * (bursting ? 1f + 0.22f * (1f - (1f - sinceBurst) * (1f - sinceBurst)) : 1f);
            foreach (var edge in view.BurstLines)
                edge.color = new Color(view.Color.r, view.Color.g, view.Color.b, bursting ? 0.9f * (1f - sinceBurst) : 0f);

            Shine(view, now);
            Sparkle(view, now);

            // The ribbon stays active while Mine is fading toward 0, so it fades out rather than
            // vanishing.
            view.Ribbon.gameObject.SetActive(view.Mine > 0.01f);
            view.RibbonGroup.alpha = voted * (1f - 0.5f * view.Drop);
            view.Ribbon.localScale = Vector3.one * (0.7f + 0.3f * voted);
            view.RibbonFill.color = view.Color;

            view.Badge.gameObject.SetActive(_voteSet && view.Votes > 0);
            float since = now - view.PopAt;
            // The badge starts 45% larger and shrinks back over 0.35 s.
            view.Badge.localScale = Vector3.one * (full && since >= 0f && since < 0.35f ? 1f + 0.45f * (1f - since / 0.35f) * (1f - since / 0.35f) : 1f);
            view.BadgeGroup.alpha = 1f - 0.5f * view.Drop;
            view.BadgeFill.color = view.Color;

            view.ChipsGroup.alpha = 1f - 0.5f * view.Drop;
            if (view.Chosen || (lifted == view.Index && targetable) || (mine == view.Index && !_revealed))
                tint = new Color(view.Color.r, view.Color.g, view.Color.b, view.Chosen ? 0.06f : 0.045f);
        }

        // The lamp eases toward the last tint set in the loop, so a later card wins when several
        // qualify.
        _spotColor = Color.Lerp(_spotColor, tint, Mathf.Clamp01(dt * Rate(4f)));
        _spot.color = _spotColor;

        _voteInfo.gameObject.SetActive(voting);
        _voteBar.SetActive(voting);
        if (!voting) return;

        float left = Mathf.Max(0f, _voteDeadline - now);
        int crew = Crew;
        bool all = run.Votes.Count >= crew;
        // The clock turns urgent under 10 s, unless everyone has voted.
        bool urgent = left < 10f && !all;
        int second = Mathf.CeilToInt(left);
        // Ticks play once for each of the last five seconds, at pitch 1.0 at 5 rising to 1.4 at 1.
        // A re-sent deadline that adds time does not repeat a second already ticked.
        if (!all && second >= 1 && second <= 5 && (_clockTicked < 0 || second < _clockTicked))
        {
            _clockTicked = second;
            Sound(Cue.Tick, 0.8f, 1f + 0.1f * (5 - second));   // higher as the clock runs out
        }
        _voteInfo.text = all
            ? "EVERYONE VOTED"
            : $"VOTE ENDS IN {Mathf.CeilToInt(left)}s   |   {run.Votes.Count} OF {crew} VOTED";
        _voteInfo.color = urgent ? Ui.Warn : White;

        // The fill shrinks from both ends around the centre. For example, with half the time left
        // it is 300 px wide and starts 150 px in.
        float width = BarWidth * Mathf.Clamp01(left / Host.VoteLength(_mode));
        _voteFill.anchoredPosition = new Vector2((BarWidth - width) / 2f, 0f);
        _voteFill.sizeDelta = new Vector2(width, 8f);
        _voteFillImage.color = urgent
            ? (full ? Color.Lerp(Ui.Warn, White, 0.5f + 0.5f * Mathf.Sin(now * 8f)) : Ui.Warn)
            : Ui.Main;
    }

    // ----- hover feedback -----

    // The click on each new card the chooser points at, and on everyone else's screen the tag
    // naming who is choosing, over that card.
    static void Hovered(RunState run, float now)
    {
        // The shared hover counts only when the host picks alone and the deal on screen is the
        // current one.
        int understood = !_voteSet && !_revealed && _dealAt < 0f && run.Step == _mode && run.Dealt == _shownDealt ? run.Hover : -1;
        // A hover index left over from a deal with more cards is ignored.
        if (understood >= Views.Count) understood = -1;            // stale across a re-deal

        if (understood != _soundHover)
        {
            _soundHover = understood;
            if (understood >= 0 && now >= _hoverSoundAt)
            {
                // The hover click plays at most once every 0.125 s, even as the pointer moves
                // across several cards.
                _hoverSoundAt = now + 0.125f;
                if (Host.IsHost) Sfx.Hover(0.25f, 1f);
                else Sfx.Play(Cue.Select, 0.25f, 1f);
            }
        }

        if (_chip == null) return;   // not built yet
        // The host never sees the tag, and no tag shows over a card that is already picked or
        // dropped.
        if (understood < 0 || Host.IsHost || Views[understood].Chosen || Views[understood].Dropped)
        {
            if (_chip.gameObject.activeSelf) _chip.gameObject.SetActive(false);
            _chipAt = -1;
            return;
        }
        float at = 960f + Slot(understood, Views.Count);
        bool fresh = _chipAt < 0;
        if (fresh)
        {
            NameChip();
            _chip.gameObject.SetActive(true);
            _chipShows++;
            _chipBrackets.Hide();
            _chipBrackets.Attach(_chip, true);
        }
        // The tag jumps to its first card, or jumps with animations off. Otherwise it eases about
        // 14 times the frame's share of the way toward its target. x is rounded to a whole pixel.
        _chipX = fresh || Fx.Mode == FxMode.Off ? at : Mathf.Lerp(_chipX, at, Mathf.Clamp01(14f * Time.unscaledDeltaTime));
        _chipAt = understood;
        _chip.anchoredPosition = new Vector2(Mathf.Round(_chipX), Top - 460f);
    }

    // A faint band of light sweeps across each card now and then; rarer reward cards sweep more often.
    static void Shine(View view, float now)
    {
        float every, strength;
        if (!view.Swapped || view.Card.Tier >= 0)
        {
            every = 5.5f;
            strength = 0.03f;
        }
        else
        {
            int rarity = Mathf.Clamp(view.Card.Rarity, 0, 4);
            every = ShineEvery[rarity];
            strength = ShineStrength[rarity];
        }
        float since = now - view.DealStart - DealTime - view.Index * 0.35f;
        // Each cycle sweeps for 0.9 s and then waits out the rest of `every`. Cards start 0.35 s
        // apart so their sweeps never line up. For example, the rarest card sweeps every 2.4 s.
        float t = since < 0f ? -1f : since % every / 0.9f;
        if (t < 0f || t > 1f || view.FlipStart >= 0f || !Fx.Full)
        {
            view.ShineImage.enabled = false;
            return;
        }
        view.ShineImage.enabled = true;
        view.Shine.anchoredPosition = new Vector2(Mathf.Lerp(-361f, 361f, t), 0f);
        view.ShineImage.color = new Color(1f, 1f, 1f, strength * Mathf.Sin(t * Mathf.PI) * (1f - view.Drop));
    }

    // Sparks around the edge of the two rarest reward cards.
    static void Sparkle(View view, float now)
    {
        int rarity = view.Swapped && view.Card.Tier < 0 && Fx.Full ? view.Card.Rarity : -1;
        // The Sparks array holds 10, the most any card uses.
        int count = rarity == 4 ? 10 : rarity == 3 ? 5 : 0;
        Color color = Color.Lerp(view.Color, Color.white, 0.55f);
        for (int i = 0; i < view.Sparks.Length; i++)
        {
            Spark spark = view.Sparks[i];
            if (i < count && now - spark.Born >= spark.Life)
            {
                Respawn(spark, now);
                if (rarity == 3 && now - view.FlashAt < 1f) Sfx.Play(Cue.Tick, 0.25f, 1.2f);
            }
            float t = (now - spark.Born) / spark.Life;
            bool visible = i < count && t >= 0f && t <= 1f;
            foreach (var part in spark.Parts) part.enabled = visible;
            if (!visible) continue;

            float size = Mathf.Sin(t * Mathf.PI) * spark.Size;
            spark.Rect.localScale = new Vector3(size, size, 1f);
            spark.Rect.localRotation = Quaternion.Euler(0f, 0f, t * 90f);
            var tinted = new Color(color.r, color.g, color.b, 0.95f * Mathf.Sin(t * Mathf.PI) * (1f - view.Drop));
            foreach (var part in spark.Parts) part.color = tinted;
        }
    }

    // A new spark somewhere along one of the card's four edges.
    static void Respawn(Spark spark, float now)
    {
        // Birth is pushed up to 0.5 s ahead. Until then t is negative, which keeps the spark
        // hidden and spaces the sparks out.
        spark.Born = now + Random.Range(0f, 0.5f);
        spark.Life = Random.Range(0.55f, 1.05f);
        spark.Size = Random.Range(0.7f, 1.3f);
        float halfWidth = CardWidth / 2f;
        float halfHeight = CardHeight / 2f;
        float jitter = Random.Range(-16f, 16f);
        switch (Random.Range(0, 4))
        {
            case 0:
                spark.Rect.anchoredPosition = new Vector2(Random.Range(-halfWidth, halfWidth), halfHeight + jitter);
                return;
            case 1:
                spark.Rect.anchoredPosition = new Vector2(Random.Range(-halfWidth, halfWidth), -halfHeight + jitter);
                return;
            case 2:
                spark.Rect.anchoredPosition = new Vector2(-halfWidth + jitter, Random.Range(-halfHeight, halfHeight));
                return;
            default:
                spark.Rect.anchoredPosition = new Vector2(halfWidth + jitter, Random.Range(-halfHeight, halfHeight));
                return;
        }
    }

    sealed class View
    {
        internal int Index;
        internal Card Card;
        internal RectTransform Body;
        internal RectTransform Content;
        internal RectTransform Shine;
        internal RectTransform Burst;
        internal RectTransform Badge;
        internal RectTransform Ribbon;
        internal RectTransform Chips;
        internal CanvasGroup BadgeGroup;
        internal CanvasGroup RibbonGroup;
        internal CanvasGroup ChipsGroup;
        internal Image[] Halo;
        internal Image[] BurstLines;
        internal Image Shade;
        internal Image Flash;
        internal Image ShineImage;
        internal Image BadgeFill;
        internal Image RibbonFill;
        internal TextMeshProUGUI BadgeText;
        internal Outline Edge;
        internal Color Color;
        internal Spark[] Sparks;
        internal float DealStart;
        internal float ReadyAt;
        internal float Lift;
        internal float Pick;
        internal float Drop;
        internal float Mine;
        internal float ShakeSize;
        internal RawImage Static;
        internal TextMeshProUGUI Mark;
        internal float NextStatic;
        internal float NextGlitch;
        internal bool Swapped;
        internal bool Chosen;
        internal bool Dropped;
        internal bool Landed;
        internal int Votes;
        internal readonly List<Image> Gems = new List<Image>();
        internal float FlipStart = -1f;
        internal float FlashAt = -10f;
        internal float ChosenAt = -10f;
        internal float ShakeAt = -10f;
        internal float PopAt = -10f;
        internal string ChipKey = "";
    }

    sealed class Spark
    {
        internal RectTransform Rect;
        internal Image[] Parts;
        internal float Born = -10f;
        internal float Life = 1f;
        internal float Size = 1f;
    }

    struct Ticker
    {
        internal TMP_Text Text;
        internal float Start;
        internal float Duration;
        internal int Length;
        internal int Settled;
    }
}
