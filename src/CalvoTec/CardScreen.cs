/*
 * Runs a full-screen card overlay that opens when the shared run state carries a deal, animates
 * the cards from a central pile, flips them and reacts to the outcome, then closes when the player
 * continues or the run resets. OnState takes each run update and schedules or refreshes the
 * screen. Tick runs every frame: it opens the screen once its delay expires, fires a delayed deal,
 * then calls Animate and HandleKeys. Sync compares the run's step, deal counter and pick with the
 * screen's own _mode, _shownDealt and _revealed, and from that calls Deal, ShowPick, Reveal,
 * Taken, Decided or Close. Picks go to Host.Pick or Net.SendVote and come back only through a
 * later run state. All state is static, so Reset must clear it between sessions.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using DradeBex;

namespace CalvoTec;

// The card screen: the blind first deal, the quota reward and the deadline choice. The host picks, or the
// crew votes; the result comes down with the run state.
internal static class CardScreen {
    /// <summary>
    /// Layout in canvas pixels on a 1920-wide table centred at x 960: cards start Top pixels down.
    /// Gap also sets the vote badge size and the height of the voter-chip row.
    /// </summary>
    private const float CardWidth = 380f, CardHeight = 540f, Gap = 60f, Top = 250f;
    /// <summary>
    /// Full-length deal and flip durations in seconds; DealSeconds and FlipSeconds pass them
    /// through Seconds for the current animation mode.
    /// </summary>
    private const float DealTime = 0.65f, FlipTime = 0.42f;
    private const float BarWidth = 600f;
    /// <summary>
    /// At most six chips under a card; with more voters the sixth chip becomes a "+N" counter
    /// (traced in Chips).
    /// </summary>
    private const int MaxChips = 6;

    // The static on a card back re-rolls its offset every 50ms.
    private const float StaticEvery = 0.05f, StaticTexel = 192f;

    private static readonly Color White = new Color(0.93f, 0.93f, 0.95f);
    private static readonly Color Grey = new Color(0.6f, 0.62f, 0.66f);
    private static readonly Color Ink = new Color(0.02f, 0.024f, 0.03f), CardFill = new Color(0.035f, 0.04f, 0.05f, 1f);
    private static readonly Color BackColor = new Color(0.85f, 0.86f, 0.9f);
    /// <summary>
    /// PileTilt is each card's starting rotation in degrees, by index mod 3. ShineEvery and
    /// ShineStrength are indexed by reward rarity 0–4, so rarity 4 glints every 2.4s at alpha 0.07
    /// and rarity 0 every 6s at 0.025.
    /// </summary>
    private static readonly float[] PileTilt = { 9f, -6f, 4f }, ShineEvery = { 6f, 5.2f, 4.5f, 3.4f, 2.4f };
    private static readonly float[] ShineStrength = { 0.025f, 0.03f, 0.035f, 0.05f, 0.07f };
    /// <summary>
    /// Base alpha of the three halo layers, outermost (44px larger) first; Animate multiplies each
    /// by the glow factor and clamps the result to 1.
    /// </summary>
    private static readonly float[] HaloAlpha = { 0.05f, 0.1f, 0.2f };
    /// <summary>
    /// Landing pitch by index mod 3, so neighbouring cards land on different notes.
    /// </summary>
    private static readonly float[] LandPitch = { 0.95f, 1f, 1.05f };
    /// <summary>
    /// One View per card on screen, in deal order: Views[i] is card position i and number key i+1.
    /// </summary>
    private static readonly List<View> Views = new();
    /// <summary>
    /// Decrypting texts that tick a key sound as their letters settle; TickTickers consumes them.
    /// </summary>
    private static readonly List<Ticker> Tickers = new();
    /// <summary>
    /// Names of the cues played during the current set, written to the log by Report.
    /// </summary>
    private static readonly StringBuilder Heard = new();
    private const char Arrow = '\u25BC';

    /// <summary>
    /// Built once by Build on the first Open and reused after that; null until then.
    /// </summary>
    private static Canvas _canvas;
    private static RectTransform _table, _cards, _voteFill, _chip;
    private static TextMeshProUGUI _title, _subtitle, _hint, _voteInfo, _chipText;
    private static Image _spot, _screenFlash, _voteFillImage;
    private static GameObject _continue, _voteBar, _reroll;
    private static HoverTile _continueTile, _rerollTile;
    private static TextMeshProUGUI _rerollLabel;
    private static Color _spotColor;
    private static Fx.Brackets _chipBrackets;
    /// <summary>
    /// _revealed means the outcome is showing and picking is over. _voteSet records whether this
    /// set was dealt as a crew vote, captured at Deal time.
    /// </summary>
    private static bool _open, _revealed, _voteSet;
    /// <summary>
    /// _mode is the step last dealt (1 reward, 2 mystery, 3 deadline, 0 none). _shownDealt is the
    /// deal counter of the cards on screen and _seenDealt the last counter OnState noticed; -1
    /// means none.
    /// </summary>
    private static int _mode, _shownDealt = -1, _seenDealt = -1, _localHover = -1, _pendingVote = -1;
    /// <summary>
    /// _clockTicked is the last countdown second that ticked and _chipAt the card index the host
    /// chip sits over. _othersVotes is -1 until the first count after a deal, so that first count
    /// plays no sound.
    /// </summary>
    private static int _lastVote = -1, _soundHover = -1, _clockTicked = -1, _chipAt = -1, _decrypts, _chipShows, _othersVotes;
    /// <summary>
    /// If the screen is closed while a step is still pending, Tick reopens it after this delay.
    /// </summary>
    private const float ReopenSeconds = 1f;
    /// <summary>
    /// Absolute Time.unscaledTime stamps; -1 means not scheduled. _dealAt is a delayed deal,
    /// _openAt an auto-open, _pendingUntil the end of a local vote's wait for its echo, _closeAt
    /// the auto-close after a firing, and _hoverSoundAt a rate limit.
    /// </summary>
    private static float _dealAt = -1f, _voteDeadline, _openAt = -1f, _pendingUntil, _closeAt = -1f, _hoverSoundAt;

    /// <summary>
    /// Set when a new deal is noticed while the screen is closed; Tick uses it to quit the terminal
    /// once for that deal.
    /// </summary>
    private static bool _leaveTerminal;
    /// <summary>
    /// Smoothed x of the host chip, eased toward the hovered card's slot.
    /// </summary>
    private static float _chipX;

    internal static bool IsOpen => _open;

    /// <summary>
    /// Returns the per-session state to its starting values so the next OnState treats any deal as
    /// new; the built canvas is kept.
    /// </summary>
    internal static void Reset() {
        _open = _revealed = _voteSet = false;
        _mode = Steps.None;
        _lastVote = _pendingVote = _localHover = _seenDealt = _shownDealt = -1;
        _chipAt = _clockTicked = _soundHover = -1;
        _dealAt = _openAt = -1f;
        // The cards go with their views; a scene teardown may have taken them already.
        foreach (var v in Views) if (v.Body != null) Object.Destroy(v.Body.parent.gameObject);
        Views.Clear();
        Tickers.Clear();
        Heard.Length = 0;
        _decrypts = _chipShows = 0;
        // The brackets are built with the canvas, so they are hidden rather than dropped.
        _chipBrackets?.Hide();
    }

    // Reduced animations cap every duration; off makes them instant.
    private static float Seconds(float full) => Fx.Mode switch {
        FxMode.Off => 0.001f,
        FxMode.Reduced => Mathf.Min(full, Fx.ReducedSeconds),
        _ => full,
    };
    /// <summary>
    /// Example: Reduced gives min(0.65, 0.12) = 0.12s. Off gives 0.001 rather than 0, so the
    /// progress divisions in Animate stay finite and finish in one frame.
    /// </summary>
    private static float DealSeconds => Seconds(DealTime);
    private static float FlipSeconds => Seconds(FlipTime);
    /// <summary>
    /// Speed per second for MoveTowards and Lerp. Reduced raises slow rates to at least 1/0.12 ≈
    /// 8.33, so a 0→1 ease takes at most 0.12s; Off uses 1000 to finish in one frame.
    /// </summary>
    private static float Rate(float perSecond) => Fx.Mode switch {
        FxMode.Off => 1000f,
        FxMode.Reduced => Mathf.Max(perSecond, 1f / Fx.ReducedSeconds),
        _ => perSecond,
    };

    // Every cue played is noted for the report when the set closes.
    private static void Sound(Cue cue, float volume = 1f, float pitch = 1f) {
        // The cue always plays; once Heard passes 600 characters, later cues are no longer noted.
        Sfx.Play(cue, volume, pitch);
        if (Heard.Length > 600) return;
        if (Heard.Length > 0) Heard.Append(", ");
        Heard.Append(cue);
    }

    /// <summary>
    /// Writes one log line that sums up the set, then clears the counters. Nothing is written when
    /// no sound, decrypt or chip was recorded. Deal and Hide both call it, so each set logs once.
    /// </summary>
    private static void Report() {
        if (Heard.Length == 0 && _decrypts == 0 && _chipShows == 0) return;
        // Vote sets have no chooser. The host never sees its own chip (Hovered hides it), so the
        // host's count shows how many times the chip was skipped.
        var chip = _voteSet ? "none (crew votes)" : Host.IsHost ? $"hidden on the host's screen ({_chipShows} shown)"
            : $"shown {_chipShows} time(s)";
        Plugin.Log.LogInfo($"Cards: set {_shownDealt} feel: sounds [{Heard}]; {_decrypts} decrypt(s); chooser chip {chip}; animations {Fx.Mode}");
        Heard.Length = 0;
        _decrypts = _chipShows = 0;
    }

    /// <summary>
    /// Duration is length × perCharacter, for example "ALL CLEAR" at 0.045 gives 9 × 0.045 =
    /// 0.405s. When Fx does not report the text as decrypting right after the call, nothing is
    /// counted or ticked. An older ticker for the same text is dropped, so a re-decrypt never ticks
    /// twice.
    /// </summary>
    private static void Decrypt(TMP_Text text, string final, float perCharacter, bool ticks) {
        if (text == null || string.IsNullOrEmpty(final)) return;
        float duration = final.Length * perCharacter;
        Fx.Decrypt(text, final, duration);
        if (!Fx.IsDecrypting(text)) return;
        _decrypts++;
        for (int i = Tickers.Count - 1; i >= 0; i--) if (Tickers[i].Text == text) Tickers.RemoveAt(i);
        if (ticks) Tickers.Add(new Ticker { Text = text, Start = Time.unscaledTime, Duration = duration, Length = final.Length });
    }

    // One key tick per three glyphs that settle.
    private static void TickTickers(float now) {
        // Letters are taken to settle linearly over the duration. Example: length 9, duration
        // 0.405s, at 0.2s t ≈ 0.494 and settled = floor(4.44) = 4; the previous 2 gives 2/3 = 0
        // against 4/3 = 1, so one tick plays. The loop runs backwards so RemoveAt skips no entry.
        // Ticker is a struct, so the updated copy has to be written back.
        for (int i = Tickers.Count - 1; i >= 0; i--) {
            var ticker = Tickers[i];
            float t = Mathf.Clamp01((now - ticker.Start) / ticker.Duration);
            int settled = Mathf.FloorToInt(t * ticker.Length);
            if (settled / 3 > ticker.Settled / 3) Sfx.Play(Cue.Key, 0.7f);
            ticker.Settled = settled;
            // Dropped when its text is gone, when it has finished, or when animations are no
            // longer in full mode.
            if (ticker.Text == null || t >= 1f || !Fx.Full) Tickers.RemoveAt(i);
            else Tickers[i] = ticker;
        }
    }

    /// <summary>
    /// A Dealt below the last seen means the counter started again, so _seenDealt is cleared and
    /// the value counts as new. A new deal while closed schedules an auto-open 7s away for step 1
    /// and 0.5s away otherwise, and flags a single exit from the terminal.
    /// </summary>
    internal static void OnState(RunState run) {
        if (run.Dealt < _seenDealt) _seenDealt = -1;
        if (run.Step != Steps.None && run.Dealt != _seenDealt) {
            _seenDealt = run.Dealt;
            if (!_open) {
                _openAt = Time.unscaledTime + (run.Step == Steps.Reward ? 7f : 0.5f);
                _leaveTerminal = true;
            }
        }
        // The deadline is rebuilt from the seconds left on each update, because unscaledTime is
        // local to each machine.
        if (run.Vote && run.Step != Steps.None) _voteDeadline = Time.unscaledTime + run.VoteLeft;
        // While closed only the scheduling above runs; Sync and ShowVotes need the built UI and
        // the current views.
        if (!_open) return;
        Sync(run);
        ShowVotes(run);
    }

    /// <summary>
    /// Does nothing if already open, if no step is pending, or if the player is missing, dead, off
    /// the ship phase, at the terminal, typing, or in a menu. Setting isMenuOpen claims the quick
    /// menu; Tick hides the screen as soon as anything clears that flag.
    /// </summary>
    internal static void Open() {
        var player = Client.Local;
        var round = StartOfRound.Instance;
        if (_open || Client.Run.Step == Steps.None || player == null || round == null || !round.inShipPhase || player.isPlayerDead
            || player.inTerminalMenu || player.isTypingChat || player.quickMenuManager == null || player.quickMenuManager.isMenuOpen) return;

        if (_canvas == null) Build();
        _canvas.gameObject.SetActive(true);
        Fx.CancelAll(_screenFlash);
        _screenFlash.color = Color.clear;
        _open = true;
        // Consumes any pending auto-open, so Tick will not schedule another while the screen is
        // open.
        _openAt = -1f;
        _shownDealt = -1; // the first sync deals whatever is in the run
        _mode = Steps.None;
        player.quickMenuManager.isMenuOpen = true;
        // Frees the cursor so the cards can be clicked.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        Sync(Client.Run);
    }

    /// <summary>
    /// Unlike Hide, this also releases the quick menu and locks the cursor again. If
    /// Client.Run.Step is still non-zero, Tick reopens the screen after ReopenSeconds.
    /// </summary>
    internal static void Close() {
        if (!_open) return;
        Hide();

        var player = Client.Local;
        if (player != null && player.quickMenuManager != null) player.quickMenuManager.isMenuOpen = false;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    /// <summary>
    /// Logs the set, clears any scheduled deal or close, and deactivates the canvas. Cursor and
    /// quick menu are left alone, for the cases where the game has already taken them back.
    /// </summary>
    private static void Hide() {
        Report();
        _open = false;
        _dealAt = _closeAt = -1f;
        if (_canvas != null) _canvas.gameObject.SetActive(false);
    }

    /// <summary>
    /// Per-frame driver. While closed, a pending step with no open scheduled gets one ReopenSeconds
    /// away. When that time comes and something still blocks Open, _openAt stays past due, so the
    /// attempt repeats every frame.
    /// </summary>
    internal static void Tick() {
        if (!_open) {
            if (_openAt < 0f && Client.Run.Step != Steps.None) _openAt = Time.unscaledTime + ReopenSeconds;
            if (_openAt >= 0f && Time.unscaledTime >= _openAt && Client.Run.Step != Steps.None) {
                // A fresh deal pulls the player out of the terminal once.
                var local = Client.Local;
                // With no Terminal in the scene, the quit is skipped.
                if (local != null && local.inTerminalMenu && _leaveTerminal) Object.FindObjectOfType<Terminal>()?.QuitTerminal(true);
                // Cleared either way, so the terminal is forced shut at most once per noticed
                // deal.
                _leaveTerminal = false;
                if (local != null && !local.inTerminalMenu && !local.isTypingChat && local.quickMenuManager != null && !local.quickMenuManager.isMenuOpen) Open();
            }
            return;
        }

        var player = Client.Local;
        var round = StartOfRound.Instance;
        // The end of the ship phase, death, or a cleared menu flag hides the screen without
        // restoring the cursor.
        if (player == null || round == null || !round.inShipPhase || player.isPlayerDead || player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen) {
            Hide();
            return;
        }

        // Auto-close set by Decided, 4s after a firing.
        if (_closeAt >= 0f && Time.unscaledTime >= _closeAt) { Close(); return; }

        // Delayed deal set by Sync after a reward pick. When it fires the run is read again: a
        // pending step deals its offers; a finished mystery pick (PickedStep 2) deals PickedFrom
        // and reveals it at once; anything else means the run reset, and the screen closes.
        if (_dealAt >= 0f && Time.unscaledTime >= _dealAt) {
            _dealAt = -1f;
            var run = Client.Run;
            if (run.Step != Steps.None) Deal(run.Offers, run.Step, run.Dealt);
            else if (run.PickedStep == Steps.Mystery) { Deal(run.PickedFrom, Steps.Mystery, run.Dealt); Reveal(run); }
            else Close(); // the run started over
        }

        // Animations update before keys are read, so a card reaches ReadyAt in the same frame that
        // a key can pick it.
        Animate();
        HandleKeys();
    }

    private static void HandleKeys() {
        var keys = Keyboard.current;
        if (keys == null) return;

        // Enter/Space work once the outcome is showing.
        if (_continue != null && _continue.activeSelf && (keys.spaceKey.wasPressedThisFrame || keys.enterKey.wasPressedThisFrame)) { Sound(Cue.Press); Close(); return; }
        // R works only while the reroll button is showing; TriggerReroll checks its own conditions
        // again.
        if (_reroll != null && _reroll.activeSelf && keys.rKey.wasPressedThisFrame) { TriggerReroll(); return; }

        // The number keys pick the cards on screen, left to right.
        var digitKeys = new Key[] { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5 };
        // Only the first number key pressed in a frame counts, and if that card is not pickable
        // the loop stops. A client that is not the host, on a set that is not a vote, does
        // nothing.
        for (int i = 0; i < Views.Count && i < digitKeys.Length; i++) {
            if (!keys[digitKeys[i]].wasPressedThisFrame) continue;
            var view = Views[i];
            if (!Pickable(view)) break;
            if (Client.Run.Vote) CastVote(view.Index);
            else if (Host.IsHost) Host.Pick(view.Index);
            break;
        }
    }

    // Only on the reward screen (step 1), host, right after a deal.
    private static void TriggerReroll() {
        // Sends only the request; new offers arrive later as a new deal through OnState.
        if (!Host.IsHost || _mode != Steps.Reward || _revealed || _dealAt >= 0f || Client.Run.Rerolls <= 0) return;
        Sound(Cue.Press); Net.SendReroll();
    }

    private static void RefreshRerollButton() {
        if (_reroll == null) return;
        // Shown under the same conditions as TriggerReroll, plus the run still at step 1, so the
        // button cannot linger after the step moves on. The label shows the count, for example "[
        // REROLL (2) ]".
        bool show = Host.IsHost && _mode == Steps.Reward && !_revealed && _dealAt < 0f && Client.Run.Step == Steps.Reward && Client.Run.Rerolls > 0;
        _reroll.SetActive(show);
        if (!show) return;
        if (_rerollLabel != null) _rerollLabel.text = $"[ REROLL ({Client.Run.Rerolls}) ]";
        _rerollTile?.Init();
    }

    /// <summary>
    /// With a step pending and its deal not yet shown, the screen either deals now or, straight
    /// after a reward pick, shows the pick first. Example: _mode 1, _shownDealt 4, run.Dealt 5,
    /// PickedStep 1 → ShowPick, then a deal 1.4s later. With no step pending, each outcome is shown
    /// once, guarded by _revealed. An unrevealed screen with no deal scheduled means the run reset.
    /// </summary>
    private static void Sync(RunState run) {
        if (run.Step != Steps.None) {
            if (_shownDealt != run.Dealt && _dealAt < 0f) {
                // A new deal right after a reward pick: the pick shows first, the deal follows.
                if (_mode == Steps.Reward && run.PickedStep == Steps.Reward && _shownDealt == run.Dealt - 1) { ShowPick(run.Picked); _dealAt = Time.unscaledTime + 1.4f; }
                else Deal(run.Offers, run.Step, run.Dealt);
            }
        } else if (_mode == Steps.Mystery && run.PickedStep == Steps.Mystery && !_revealed) Reveal(run);
        else if (_mode == Steps.Reward && run.PickedStep == Steps.Reward && _shownDealt == run.Dealt && !_revealed) Taken(run);
        else if (_mode == Steps.Bailout && run.PickedStep == Steps.Bailout && _shownDealt == run.Dealt && !_revealed) Decided(run);
        else if (!_revealed && _dealAt < 0f) Close(); // a restart
    }

    /// <summary>
    /// Logs the previous set, records the new counter and step, and takes the vote flag from the
    /// run at this moment. Each View's Body parent is its slot, so destroying it removes the whole
    /// card. Cards start 0.15s apart in full mode, 0.04s in reduced, and together when off; for
    /// example the third card starts 0.3s after the first in full mode.
    /// </summary>
    private static void Deal(List<Card> cards, int step, int dealt) {
        Report();
        _shownDealt = dealt;
        _mode = step;
        _revealed = false;
        _voteSet = Client.Run.Vote;
        _lastVote = _pendingVote = _localHover = _chipAt = _clockTicked = _soundHover = -1;
        // -1, so the first ShowVotes after a deal sets a baseline without playing the new-vote
        // sound.
        _othersVotes = -1;
        foreach (var v in Views) Object.Destroy(v.Body.parent.gameObject);
        Views.Clear();
        Tickers.Clear();

        float now = Time.unscaledTime;
        // The cards arrive one at a time, not as a spread.
        float gap = Fx.Full ? 0.15f : Fx.Mode == FxMode.Reduced ? 0.04f : 0f;
        // Steps 1 and 3 flip face up by themselves after landing; mystery cards (step 2) stay on
        // their backs until Reveal.
        for (int i = 0; i < cards.Count; i++) Views.Add(MakeView(i, cards.Count, cards[i], step != Steps.Mystery, now + gap * i));

        var who = HostName();
        if (step == Steps.Reward) {
            if (_voteSet) {
                Titles("QUOTA MET", White, "Vote for a reward card: new moons to fly to, and a bonus.");
                _hint.text = "Click a card to vote. You can change your vote until the time runs out, and the most votes wins.";
            } else {
                Titles("QUOTA MET", White, Host.IsHost ? "Take one reward card: new moons to fly to, and a bonus." : who + " is picking a reward card: new moons and a bonus.");
                _hint.text = Host.IsHost ? "Click a card to take it." : "Only the host picks. Everyone sees the pick.";
            }
        } else if (step == Steps.Bailout) {
            var time = TimeOfDay.Instance;
            // Adds "$sold of $quota sold." when TimeOfDay exists and leaves it out otherwise.
            var sold = time != null ? $" ${time.quotaFulfilled} of ${time.profitQuota} sold." : "";
            Titles("DEADLINE MISSED", Cards.TierColors[Cards.Doomed], "The quota wasn't met." + sold + " Once a run, the Company offers a bailout before the firing.");
            _hint.text = _voteSet ? "Click a card to vote. The most votes wins, and if nobody votes the crew takes the bailout."
                : Host.IsHost ? "Click a card to choose." : who + " chooses. Everyone sees the choice.";
        } else {
            Titles("MYSTERY CARD", White, "One bad, one middling, one good: from Doomed to Miracle. It stays for the run.");
            _hint.text = _voteSet ? "Vote blind. The most votes wins, and a tie is drawn at random."
            : Host.IsHost ? "Pick one blind." : who + " picks one blind.";
        }

        // Continue stays hidden until an outcome shows.
        _continue.SetActive(false);
        RefreshRerollButton();
        // ShowVotes returns at once unless this is a vote set for the current deal.
        ShowVotes(Client.Run);
    }

    // The picked card goes live; the others drop back.
    private static void ShowPick(int picked) {
        // Animate eases Pick and Drop toward these flags at Rate(3), about 0.33s in full mode.
        // ChosenAt starts the pop and the burst. A picked index of -1 or one out of range drops
        // every card.
        float now = Time.unscaledTime;
        foreach (var view in Views) {
            view.Chosen = view.Index == picked;
            view.Dropped = !view.Chosen;
            if (view.Chosen) view.ChosenAt = now;
        }
        _hint.text = _voteSet ? "The crew voted for this one." : "";
        // The reroll button is hidden directly, because RefreshRerollButton is not called on this
        // path.
        if (_reroll != null) _reroll.SetActive(false);
        Sound(Cue.Purchase);
    }

    // The pick turns at once; the other cards follow one after another.
    private static void Reveal(RunState run) {
        // Faces come from PickedFrom, so the face-down cards get their real content now. The pick
        // flips at once; the others start 0.9s later in full mode, 0.25s apart. Example: the two
        // other cards flip at +0.9s and +1.15s. Views beyond PickedFrom's count are left alone.
        _revealed = true;
        float now = Time.unscaledTime;
        float flipAt = now + (Fx.Full ? 0.9f : Fx.Mode == FxMode.Reduced ? 0.3f : 0f);
        float cascade = Fx.Full ? 0.25f : Fx.Mode == FxMode.Reduced ? 0.1f : 0f;
        foreach (var view in Views) if (view.Index < run.PickedFrom.Count) {
            view.Card = run.PickedFrom[view.Index];
            view.Chosen = view.Index == run.Picked;
            view.Dropped = !view.Chosen;
            view.FlipStart = view.Chosen ? now : flipAt;
            if (!view.Chosen) flipAt += cascade;
        }

        // Used only when Picked is in range; otherwise the title falls back to "ALL CLEAR" at tier
        // 0.
        var card = run.Picked >= 0 && run.Picked < run.PickedFrom.Count ? run.PickedFrom[run.Picked] : null;
        var debuff = card != null ? Cards.Debuff(card.Debuff) : null;
        // A negative tier is shown as tier 0.
        var tier = card != null && card.Tier >= 0 ? card.Tier : 0;
        var extras = card != null ? card.MoreDebuffs.ConvertAll(id => Cards.Debuff(id)).FindAll(item => item != null) : new List<DebuffInfo>();
        var title = debuff != null ? debuff.Name.ToUpperInvariant() : "ALL CLEAR";
        // Extra debuffs add a count, for example "NAME +2", and are listed by name in the
        // subtitle.
        if (extras.Count > 0) title += $" +{extras.Count}";
        var description = debuff != null ? debuff.Description : "Nothing bad this time.";
        if (extras.Count > 0) description = description + " And: " + string.Join(", ", extras.ConvertAll(item => item.Name)) + ".";
        // The outcome title decrypts at 0.045s per letter, twice the default pace.
        Titles(Cards.TierNames[tier] + ": " + title, Cards.TierColors[tier], description, 0.045f);

        _hint.text = (_voteSet ? "The crew's pick. " : "") + "The other two flip over too, so you see what you dodged.";
        _continue.SetActive(true);
        // The tile is set up again after it is activated.
        _continueTile.Init();
        Sound(Cue.Purchase);
    }

    /// <summary>
    /// Reward outcome: shows the pick and lists every moon the picked card opens, from
    /// Card.AllMoons.
    /// </summary>
    private static void Taken(RunState run) {
        _revealed = true;
        ShowPick(run.Picked);
        var card = run.Picked >= 0 && run.Picked < run.PickedFrom.Count ? run.PickedFrom[run.Picked] : null;
        var moons = card != null ? card.AllMoons() : new List<string>();
        Titles("CARD TAKEN", White, moons.Count > 0 ? "Now open: " + string.Join(", ", moons) + "." : "Every moon is open already.");
        _continue.SetActive(true);
        _continueTile.Init();
    }

    /// <summary>
    /// A bailout shows its day count and the catch; a debuff adds an injury cue and a red screen
    /// flash. A firing gets no Continue button and closes by itself 4s later through _closeAt.
    /// </summary>
    private static void Decided(RunState run) {
        _revealed = true;
        ShowPick(run.Picked);
        var card = run.Picked >= 0 && run.Picked < run.PickedFrom.Count ? run.PickedFrom[run.Picked] : null;
        // Any card whose Choice is not "bailout", or a missing pick, is shown as the firing.
        if (card != null && card.Choice == Bailout.Take) {
            var red = Cards.TierColors[Cards.Doomed];
            var debuff = Cards.Debuff(card.Debuff);
            Titles("BAILOUT TAKEN", Cards.TierColors[Cards.Blessed], $"{Bailout.Days} more days to meet the same quota." + (debuff != null ? " The catch: " + debuff.Name + ", for the rest of the run." : ""));
            // In a vote set with no votes at all, the hint says why the bailout won.
            if (_voteSet && run.Votes.Count == 0) _hint.text = "Nobody voted, so the crew takes the bailout.";
            if (debuff != null) { Sound(Cue.Injury); Fx.Flash(_screenFlash, red, 0.22f, 0.8f, true); }
            _continue.SetActive(true);
            _continueTile.Init();
        } else {
            Titles("FIRED", Cards.TierColors[Cards.Doomed], "The crew took the firing. The run starts over.");
            Sound(Cue.Warning);
            _closeAt = Time.unscaledTime + 4f;
        }
    }

    // The title decrypts one letter at a time; the subtitle fades in beside it.
    private static void Titles(string title, Color color, string subtitle, float perCharacter = 0.022222223f) {
        // The colour is set before the decrypt starts, so the first scrambled letters already
        // carry it.
        _title.color = color;
        // The default pace of 0.0222s per letter is about 45 letters a second.
        Decrypt(_title, title, perCharacter, ticks: true);
        _subtitle.text = subtitle;
        // Fades still running on the subtitle are cancelled, so a quick second call is not
        // overwritten by an older tween.
        Fx.CancelAll(_subtitle);
        _subtitle.alpha = 0f;
        Fx.Run(_subtitle, 0.4f, t => _subtitle.alpha = t, Ease.OutCubic, 0.2f);
    }

    /// <summary>
    /// The first entry of allPlayerScripts is taken as the host; "The host" stands in when the
    /// round or the list is missing.
    /// </summary>
    private static string HostName() {
        var round = StartOfRound.Instance;
        return round != null && round.allPlayerScripts != null && round.allPlayerScripts.Length > 0 ? round.allPlayerScripts[0].playerUsername : "The host";
    }

    /// <summary>
    /// Built once. Sibling order sets draw order: the dim backdrop, then the table (spotlight,
    /// cards, chip, texts, vote clock, buttons), then a full-screen flash and scanlines on top. The
    /// canvas is left inactive until Open.
    /// </summary>
    private static void Build() {
        Ui.Prepare();

        _canvas = Ui.Canvas("CalvoTec Cards", 95);
        var dim = Ui.Box(_canvas.transform, "Dim", new Color(0f, 0f, 0f, 0.975f));
        // The full-screen dim catches raycasts, so clicks stop at the overlay.
        dim.GetComponent<Image>().raycastTarget = true;
        Ui.Stretch(dim);
        _table = UiKit.Root(_canvas.transform, "Table");
        // Radial spotlight whose tint Animate eases toward the card in focus.
        _spot = Ui.Place(Ui.Box(_table, "Spotlight", Color.clear), 10f, 20f, 1900f, 1000f).GetComponent<Image>();
        _spot.sprite = Ui.Radial();

        _cards = Ui.Empty(_table, "Cards");
        Ui.Stretch(_cards);

        BuildChip();

        _title = Ui.Place(Ui.Text(_table, "", 58f, White, TextAlignmentOptions.Center), 0f, 70f, 1920f, 80f);
        _title.characterSpacing = 6f;
        _subtitle = Ui.Place(Ui.Text(_table, "", 26f, Grey, TextAlignmentOptions.Center), 260f, 150f, 1400f, 40f);
        _hint = Ui.Place(Ui.Text(_table, "", 24f, Grey, TextAlignmentOptions.Center), 0f, 884f, 1920f, 36f);
        _voteInfo = Ui.Place(Ui.Text(_table, "", 22f, White, TextAlignmentOptions.Center), 0f, 922f, 1920f, 30f);
        _voteInfo.characterSpacing = 3f;
        // A 600px track; its fuse child is resized each frame to the time left.
        var voteRow = Ui.Place(Ui.Box(_table, "Vote clock", new Color(1f, 1f, 1f, 0.06f)), 660f, 958f, BarWidth, 8f);
        _voteBar = voteRow.gameObject;
        _voteFill = Ui.Place(Ui.Box(voteRow, "Fuse", Ui.Main), 0f, 0f, BarWidth, 8f);
        _voteFillImage = _voteFill.GetComponent<Image>();

        // Same action as Enter or Space in HandleKeys.
        _continueTile = Ui.Place(Ui.Button(_table, "CONTINUE", 28f, () => { Sound(Cue.Press); Close(); }, White, Grey), 820f, 930f, 280f, 62f);
        _continue = _continueTile.gameObject;

        _rerollTile = Ui.Place(Ui.Button(_table, "REROLL", 21f, TriggerReroll, Ui.Main, Grey), 1600f, 74f, 240f, 48f);
        _reroll = _rerollTile.gameObject;
        // The label is kept so RefreshRerollButton can show the count.
        _rerollLabel = _reroll.GetComponentInChildren<TextMeshProUGUI>();
        _reroll.SetActive(false);

        _screenFlash = Ui.Box(_canvas.transform, "Flash", Color.clear).GetComponent<Image>();
        Ui.Stretch(_screenFlash.rectTransform);

        var lines = Ui.Empty(_canvas.transform, "Scanlines");
        var scan = lines.gameObject.AddComponent<RawImage>();
        scan.texture = Ui.Scanlines();
        // A uvRect height of 360 repeats the scanline texture 360 times down the screen.
        scan.uvRect = new Rect(0f, 0f, 1f, 360f);
        // Takes no clicks, so the cards below stay clickable.
        scan.raycastTarget = false;
        Ui.Stretch(scan.rectTransform);

        _canvas.gameObject.SetActive(false);
    }

    // The host's nametag: a framed chip over the card the host is pointing at.
    private static void BuildChip() {
        // Anchored at the table's top-left with its pivot at bottom centre, so anchoredPosition
        // (x, -210) puts the chip's bottom edge 210px below the top, centred on x.
        _chip = Ui.Empty(_table, "Chooser");
        _chip.anchorMax = _chip.anchorMin = new Vector2(0f, 1f);
        _chip.pivot = new Vector2(0.5f, 0f);
        Ui.Stretch(Ui.Box(_chip, "Fill", new Color(Ink.r, Ink.g, Ink.b, 0.9f)));
        UiKit.SoftFrame(_chip, new Color(White.r, White.g, White.b, 0.35f), 1f);

        var glyph = UiKit.Has(Arrow);
        _chipText = Ui.Text(_chip, "", 17f, White, TextAlignmentOptions.Center);
        _chipText.characterSpacing = 3f;
        _chipText.richText = false;
        Ui.Stretch(_chipText.rectTransform);
        if (!glyph) {
            // Without the arrow in the font, a small drawn one stands in.
            _chipText.rectTransform.offsetMin = new Vector2(22f, 0f);
            var arrow = Ui.Empty(_chip, "Arrow");
            arrow.pivot = arrow.anchorMin = arrow.anchorMax = new Vector2(0f, 0.5f);
            arrow.anchoredPosition = new Vector2(12f, -3f);
            arrow.sizeDelta = new Vector2(14f, 7f);
            // The mask clips the rotated square to a 14×7 box. With the diamond centred on the
            // box's top edge, only its lower half shows, as a downward point.
            arrow.gameObject.AddComponent<RectMask2D>();
            Diamond(arrow, new Vector2(0.5f, 1f), 0f, 0f, 10f, White);
        }

        _chip.gameObject.SetActive(false);
        // Created once; Hovered hides the brackets and attaches them again each time the chip
        // appears.
        _chipBrackets = Fx.NewBrackets(White, 8f, 2f, 7f, 3f);
    }

    /// <summary>
    /// Names over 14 characters are cut to 13 plus ".". The width is the text width plus 28px with
    /// the arrow glyph, or plus 50px when the drawn arrow takes the left 22px; the minimum is 90px.
    /// </summary>
    private static void NameChip() {
        var who = HostName().ToUpperInvariant();
        if (who.Length > 14) who = who.Substring(0, 13) + ".";
        var text = UiKit.Has(Arrow) ? Arrow + " " + who : who;
        _chipText.text = text;
        float wide = _chipText.GetPreferredValues(text).x + (UiKit.Has(Arrow) ? 28f : 50f);
        _chip.sizeDelta = new Vector2(Mathf.Max(90f, wide), 28f);
    }

    /// <summary>
    /// Offset of a card from the table centre. Spacing is 440px for up to three cards, 416 for
    /// four, and 362 for five or more. Example: with three cards, index 0 sits at -440 and index 2
    /// at +440; with five, index 0 sits at -724.
    /// </summary>
    private static float Slot(int index, int count) => (index - (count - 1) / 2f) * (count >= 5 ? 362f : count == 4 ? 416f : 440f);

    /// <summary>
    /// At five or more cards they scale to 0.9, so the 380px cards (342 scaled) fit inside the
    /// 362px spacing.
    /// </summary>
    private static float FitScale(int count) => count >= 5 ? 0.9f : 1f;

    private static View MakeView(int index, int count, Card card, bool reward, float dealStart) {
        float x = 960f + Slot(index, count) - CardWidth / 2f;
        var slot = Ui.Place(Ui.Empty(_cards, "Card"), x, Top, CardWidth, CardHeight);
        // Each later card goes beneath the earlier ones in draw order.
        slot.SetAsFirstSibling();
        slot.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f); // the whole card is clickable
        // By default a card can be picked once it has landed.
        var view = new View { Index = index, Card = card, DealStart = dealStart, ReadyAt = dealStart + DealSeconds };
        // Reward and deadline cards flip 0.1s after landing (at once when off) and can be picked
        // only after the flip. Full mode: 0.65 + 0.1 + 0.42 = ready 1.17s after the card's own
        // deal start.
        if (reward) { view.FlipStart = dealStart + DealSeconds + (Fx.Mode == FxMode.Off ? 0f : 0.1f) ; view.ReadyAt = view.FlipStart + FlipSeconds; }

        view.Body = Centered(Ui.Empty(slot, "Body"), CardWidth, CardHeight);
        // The moving art never blocks the pointer, so hover and click always land on the still
        // slot.
        view.Body.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;

        view.Halo = new Image[3];
        float[] halos = { 44f, 26f, 12f };
        // Three glow layers, 44, 26 and 12px larger than the card, drawn behind the frame.
        for (int i = 0; i < 3; i++) view.Halo[i] = Centered(Ui.Box(view.Body, "Glow", Color.clear), CardWidth + halos[i], CardHeight + halos[i]).GetComponent<Image>();
        view.Burst = Centered(Ui.Empty(view.Body, "Burst"), CardWidth, CardHeight);
        view.BurstLines = Edges(view.Burst, 4f);

        var back = Ui.Box(view.Body, "Frame", CardFill);
        Ui.Stretch(back);
        // The Outline is the card's coloured rim; Back and the face builders recolour it.
        view.Edge = back.gameObject.AddComponent<Outline>();
        view.Edge.effectDistance = new Vector2(3f, -3f);
        view.Content = Ui.Empty(view.Body, "Content");
        Ui.Stretch(view.Content);

        Back(view, reward);

        // RectMask2D keeps the shine inside the card.
        var clip = Centered(Ui.Empty(view.Body, "Clip"), CardWidth - 6, CardHeight - 6);
        clip.gameObject.AddComponent<RectMask2D>();
        // A 120px band taller than the card and tilted -22° still covers the card's full height as
        // it sweeps across.
        view.Shine = Centered(Ui.Box(clip, "Shine", Color.clear), 120f, CardHeight + 378f);
        view.Shine.localRotation = Quaternion.Euler(0f, 0f, -22f);
        view.ShineImage = view.Shine.GetComponent<Image>();
        view.ShineImage.sprite = Ui.Band();
        view.Sparks = MakeSparks(view.Body, 10);
        view.Flash = Ui.Box(view.Body, "Flash", Color.clear).GetComponent<Image>();
        Ui.Stretch(view.Flash.rectTransform);
        // Slightly larger than the card, so darkening a dropped card also covers its rim.
        view.Shade = Centered(Ui.Box(view.Body, "Shade", Color.clear), CardWidth + 12f, CardHeight + 12f).GetComponent<Image>();

        view.Ribbon = Ui.Empty(view.Body, "Your vote");
        view.Ribbon.anchorMax = view.Ribbon.anchorMin = new Vector2(0.5f, 0f);
        view.Ribbon.pivot = new Vector2(0.5f, 0.5f);
        view.Ribbon.anchoredPosition = Vector2.zero;
        view.Ribbon.sizeDelta = new Vector2(180f, 34f);
        view.RibbonGroup = view.Ribbon.gameObject.AddComponent<CanvasGroup>();
        var tag = Ui.Box(view.Ribbon, "Fill", Color.white);
        Ui.Stretch(tag);
        view.RibbonFill = tag.GetComponent<Image>();
        var tagName = Ui.Text(view.Ribbon, "YOUR VOTE", 19f, Ink, TextAlignmentOptions.Center);
        tagName.fontStyle = FontStyles.Bold;
        tagName.characterSpacing = 4f;
        Ui.Stretch(tagName.rectTransform);
        view.Ribbon.gameObject.SetActive(false);

        // Vote badge at the top-right corner: a dark 46px diamond under a 38px coloured one, with
        // the count on top.
        view.Badge = Ui.Empty(view.Body, "Votes");
        view.Badge.anchorMax = view.Badge.anchorMin = new Vector2(1f, 1f);
        view.Badge.pivot = new Vector2(0.5f, 0.5f);
        view.Badge.anchoredPosition = new Vector2(-10f, -10f);
        view.Badge.sizeDelta = new Vector2(Gap, Gap);
        view.BadgeGroup = view.Badge.gameObject.AddComponent<CanvasGroup>();
        Diamond(view.Badge, new Vector2(0.5f, 0.5f), 0f, 0f, 46f, CardFill);
        view.BadgeFill = Diamond(view.Badge, new Vector2(0.5f, 0.5f), 0f, 0f, 38f, Color.white);
        view.BadgeText = Ui.Text(view.Badge, "", 26f, Ink, TextAlignmentOptions.Center);
        view.BadgeText.fontStyle = FontStyles.Bold;
        Ui.Stretch(view.BadgeText.rectTransform);
        view.Badge.gameObject.SetActive(false);

        // The voters' names sit under the card.
        view.Chips = Ui.Place(Ui.Empty(slot, "Voters"), 0f, 570f, CardWidth, Gap);
        view.ChipsGroup = view.Chips.gameObject.AddComponent<CanvasGroup>();

        // The click is on the slot, not the moving card.
        var button = slot.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        // Pickable is checked again at click time, since the run may have moved on since the
        // hover.
        button.onClick.AddListener(() => { if (!Pickable(view)) return; if (Client.Run.Vote) CastVote(view.Index); else if (Host.IsHost) Host.Pick(view.Index); });

        var trigger = slot.gameObject.AddComponent<EventTrigger>();
        // The local hover is always recorded; on picks that are not votes, the index also goes to
        // Host.SetHover, whose value comes back as run.Hover.
        AddTrigger(trigger, EventTriggerType.PointerEnter, () => { _localHover = view.Index; if (!Client.Run.Vote && Pickable(view)) Host.SetHover(view.Index); });
        // Cleared only if it still points at this card, so a late exit from the previous card
        // cannot undo the enter on the next one.
        AddTrigger(trigger, EventTriggerType.PointerExit, () => { if (_localHover == view.Index) _localHover = -1; if (!Client.Run.Vote && Client.Run.Hover == view.Index) Host.SetHover(-1); });
        return view;
    }

    /// <summary>
    /// Everything must hold: no outcome showing, no delayed deal, the card neither chosen nor
    /// dropped, the run still on this step and deal, and the card past its ReadyAt. A stale click
    /// after the run moves on does nothing.
    /// </summary>
    private static bool Pickable(View view) => !_revealed && _dealAt < 0f && !view.Chosen && !view.Dropped
        && Client.Run.Step == _mode && Client.Run.Dealt == _shownDealt && Time.unscaledTime >= view.ReadyAt;

    /// <summary>
    /// True only for a set dealt as a vote that is still open in the run for this same step and
    /// deal; it drives the vote clock, the countdown and MyVote.
    /// </summary>
    private static bool Voting => _voteSet && Client.Run.Vote && Client.Run.Step == _mode && Client.Run.Dealt == _shownDealt && !_revealed && _dealAt < 0f;

    private static void CastVote(int index) {
        // Clicking the card already voted for sends nothing.
        if (MyVote(Client.Run) == index) return;
        _pendingVote = index; // held until the host echoes it back
        _pendingUntil = Time.unscaledTime + 2f;
        Sound(Cue.Press);
        Net.SendVote(index);
        ShowVotes(Client.Run);
    }

    /// <summary>
    /// Client id 0 is used when no NetworkManager exists.
    /// </summary>
    private static ulong LocalId => NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0;

    /// <summary>
    /// Connected players plus one, or 1 without a round; Animate treats it as the number of voters.
    /// </summary>
    private static int Crew => StartOfRound.Instance != null ? StartOfRound.Instance.connectedPlayersAmount + 1 : 1;

    // Your vote as the host last sent it, unless a newer local one is still on its way.
    private static int MyVote(RunState run) {
        var me = LocalId;
        int acted = -1;
        foreach (var vote in run.Votes) if (vote.Client == me) acted = vote.Card;
        if (_pendingVote >= 0) {
            if (acted == _pendingVote || Time.unscaledTime >= _pendingUntil) _pendingVote = -1;
            else return _pendingVote;
        }
        return acted;
    }

    /// <summary>
    /// Works only for a vote set on the current step and deal. A soft cue plays when other players'
    /// votes increase; your own do not count.
    /// </summary>
    private static void ShowVotes(RunState run) {
        if (!_voteSet || !run.Vote || run.Step != _mode || run.Dealt != _shownDealt) return;

        var me = LocalId;
        int others = 0;
        foreach (var vote in run.Votes) if (vote.Client != me) others++;
        if (_othersVotes >= 0 && others > _othersVotes) Sound(Cue.Select, volume: 0.4f);
        _othersVotes = others;
        foreach (var view in Views) {
            // Your own vote leads the list.
            var mine = new List<CardVote>();
            foreach (var vote in run.Votes) if (vote.Card == view.Index && vote.Client == me) mine.Add(vote);
            foreach (var vote in run.Votes) if (vote.Card == view.Index && vote.Client != me) mine.Add(vote);
            // The badge pops only when a card gains votes, not when it loses them.
            if (mine.Count > view.Votes) view.PopAt = Time.unscaledTime;
            view.Votes = mine.Count;
            view.BadgeText.text = mine.Count.ToString();

            // The key lists client and name pairs in display order, so a changed vote, a new voter
            // or a rename rebuilds the chips.
            var key = string.Join("|", mine.ConvertAll(vote => vote.Client + ":" + vote.Name));
            if (key == view.ChipKey) continue; // only redo the names when who picked what changed
            view.ChipKey = key;

            Chips(view, mine, me);
        }
    }

    /// <summary>
    /// Chips are built first and placed afterwards. Example: 8 votes → showing 5, so five names and
    /// a "+3" counter. Exactly 6 votes → showing 6; the loop reaches i = 6, the counter is skipped
    /// by the break, and all six names show.
    /// </summary>
    private static void Chips(View view, List<CardVote> votes, ulong me) {
        Ui.Clear(view.Chips);
        var boxes = new List<RectTransform>();
        var widths = new List<float>();
        int showing = votes.Count > MaxChips ? MaxChips - 1 : votes.Count; // past MaxChips, the last chip counts the rest
        for (int i = 0; i <= showing; i++) {
            bool counter = i == showing;
            if (counter && showing == votes.Count) break;

            bool mine = !counter && votes[i].Client == me;
            // A null name shows as "PLAYER"; names over 12 characters are cut to 11 plus ".".
            var name = counter ? $"+{votes.Count - showing}" : (votes[i].Name ?? "PLAYER").ToUpperInvariant();
            if (name.Length > 12) name = name.Substring(0, 11) + ".";
            // Yours is solid.
            var box = Ui.Box(view.Chips, "Voter", mine ? view.Color : new Color(view.Color.r, view.Color.g, view.Color.b, 0.16f));
            var tag = Ui.Text(box, name, 15f, mine ? Ink : White, TextAlignmentOptions.Center);
            tag.richText = false;
            if (mine) tag.fontStyle = FontStyles.Bold;
            Ui.Stretch(tag.rectTransform);
            boxes.Add(box);
            // Width is the text's preferred width plus 18px padding.
            widths.Add(tag.GetPreferredValues(name).x + 18f);
        }

        // Centred rows as wide as the card.
        int row = 0;
        // Greedy rows: chips are added while the total with 6px gaps fits 380px, and each row is
        // centred 32px below the last. Example widths 100, 120, 150: 100 + 6 + 120 = 226 fits,
        // adding 150 gives 382, so row one starts at (380 − 226)/2 = 77 and row two holds 150 at
        // 115. A chip wider than the card gets a row of its own.
        float y = 0f;
        while (row < boxes.Count) {
            int last = row;
            float wide = widths[row];
            while (last + 1 < boxes.Count && wide + 6f + widths[last + 1] <= CardWidth)
                wide += 6f + widths[++last];

            float x = (CardWidth - wide) / 2f;
            for (int i = row; i <= last; i++) {
                Ui.Place(boxes[i], x, y, widths[i], 26f);
                x += widths[i] + 6f;
            }
            row = last + 1;
            y += 32f;
        }
    }

    private static void AddTrigger(EventTrigger trigger, EventTriggerType type, System.Action action) {
        var entry = new EventTrigger.Entry { eventID = type };
        // The event data is ignored; the action takes no arguments.
        entry.callback.AddListener(_ => action());
        trigger.triggers.Add(entry);
    }

    private static RectTransform Centered(RectTransform rect, float width, float height) {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    /// <summary>
    /// Four lines set inside the rect along its top, bottom, left and right edges. Anchors stretch
    /// each along its side, and the pivot keeps it inside, for example the right line's pivot x of
    /// 1.
    /// </summary>
    private static Image[] Edges(RectTransform rect, float width) {
        var corners = new[] { new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(1f, 0f) };
        var opposite = new[] { new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        var lines = new Image[4];
        for (int i = 0; i < 4; i++) {
            var line = Ui.Box(rect, "Edge", Color.clear);
            line.anchorMin = corners[i];
            line.anchorMax = opposite[i];
            line.pivot = new Vector2(i == 3 ? 1f : 0f, i == 0 ? 1f : 0f);
            line.anchoredPosition = Vector2.zero;
            line.sizeDelta = i < 2 ? new Vector2(0f, width) : new Vector2(width, 0f);
            lines[i] = line.GetComponent<Image>();
        }
        return lines;
    }

    /// <summary>
    /// A square turned 45°, so its tip-to-tip span is size × √2, for example 46 → about 65px.
    /// </summary>
    private static Image Diamond(Transform parent, Vector2 anchor, float x, float y, float size, Color color) {
        var gem = Ui.Box(parent, "Gem", color);
        gem.anchorMin = gem.anchorMax = anchor;
        gem.pivot = new Vector2(0.5f, 0.5f);
        gem.anchoredPosition = new Vector2(x, y);
        gem.sizeDelta = new Vector2(size, size);
        gem.localRotation = Quaternion.Euler(0f, 0f, 45f);
        return gem.GetComponent<Image>();
    }

    // Each spark is a cross of two rays and a small diamond core.
    private static Spark[] MakeSparks(Transform body, int count) {
        // Zero-size centred parent, so spark positions are offsets from the card centre. Every
        // part starts clear and is shown only by Sparkle.
        var pivot = Centered(Ui.Empty(body, "Sparks"), 0f, 0f);
        var sparks = new Spark[count];
        for (int i = 0; i < sparks.Length; i++) {
            var spark = Centered(Ui.Empty(pivot, "Spark"), 22f, 22f);
            var horizontal = Centered(Ui.Box(spark, "Ray", Color.clear), 22f, 2f).GetComponent<Image>();
            var vertical = Centered(Ui.Box(spark, "Ray", Color.clear), 2f, 22f).GetComponent<Image>();
            var core = Centered(Ui.Box(spark, "Core", Color.clear), 6f, 6f);
            core.localRotation = Quaternion.Euler(0f, 0f, 45f);
            sparks[i] = new Spark { Rect = spark, Parts = new[] { horizontal, vertical, core.GetComponent<Image>() } };
        }
        return sparks;
    }

    // The face's own border: 1px lines 14px in, with 3px corner ticks.
    private static void InnerBorder(View view) {
        // Lines at 35% alpha and corner ticks at 95%, each tick 26px long. i's low bit picks left
        // or right, and i ≥ 2 picks the opposite edge.
        var dim = new Color(view.Color.r, view.Color.g, view.Color.b, 0.35f);
        var line = new Color(view.Color.r, view.Color.g, view.Color.b, 0.95f);
        Ui.Place(Ui.Box(view.Content, "Border", dim), 14f, 14f, CardWidth - 28f, 1f);
        Ui.Place(Ui.Box(view.Content, "Border", dim), 14f, CardHeight - 15f, CardWidth - 28f, 1f);
        Ui.Place(Ui.Box(view.Content, "Border", dim), 14f, 14f, 1f, CardHeight - 28f);
        Ui.Place(Ui.Box(view.Content, "Border", dim), CardWidth - 15f, 14f, 1f, CardHeight - 28f);
        for (int i = 0; i < 4; i++) {
            bool onRight = i % 2 == 1, onTop = i >= 2;
            float x = onRight ? CardWidth - 40f : 14f;
            float y = onTop ? CardHeight - 17f : 14f;
            Ui.Place(Ui.Box(view.Content, "Corner", line), x, y, 26f, 3f);
            Ui.Place(Ui.Box(view.Content, "Corner", line), onRight ? CardWidth - 17f : 14f, onTop ? CardHeight - 40f : 14f, 3f, 26f);
        }
    }

    // A row of gems on the card's top edge, 30px apart.
    private static void Gems(View view, int count) {
        // Only the small centre diamond of each gem is kept, because Animate pulses just that one.
        // Example: count 3 puts gems at x = -30, 0, 30.
        view.Gems.Clear();
        var anchor = new Vector2(0.5f, 1f);
        for (int i = 0; i < count; i++) {
            float x = (i - (count - 1) / 2f) * 30f;
            Diamond(view.Content, anchor, x, 0f, 26f, CardFill);
            Diamond(view.Content, anchor, x, 0f, 18f, view.Color);
            view.Gems.Add(Diamond(view.Content, anchor, x, 0f, 6f, new Color(1f, 1f, 1f, 0.8f)));
        }
    }

    private static void Back(View view, bool reward) {
        // The card face starts from scratch each time; Face also clears Content before it builds.
        Ui.Clear(view.Content);
        view.Color = BackColor;
        view.Edge.effectColor = new Color(BackColor.r, BackColor.g, BackColor.b, 0.7f);
        if (!reward) {
            // Only mystery backs get moving static; reward and deadline backs are plain.
            view.Static = Ui.Empty(view.Content, "Static").gameObject.AddComponent<RawImage>();
            view.Static.texture = UiKit.Noise();
            view.Static.color = new Color(1f, 1f, 1f, 0.04f);
            view.Static.raycastTarget = false;
            view.Static.uvRect = new Rect(0f, 0f, CardWidth / StaticTexel, CardHeight / StaticTexel);
            Ui.Stretch(view.Static.rectTransform);
            view.Static.rectTransform.offsetMin = new Vector2(4f, 4f); // inside the frame, not across it
            view.Static.rectTransform.offsetMax = new Vector2(-4f, -4f);
        }
        InnerBorder(view);
        Gems(view, 1);

        var mark = Ui.Place(Ui.Text(view.Content, "?", 230f, new Color(BackColor.r, BackColor.g, BackColor.b, 0.85f), TextAlignmentOptions.Center), 0f, 110f, CardWidth, 260f);
        // Only the mystery "?" is kept, for Animate's hover glitch.
        if (!reward) view.Mark = mark;
        // "MYSTERY" for mystery cards, "DEADLINE" for cards with a Choice, "QUOTA CARD" otherwise.
        var label = Ui.Text(view.Content, !reward ? "MYSTERY" : string.IsNullOrEmpty(view.Card.Choice) ? "QUOTA CARD" : "DEADLINE", 26f, Grey, TextAlignmentOptions.Center);
        label.characterSpacing = 10f;
        Ui.Place(label, 0f, 450f, CardWidth, 40f);
    }

    // A reward card wears its rarity: a new moon (or a blessing), then its bonuses.
    private static void Face(View view) {
        // Static and Mark are cleared, so Animate stops touching the destroyed back. Cards with a
        // Choice get ChoiceFace, cards with Tier ≥ 0 get MysteryFace, and the rest are reward
        // cards with rarity+1 gems.
        Ui.Clear(view.Content);
        view.Static = null;
        view.Mark = null;
        var card = view.Card;

        if (!string.IsNullOrEmpty(card.Choice)) { ChoiceFace(view, card); return; }

        if (card.Tier >= 0) { MysteryFace(view, card); return; }

        int rarity = Mathf.Clamp(card.Rarity, Cards.Common, Cards.Legendary);
        view.Color = Cards.RarityColors[rarity];
        view.Edge.effectColor = view.Color;
        InnerBorder(view);
        Gems(view, rarity + 1);
        Header(view, Cards.RarityNames[rarity]);

        // y is the top of the next block; each branch below moves it down.
        float y = 90f;
        if (!string.IsNullOrEmpty(card.Moon)) {
            Ui.Place(Ui.Text(view.Content, "NEW MOON", 18f, Grey, TextAlignmentOptions.Center), 0f, y, CardWidth, 26f);
            var name = Ui.Text(view.Content, card.Moon.ToUpperInvariant(), 46f, Moons.TierColor(card.Moon), TextAlignmentOptions.Center);
            name.enableAutoSizing = true;
            name.fontSizeMin = 24f; name.fontSizeMax = 46f;
            name.richText = false;
            Ui.Place(name, 20f, y + 26f, CardWidth - 40f, Gap);
            Decrypt(name, card.Moon.ToUpperInvariant(), 0.018f, ticks: false);
            var caption = Moons.Caption(card.Moon);
            var tierText = $"TIER {Moons.TierOf(card.Moon)}";
            // A caption that starts with "TIER n" has that prefix rewritten through Moons.InTier.
            if (caption.StartsWith(tierText)) caption = Moons.InTier(Moons.TierOf(card.Moon), tierText) + caption.Substring(tierText.Length);
            Ui.Place(Ui.Text(view.Content, caption, 20f, Grey, TextAlignmentOptions.Center), 0f, y + 88f, CardWidth, 28f);
            if (card.MoreMoons.Count > 0) {
                // Angle brackets are removed from extra moon names, so with richText on, only the
                // markup InTier adds is read.
                var extra = card.MoreMoons.ConvertAll(other => Moons.InTier(Moons.TierOf(other), other.ToUpperInvariant().Replace("<", "").Replace(">", "")));
                var rest = Ui.Text(view.Content, "+ " + string.Join("  + ", extra), 24f, White, TextAlignmentOptions.Center, wrap: true);
                rest.richText = true; rest.enableAutoSizing = true;
                rest.fontSizeMin = 16f; rest.fontSizeMax = 24f;
                Ui.Place(rest, 20f, y + 118f, CardWidth - 40f, Gap);
                y += 64f;
            } else if (Views.Exists(other => other != view && other.Card != null && string.IsNullOrEmpty(other.Card.Choice) && !string.IsNullOrEmpty(other.Card.Moon) && other.Card.MoreMoons?.Count > 0)) y += 64f; // keep the cards the same height
            Line(view, y + 128f);
            y += 148f;
        } else {
            var blessing = Cards.Debuff(card.Blessing);
            if (blessing != null) {
                Ui.Place(Ui.Text(view.Content, "EVERY MOON IS OPEN  ·  A BLESSING", 18f, Grey, TextAlignmentOptions.Center), 0f, y, CardWidth, 26f);
                var blessingName = blessing.Name.ToUpperInvariant();
                var name = Ui.Text(view.Content, blessingName, 38f, Cards.TierColors[Cards.Blessed], TextAlignmentOptions.Center);
                name.enableAutoSizing = true;
                name.fontSizeMin = 22f; name.fontSizeMax = 38f;
                name.richText = false;
                Ui.Place(name, 20f, y + 26f, CardWidth - 40f, Gap);
                Decrypt(name, blessingName, 0.018f, ticks: false);
                var what = Ui.Text(view.Content, blessing.Description, 20f, Grey, TextAlignmentOptions.Center, wrap: true);
                Ui.Place(what, 20f, y + 88f, CardWidth - 40f, 52f);
                Line(view, y + 146f);
                y += 166f;
            } else {
                Ui.Place(Ui.Text(view.Content, "EVERY MOON IS OPEN", 18f, Grey, TextAlignmentOptions.Center), 0f, y, CardWidth, 26f);
                y += 50f;
            }
        }

        // The bonuses share what's left of the card.
        float row = (CardHeight - 40f - y) / Mathf.Max(1, card.Bonuses.Count);
        foreach (var bonus in card.Bonuses) {
            Ui.Place(Ui.Text(view.Content, Cards.Title(bonus), 28f, White, TextAlignmentOptions.Center, wrap: true), 28f, y, CardWidth - 56f, 72f);
            var sub = Ui.Text(view.Content, Cards.Detail(bonus), 20f, Grey, TextAlignmentOptions.Top, wrap: true);
            Ui.Place(sub, 36f, y + 74f, CardWidth - 72f, row - 80f);
            y += row;
        }
    }

    private static void MysteryFace(View view, Card card) {
        // Tiers that fail Cards.IsTier show as tier 0.
        int tier = Cards.IsTier(card.Tier) ? card.Tier : 0;
        var debuff = Cards.Debuff(card.Debuff);
        view.Color = Cards.TierColors[tier];
        view.Edge.effectColor = view.Color;
        InnerBorder(view);
        int rank = Cards.Rank(tier);
        // A negative rank gives |rank| gems and a rank of zero or more gives rank+1: rank -2 → 2,
        // rank 0 → 1, rank 3 → 4.
        Gems(view, rank < 0 ? -rank : rank + 1);
        Header(view, Cards.TierNames[tier]);

        string title = debuff != null ? debuff.Name.ToUpperInvariant() : "ALL CLEAR";
        var extras = card.MoreDebuffs.ConvertAll(Cards.Debuff).FindAll(item => item != null);
        var name = Ui.Text(view.Content, title, 38f, White, TextAlignmentOptions.Center, wrap: true);
        name.richText = false;
        Ui.Place(name, 28f, 110f, CardWidth - 56f, extras.Count > 0 ? 100 : 120);
        // The chosen card's name decrypts slowly and ticks; the other cards decrypt fast and
        // silently.
        Decrypt(name, title, view.Chosen ? 0.045f : 0.018f, view.Chosen);
        string what = debuff != null ? debuff.Description : "Nothing bad this time.";
        if (extras.Count == 0) Ui.Place(Ui.Text(view.Content, what, 22f, Grey, TextAlignmentOptions.Top, wrap: true), 36f, 250f, CardWidth - 72f, 160f);
        else {
            Ui.Place(Ui.Text(view.Content, what, 20f, Grey, TextAlignmentOptions.Top, wrap: true), 36f, 214f, CardWidth - 72f, 80f);
            // Each extra debuff takes 72px: a 30px name, then a 40px description that shrinks to
            // fit.
            float at = 296f; // past the name and its copy
            foreach (var extra in extras) {
                var item = Ui.Text(view.Content, "+ " + extra.Name.ToUpperInvariant(), 24f, Cards.TierColors[extra.Tier], TextAlignmentOptions.Center);
                item.richText = false;
                Ui.Place(item, 20f, at, CardWidth - 40f, 30f);
                var copy = Ui.Text(view.Content, extra.Description, 17f, Grey, TextAlignmentOptions.Top, wrap: true);
                copy.enableAutoSizing = true; copy.fontSizeMin = 11f; copy.fontSizeMax = 17f; // descriptions vary; a long one scales rather than clips
                Ui.Place(copy, 36f, at + 30f, CardWidth - 72f, 40f);
                at += 72f;
            }
        }
        // Chosen: "STACK n OF m" with n at least 1. Not chosen: "YOU HAVE n OF m" for stacking
        // debuffs, otherwise "ALREADY IN THE RUN" or "DODGED". Example: MaxStacks 3 with a count
        // of 0 on the chosen card reads "STACK 1 OF 3".
        if (debuff != null) {
            int held = Client.Run.Count(debuff.Id);
            string stacks = debuff.MaxStacks > 1 ? $"STACK {Mathf.Max(1, held)} OF {debuff.MaxStacks}" : "NOW IN THE RUN";
            if (!view.Chosen) stacks = debuff.MaxStacks > 1 ? $"YOU HAVE {held} OF {debuff.MaxStacks}" : held > 0 ? "ALREADY IN THE RUN" : "DODGED";
            Ui.Place(Ui.Text(view.Content, stacks, 20f, view.Color, TextAlignmentOptions.Center), 0f, 450f, CardWidth, 30f);
        }
    }

    // The deadline's two cards: the bailout and the firing.
    private static void ChoiceFace(View view, Card card) {
        // Only "bailout" gets the bailout face; any other choice is the firing. Colour is tier 3
        // for the bailout and tier 2 for the firing.
        bool bail = card.Choice == Bailout.Take;
        view.Color = Cards.TierColors[bail ? Cards.Blessed : Cards.Doomed];
        view.Edge.effectColor = view.Color;
        InnerBorder(view);
        Gems(view, 1);
        Header(view, bail ? "BAILOUT" : "GET FIRED");

        var head = Ui.Text(view.Content, bail ? $"{Bailout.Days} MORE DAYS" : "START OVER", 40f, White, TextAlignmentOptions.Center);
        head.richText = false;
        Ui.Place(head, 20f, 100f, CardWidth - 40f, Gap);
        Decrypt(head, head.text, 0.018f, ticks: false);

        string what = bail ? "The deadline moves back a full quota period. The quota stays the same, and what you sold still counts."
            : "The ship is cleared and the run starts over: every moon locks again and the debuffs go.";
        Ui.Place(Ui.Text(view.Content, what, 21f, Grey, TextAlignmentOptions.Top, wrap: true), 36f, 172f, CardWidth - 72f, 120f);

        if (bail) {
            // Without a catch debuff the name reads "NONE" and the copy explains why.
            var debuff = Cards.Debuff(card.Debuff);
            Ui.Place(Ui.Text(view.Content, "THE CATCH", 18f, Grey, TextAlignmentOptions.Center), 0f, 300f, CardWidth, 26f);
            var name = Ui.Text(view.Content, debuff != null ? debuff.Name.ToUpperInvariant() : "NONE", 28f, debuff != null ? Cards.TierColors[Cards.Doomed] : White, TextAlignmentOptions.Center);
            name.richText = false;
            name.enableAutoSizing = true; name.fontSizeMin = 18f; name.fontSizeMax = 28f;
            Ui.Place(name, 20f, 326f, CardWidth - 40f, 36f);
            var why = Ui.Text(view.Content, debuff != null ? debuff.Description : "Every Doomed debuff is in the run already.", 18f, Grey, TextAlignmentOptions.Top, wrap: true);
            why.enableAutoSizing = true; why.fontSizeMin = 12f; why.fontSizeMax = 18f;
            Ui.Place(why, 36f, 364f, CardWidth - 72f, 72f);
        }

        Ui.Place(Ui.Text(view.Content, bail ? "ONCE A RUN" : "BACK TO THE FIRST QUOTA", 20f, view.Color, TextAlignmentOptions.Center), 0f, 450f, CardWidth, 30f);
    }

    private static void Header(View view, string text) {
        var head = Ui.Text(view.Content, text, 26f, view.Color, TextAlignmentOptions.Center);
        head.characterSpacing = 8f;
        Ui.Place(head, 0f, 26f, CardWidth, 34f);
        // A divider under the header, at y 70.
        Line(view, 70f);
    }

    private static void Line(View view, float y) {
        // 300px wide and placed 40px in, so it is centred on the 380px card.
        Ui.Place(Ui.Box(view.Content, "Line", new Color(view.Color.r, view.Color.g, view.Color.b, 0.45f)), 40f, y, 300f, 2f);
    }

    // The moment a card shows its face: a cue, and on the picked mystery card a shake and a flash by rank.
    private static void Turned(View view, float now) {
        // Every card that turns gets the face flash. Reward cards: Flip for rarity 0–1, Chime
        // above, and rarity 4 also gets a tick and a screen flash. Mystery cards react only when
        // chosen: the shake size by rank is 16, 11, 7, 3 or 0px, and the flash is 0.17 at rank 3,
        // 0.16 at rank -3 or lower, and 0.06 for ranks 0 to -2.
        view.FlashAt = now;
        if (!string.IsNullOrEmpty(view.Card.Choice)) {
            Sound(view.Card.Choice == Bailout.Take ? Cue.Flip : Cue.Reveal);
            return;
        }
        if (view.Card.Tier < 0) {
            int rarity = Mathf.Clamp(view.Card.Rarity, Cards.Common, Cards.Legendary);
            Sound(rarity <= Cards.Uncommon ? Cue.Flip : Cue.Chime);
            if (rarity != Cards.Legendary) return;
            Sound(Cue.TickDone);
            Fx.Flash(_screenFlash, view.Color, 0.08f, 0.8f, true);
            return;
        }
        if (!view.Chosen) return;
        view.ChosenAt = now;
        view.ShakeAt = now;
        int rank = Cards.Rank(view.Card.Tier);
        view.ShakeSize = rank >= 4 ? 16f : rank == 3 ? 11f : rank == 2 ? 7f : rank == 1 ? 3f : 0f;
        Sound(rank >= 3 ? Cue.Jackpot : rank >= 1 ? Cue.Reveal : Cue.Sting);
        Fx.Flash(_screenFlash, view.Color, rank >= 4 ? 0.22f : rank == 3 ? 0.17f : rank == 2 ? 0.12f : rank == 1 ? 0.09f : rank <= -3 ? 0.16f : 0.06f, 0.8f, true);
    }

    /// <summary>
    /// Per-frame visuals. Vote sets follow the local pointer; host picks follow run.Hover, so
    /// everyone sees where the host points. _lastVote updates only while voting, so the ribbon
    /// stays on your last vote afterwards.
    /// </summary>
    private static void Animate() {
        float now = Time.unscaledTime;
        float delta = Time.unscaledDeltaTime;
        var run = Client.Run;
        bool voting = Voting;
        int hover = _voteSet ? _localHover : run.Hover;
        if (voting) _lastVote = MyVote(run);
        int myVote = _voteSet ? _lastVote : -1;
        // A faint default spotlight; a chosen, hovered or voted card overrides it below.
        var spot = new Color(Ui.Main.r, Ui.Main.g, Ui.Main.b, 0.025f);
        bool full = Fx.Full;
        float dealSeconds = DealSeconds;
        float flipSeconds = FlipSeconds;
        Hovered(run, now);
        TickTickers(now);

        foreach (var view in Views) {
            bool pickable = Pickable(view);
            // Deal progress from 0 to 1: overshoot drives the rise, settle the slide, tilt and
            // scale.
            float dealt = Mathf.Clamp01((now - view.DealStart) / dealSeconds);
            float overshoot = Fx.Overshoot(dealt);
            float settle = Fx.OutCubic(dealt);
            // Landed makes the landing sound play once per card.
            if (dealt >= 1f && !view.Landed) {
                view.Landed = true;
                Sound(Cue.Select, 1f, LandPitch[view.Index % LandPitch.Length]);
            }
            // Each amount moves toward 0 or 1 at its rate; Lift at Rate(7) rises fully in about
            // 0.14s in full mode.
            view.Lift = Mathf.MoveTowards(view.Lift, hover == view.Index && pickable ? 1f : 0f, delta * Rate(7f));
            view.Mine = Mathf.MoveTowards(view.Mine, myVote == view.Index ? 1f : 0f, delta * Rate(6f));
            view.Pick = Mathf.MoveTowards(view.Pick, view.Chosen ? 1f : 0f, delta * Rate(3f));
            view.Drop = Mathf.MoveTowards(view.Drop, view.Dropped ? 1f : 0f, delta * Rate(3f));
            // Static jumps to a random offset every 50ms, in full mode only.
            if (view.Static != null && full && now >= view.NextStatic) {
                view.NextStatic = now + StaticEvery;
                view.Static.uvRect = new Rect(Random.value, Random.value, CardWidth / StaticTexel, CardHeight / StaticTexel);
            }
            // The hovered, pickable mystery "?" glitches at most every 0.4s.
            if (view.Mark != null && hover == view.Index && pickable && now >= view.NextGlitch) {
                view.NextGlitch = now + 0.4f;
                Fx.Glitch(view.Mark, 0.1f);
            }

            // The flip squeezes the card to nothing, swaps the face, and opens it again.
            float width = 1f;
            // Width is |1 − 2·flip|: 1 at the start, 0 halfway, 1 at the end; flip 0.25 gives 0.5.
            // The face swaps once, at the halfway mark. Setting FlipStart back to -1 also lets
            // Shine run again.
            if (view.FlipStart >= 0f && now >= view.FlipStart) {
                float flip = Mathf.Clamp01((now - view.FlipStart) / flipSeconds);
                width = Mathf.Abs(1f - 2f * flip);
                if (flip >= 0.5f && !view.Swapped) {
                    view.Swapped = true;
                    Face(view);
                    Turned(view, now);
                }
                if (flip >= 1f) view.FlipStart = -1f;
            }

            float lift = Fx.Smooth(view.Lift);
            float voted = Fx.Smooth(view.Mine);
            // Idle motion runs only after landing, in full mode, and fades as the card is lifted,
            // picked or dropped. Bob is ±5px and sway ±0.6°, with phases offset by index so the
            // cards drift apart.
            float idle = dealt >= 1f && full ? (1f - view.Pick) * (1f - view.Drop) * (1f - lift) : 0f;
            float age = now - view.DealStart;
            float bob = Mathf.Sin(age * 1.8f + view.Index * 2.1f) * 5f * idle;
            float sway = Mathf.Sin(age * 1.2f + view.Index * 1.3f) * 0.6f * idle;
            float sinceShake = now - view.ShakeAt;
            // A 75 rad/s sine of ShakeSize pixels, fading linearly to nothing over 0.7s.
            float shake = full && sinceShake >= 0f && sinceShake < 0.7f ? Mathf.Sin(now * 75f) * view.ShakeSize * (1f - sinceShake / 0.7f) : 0f;
            float sinceChosen = now - view.ChosenAt;
            // Scale rises by up to 0.04 over 0.45s, peaking at 0.225s.
            float pop = full && sinceChosen >= 0f && sinceChosen < 0.45f ? 0.04f * Mathf.Sin(sinceChosen / 0.45f * Mathf.PI) : 0f;
            // Starting at -Slot cancels the slot offset, so every card slides out from the table
            // centre; it also rises from 700px below. Example scale: FitScale 1, settled, fully
            // lifted → 1.04.
            float pileX = -Slot(view.Index, Views.Count);
            float scale = FitScale(Views.Count) * (0.86f + 0.14f * settle) * (1f + 0.04f * lift + 0.025f * voted + 0.06f * view.Pick - 0.06f * view.Drop) + pop;
            view.Body.anchoredPosition = new Vector2(pileX * (1f - settle) + shake, -(1f - overshoot) * 700f + bob + 26f * lift + 12f * voted + 8f * view.Pick);
            view.Body.localRotation = Quaternion.Euler(0f, 0f, PileTilt[view.Index % 3] * (1f - settle) + sway + shake * 0.15f);
            // The flip width goes into x scale only, with a floor of 0.001 so the scale is never
            // zero.
            view.Body.localScale = new Vector3(scale * Mathf.Max(0.001f, width), scale, 1f);
            view.Shade.color = new Color(0f, 0f, 0f, 0.72f * view.Drop);

            // Glow pulses on a chosen face-up Tier 2 card (twice as fast), on face-up Tier 7 cards
            // and on face-up rarity-4 reward cards.
            bool doomed = view.Swapped && view.Chosen && view.Card.Tier == Cards.Doomed;
            bool glowing = view.Pick > 0f || doomed || view.Swapped && view.Card.Tier == Cards.Miracle
                || view.Swapped && view.Card.Tier < 0 && view.Card.Rarity == Cards.Legendary;
            float pulse = full ? 0.5f + 0.5f * Mathf.Sin(now * (doomed ? 6f : 3f)) : 0.5f;
            // Example: fully lifted and nothing else gives 0.45 + 0.55 = 1.0, so the halo alphas
            // are 0.05, 0.1 and 0.2. A dropped card keeps 20%.
            float glow = (0.45f + 0.55f * lift + 0.5f * voted + 0.7f * view.Pick + (glowing ? 0.3f * pulse : 0f)) * (1f - 0.8f * view.Drop);
            for (int i = 0; i < view.Halo.Length; i++)
                view.Halo[i].color = new Color(view.Color.r, view.Color.g, view.Color.b, Mathf.Clamp01(HaloAlpha[i] * glow));
            foreach (var gem in view.Gems)
                if (gem != null) gem.color = new Color(1f, 1f, 1f, glowing ? 0.45f + 0.5f * pulse : 0.8f);

            // Fades from 1 to 0 over 0.45s (adjusted by Seconds) after FlashAt. Squaring makes it
            // drop fast, and alpha tops out at 0.6. FlashAt starting at -10 means a new card does
            // not flash.
            float flash = Fx.Mode == FxMode.Off ? 0f : Mathf.Clamp01(1f - (now - view.FlashAt) / Seconds(0.45f));
            var flashColor = Color.Lerp(view.Color, Color.white, 0.5f);
            view.Flash.color = new Color(flashColor.r, flashColor.g, flashColor.b, 0.6f * flash * flash);
            // Over 0.6s after ChosenAt the edges grow to 1.22× with ease-out while fading from
            // 0.9.
            float burst = sinceChosen / 0.6f;
            bool bursting = full && burst >= 0f && burst < 1f;
            view.Burst.localScale = Vector3.one * (bursting ? 1f + 0.22f * (1f - (1f - burst) * (1f - burst)) : 1f);
            foreach (var edge in view.BurstLines)
                edge.color = new Color(view.Color.r, view.Color.g, view.Color.b, bursting ? 0.9f * (1f - burst) : 0f);
            Shine(view, now);
            Sparkle(view, now);

            // The ribbon shows while Mine is above 0.01 and grows from 0.7× to full size.
            view.Ribbon.gameObject.SetActive(view.Mine > 0.01f);
            view.RibbonGroup.alpha = voted * (1f - 0.5f * view.Drop);
            view.Ribbon.localScale = Vector3.one * (0.7f + 0.3f * voted);
            view.RibbonFill.color = view.Color;
            // The badge shows on vote sets with at least one vote; each pop starts at 1.45× and
            // eases back over 0.35s.
            view.Badge.gameObject.SetActive(_voteSet && view.Votes > 0);
            float sincePop = now - view.PopAt;
            view.Badge.localScale = Vector3.one * (full && sincePop >= 0f && sincePop < 0.35f ? 1f + 0.45f * (1f - sincePop / 0.35f) * (1f - sincePop / 0.35f) : 1f);
            view.BadgeGroup.alpha = 1f - 0.5f * view.Drop;
            view.BadgeFill.color = view.Color;
            view.ChipsGroup.alpha = 1f - 0.5f * view.Drop;
            // The last matching card in the loop sets the spotlight.
            if (view.Chosen || hover == view.Index && pickable || myVote == view.Index && !_revealed)
                spot = new Color(view.Color.r, view.Color.g, view.Color.b, view.Chosen ? 0.06f : 0.045f);
        }

        _spotColor = Color.Lerp(_spotColor, spot, Mathf.Clamp01(delta * Rate(4f)));
        _spot.color = _spotColor;
        _voteInfo.gameObject.SetActive(voting);
        _voteBar.SetActive(voting);
        if (!voting) return;

        // Everyone counts as voted when the vote count reaches Crew; urgent means under 10s with
        // votes still missing.
        float left = Mathf.Max(0f, _voteDeadline - now);
        int crew = Crew;
        bool everyone = run.Votes.Count >= crew;
        bool urgent = left < 10f && !everyone;
        int secondsLeft = Mathf.CeilToInt(left);
        // Each of the last five seconds ticks once, with rising pitch: 5 → 1.0, 1 → 1.4.
        if (!everyone && secondsLeft >= 1 && secondsLeft <= 5 && (_clockTicked < 0 || secondsLeft < _clockTicked)) {
            _clockTicked = secondsLeft;
            Sound(Cue.Tick, 0.8f, 1f + 0.1f * (5 - secondsLeft));
        }
        _voteInfo.text = everyone ? "EVERYONE VOTED" : $"VOTE ENDS IN {Mathf.CeilToInt(left)}s   |   {run.Votes.Count} OF {crew} VOTED";
        _voteInfo.color = urgent ? Ui.Warn : White;
        // The fuse shrinks from both ends: 15s left of 30 gives 300px starting at x 150.
        float fill = BarWidth * Mathf.Clamp01(left / Host.VoteLength(_mode));
        _voteFill.anchoredPosition = new Vector2((BarWidth - fill) / 2f, 0f);
        _voteFill.sizeDelta = new Vector2(fill, 8f);
        // When urgent, full mode pulses between the warning colour and halfway to white at 8
        // rad/s.
        _voteFillImage.color = urgent ? full ? Color.Lerp(Ui.Warn, White, 0.5f + 0.5f * Mathf.Sin(now * 8f)) : Ui.Warn : Ui.Main;
    }

    // The host's pointer: a hover sound for everyone, and on a client the host's nametag over the card.
    private static void Hovered(RunState run, float now) {
        // Uses the shared hover only on a host-pick set for the current deal, and ignores an index
        // past the cards. The hover sound plays when the index changes, at most once every 0.125s.
        int hover = !_voteSet && !_revealed && _dealAt < 0f && run.Step == _mode && run.Dealt == _shownDealt ? run.Hover : -1;
        if (hover >= Views.Count) hover = -1;
        if (hover != _soundHover) {
            _soundHover = hover;
            if (hover >= 0 && now >= _hoverSoundAt) {
                _hoverSoundAt = now + 0.125f;
                if (Host.IsHost) Sfx.Hover(0.25f, 1f);
                else Sfx.Play(Cue.Select, 0.25f, 1f);
            }
        }
        if (_chip == null) return;
        // Hidden on the host, with no hover, or over a card that is already decided.
        if (hover < 0 || Host.IsHost || Views[hover].Chosen || Views[hover].Dropped) {
            if (_chip.gameObject.activeSelf) _chip.gameObject.SetActive(false);
            _chipAt = -1;
            return;
        }

        float x = 960f + Slot(hover, Views.Count);
        // On appearing the chip is renamed, counted and bracketed, and its x snaps. After that it
        // eases at 14/s and is rounded to whole pixels. At y -210 its bottom edge sits 40px above
        // the tops of the cards.
        bool appearing = _chipAt < 0;
        if (appearing) {
            NameChip();
            _chip.gameObject.SetActive(true);
            _chipShows++;
            _chipBrackets.Hide();
            _chipBrackets.Attach(_chip, true);
        }
        _chipX = appearing || Fx.Mode == FxMode.Off ? x : Mathf.Lerp(_chipX, x, Mathf.Clamp01(14f * Time.unscaledDeltaTime));
        _chipAt = hover;
        _chip.anchoredPosition = new Vector2(Mathf.Round(_chipX), -210f);
    }

    // A glint crosses the card now and then; rarer reward cards glint more often and brighter.
    private static void Shine(View view, float now) {
        // Face-down, mystery and deadline cards glint every 5.5s at 0.03; face-up reward cards use
        // the rarity tables. Timing starts after DealTime plus 0.35s per index; each glint lasts
        // 0.9s, from -361 to +361. Example: every 2.4s, 3.0s since → 0.6 mod 2.4 → t 0.667.
        float every, strength;
        if (!view.Swapped || view.Card.Tier >= 0) {
            every = 5.5f;
            strength = 0.03f;
        } else {
            int rarity = Mathf.Clamp(view.Card.Rarity, Cards.Common, Cards.Legendary);
            every = ShineEvery[rarity];
            strength = ShineStrength[rarity];
        }
        float since = now - view.DealStart - DealTime - view.Index * 0.35f;
        float t = since < 0f ? -1f : since % every / 0.9f;
        if (t < 0f || t > 1f || view.FlipStart >= 0f || !Fx.Full) {
            view.ShineImage.enabled = false;
            return;
        }
        view.ShineImage.enabled = true;
        view.Shine.anchoredPosition = new Vector2(Mathf.Lerp(-361f, 361f, t), 0f);
        view.ShineImage.color = new Color(1f, 1f, 1f, strength * Mathf.Sin(t * Mathf.PI) * (1f - view.Drop));
    }

    // Sparks twinkle around the two rarest reward cards.
    private static void Sparkle(View view, float now) {
        // Rarity 4 gets 10 sparks and rarity 3 gets 5; others and reduced modes get none. A
        // rarity-3 respawn in the first second after the face flash ticks.
        int rarity = view.Swapped && view.Card.Tier < 0 && Fx.Full ? view.Card.Rarity : -1;
        int live = rarity == Cards.Legendary ? 10 : rarity == Cards.Epic ? 5 : 0;
        var tint = Color.Lerp(view.Color, Color.white, 0.55f);
        for (int i = 0; i < view.Sparks.Length; i++) {
            var spark = view.Sparks[i];
            if (i < live && now - spark.Born >= spark.Life) {
                Respawn(spark, now);
                if (rarity == Cards.Epic && now - view.FlashAt < 1f) Sfx.Play(Cue.Tick, 0.25f, 1.2f);
            }
            // Born can be ahead of now, so t is negative and the spark stays hidden until then.
            // Size and alpha follow sin(πt), and the spark turns 90° over its life.
            float t = (now - spark.Born) / spark.Life;
            bool shown = i < live && t >= 0f && t <= 1f;
            foreach (var part in spark.Parts) part.enabled = shown;
            if (!shown) continue;
            float size = Mathf.Sin(t * Mathf.PI) * spark.Size;
            spark.Rect.localScale = new Vector3(size, size, 1f);
            spark.Rect.localRotation = Quaternion.Euler(0f, 0f, t * 90f);
            var color = new Color(tint.r, tint.g, tint.b, 0.95f * Mathf.Sin(t * Mathf.PI) * (1f - view.Drop));
            foreach (var part in spark.Parts) part.color = color;
        }
    }

    // A spark reappears somewhere along the card's edge.
    private static void Respawn(Spark spark, float now) {
        // Starts up to 0.5s late and lives 0.55–1.05s at 0.7–1.3× size. Random.Range over ints
        // leaves out 4, so one of four edges is picked, with ±16px jitter.
        spark.Born = now + Random.Range(0f, 0.5f);
        spark.Life = Random.Range(0.55f, 1.05f);
        spark.Size = Random.Range(0.7f, 1.3f);
        float halfWidth = CardWidth / 2f, halfHeight = CardHeight / 2f;
        float jitter = Random.Range(-16f, 16f);
        switch (Random.Range(0, 4)) {
            case 0: spark.Rect.anchoredPosition = new Vector2(Random.Range(-halfWidth, halfWidth), halfHeight + jitter); break;
            case 1: spark.Rect.anchoredPosition = new Vector2(Random.Range(-halfWidth, halfWidth), -halfHeight + jitter); break;
            case 2: spark.Rect.anchoredPosition = new Vector2(-halfWidth + jitter, Random.Range(-halfHeight, halfHeight)); break;
            default: spark.Rect.anchoredPosition = new Vector2(halfWidth + jitter, Random.Range(-halfHeight, halfHeight)); break;
        }
    }

    /// <summary>
    /// Per-card UI references, eased amounts and schedule times. Time fields start at -10 so
    /// effects are idle at creation; a FlipStart of -1 means no flip is due.
    /// </summary>
    private sealed class View {
        internal int Index;
        internal Card Card;
        internal RectTransform Body, Content, Shine, Burst, Badge, Ribbon, Chips;
        internal CanvasGroup BadgeGroup, RibbonGroup, ChipsGroup;
        internal Image[] Halo, BurstLines;
        internal Image Shade, Flash, ShineImage, BadgeFill, RibbonFill;
        internal TextMeshProUGUI BadgeText;
        internal Outline Edge;
        internal Color Color;
        internal Spark[] Sparks;
        /// <summary>
        /// DealStart and ReadyAt are absolute times; Lift, Pick, Drop and Mine are eased 0–1
        /// amounts that Animate moves.
        /// </summary>
        internal float DealStart, ReadyAt, Lift, Pick, Drop, Mine, ShakeSize;
        internal RawImage Static;
        internal TextMeshProUGUI Mark;
        internal float NextStatic, NextGlitch;
        /// <summary>
        /// Swapped means the face is built; Chosen and Dropped come from ShowPick or Reveal; Landed
        /// means the landing sound has played.
        /// </summary>
        internal bool Swapped, Chosen, Dropped, Landed;
        internal int Votes;
        internal readonly List<Image> Gems = new();
        internal float FlipStart = -1f, FlashAt = -10f, ChosenAt = -10f, ShakeAt = -10f, PopAt = -10f;
        /// <summary>
        /// The voter list last rendered, compared by ShowVotes to skip rebuilds that change
        /// nothing.
        /// </summary>
        internal string ChipKey = "";
    }

    private sealed class Spark {
        internal RectTransform Rect;
        internal Image[] Parts;
        /// <summary>
        /// Born can be set in the future, which holds the spark hidden until then.
        /// </summary>
        internal float Born = -10f, Life = 1f, Size = 1f;
    }

    private struct Ticker {
        internal TMP_Text Text;
        internal float Start, Duration;
        /// <summary>
        /// Settled is the letter count at the last tick check, compared in groups of three.
        /// </summary>
        internal int Length, Settled;
    }
}
