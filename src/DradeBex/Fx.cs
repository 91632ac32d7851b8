/*
 * A frame-driven UI effects engine for Unity: callers start tweens, wobbles, number rolls,
 * typewriter reveals, scramble decrypts, text glitches, corner brackets, particle bursts and CRT
 * overlays, and each start call stores its state in one of the static lists or the particle pool
 * near the end of the class. Tick must be called once per frame. It reads unscaled time once and
 * advances each list in a fixed order, dropping entries whose target is destroyed or whose time is
 * up. Most start calls consult the shared Mode field to shorten, snap or skip the effect. A second
 * start on the same target generally replaces or extends the first rather than stacking, and
 * callback exceptions are caught and reported through UiKit.Log.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DradeBex
{
    // The game's animation and effect library: one set of easing curves, one per-frame tick,
    // and three motion modes - Full, Reduced (every effect capped at ReducedSeconds) and Off.
    //
    // Reduced motion means fast, not absent. Clicks must keep their weight.
    internal static class Fx
    {
        /// <summary>
        /// Incremented before use, so the first id handed out is 1 and 0 is free to mean "no tween"
        /// in Cancel, Finish and Running.
        /// </summary>
        private static int _nextId;

        /// <summary>
        /// Unscaled time, so effects keep moving while Time.timeScale is 0.
        /// </summary>
        private static float Now => Time.unscaledTime;
        internal static bool Full => Mode == FxMode.Full;

        /// <summary>
        /// Besides capping effects in Reduced mode, this is also the fixed length of the bracket
        /// lock-on in every mode.
        /// </summary>
        internal const float ReducedSeconds = 0.12f;
        /// <summary>
        /// Ceiling on a large flash's peak alpha.
        /// </summary>
        internal const float LargeFlashCap = 0.25f;

        // Cadences. A readout counting in shouldn't tick 120 times; digits landing are what you hear.
        private const float TickEvery = 0.035f;

        /// <summary>
        /// Pool of characters drawn at random for the not-yet-revealed positions of a decrypt.
        /// </summary>
        private const string Scramble = "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789#$%&*+=?";

        // --- easing ----------------------------------------------------------------------

        internal static float OutCubic(float t) { var a = 1 - t; return 1 - a * a * a; }
        /// <summary>
        /// Each easing here maps 0 to 0 and 1 to 1. InCubic starts slow (0.5 gives 0.125), where
        /// OutCubic above ends slow (0.5 gives 0.875).
        /// </summary>
        internal static float InCubic(float t) { return t * t * t; }

        // Past the target, then back - the "you've been recorded" feeling.
        internal static float OutBack(float t) { var a = t - 1; return 1 + 2.70158f * a * a * a + 1.70158f * a * a; }
        internal static float InOutSine(float t) { return 0.5f - 0.5f * Mathf.Cos(Mathf.PI * t); }

        /// <summary>
        /// Smoothstep, easing both in and out: 0.25 gives 0.15625, and 0.5 gives 0.5.
        /// </summary>
        internal static float Smooth(float t) { return t * t * (3 - 2 * t); }
        /// <summary>
        /// A milder form of OutBack: at t = 0.8 it reaches 1.024, where OutBack reaches about
        /// 1.047, and both settle to exactly 1 at t = 1.
        /// </summary>
        internal static float Overshoot(float t) { var a = t - 1; return 1 + 2 * a * a * a + 1 * a * a; }

        /// <summary>
        /// Linear and any unlisted value fall through to the default and return t unchanged.
        /// </summary>
        internal static float Eval(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.OutCubic: return OutCubic(t);
                case Ease.InCubic: return InCubic(t);
                case Ease.OutBack: return OutBack(t);
                case Ease.InOutSine: return InOutSine(t);
                case Ease.Smooth: return Smooth(t);
                case Ease.Overshoot: return Overshoot(t);
                default: return t;
            }
        }

        // --- tick ------------------------------------------------------------------------

        // Runs once per frame.
        internal static void Tick()
        {
            // Sampled once, so every subsystem in this frame works from the same moment.
            var now = Now;
            // Tweens advance first, so a done callback that starts a roll, typing or decrypt has
            // that effect picked up by the later ticks in this same frame.
            TickTweens(now);
            TickWobbles(now);
            TickCounts(now);
            TickTyping(now);
            TickDecrypts(now);
            TickGlitches(now);
            TickBrackets(now);
            TickBurst(now);
            TickCrts(now);
        }

        /// <summary>
        /// Logs only when UiKit.Log is set and otherwise drops the error. Either way the loop that
        /// caught it carries on with the other entries.
        /// </summary>
        private static void Report(string what, System.Exception e)
        {
            UiKit.Log?.Invoke("Fx " + what + " failed: " + e.Message);
        }

        // --- tweens ----------------------------------------------------------------------

        internal static int Run(Component owner, float duration, System.Action<float> step,
            Ease ease = Ease.OutCubic, float delay = 0, System.Action done = null)
        {
            // Off mode and non-positive durations apply the end state at once: step gets 1, then
            // done runs. The returned id 0 is ignored by Cancel, Finish and Running.
            if (Mode == FxMode.Off || duration <= 0)
            {
                step?.Invoke(1);
                done?.Invoke();
                return 0;
            }
            if (Mode == FxMode.Reduced)
            {
                // Reduced clips both values. A 0.5 s tween after a 0.3 s delay becomes a 0.12 s
                // tween after a 0.12 s delay.
                duration = Mathf.Min(duration, ReducedSeconds);
                delay = Mathf.Min(delay, ReducedSeconds);
            }
            return Add(owner, duration, step, ease, delay, done);
        }

        // Ignores the motion mode: some things always move - a stamp's fade is the signal itself,
        // not decoration.
        private static int Add(Component owner, float duration, System.Action<float> step, Ease ease, float delay, System.Action done)
        {
            var id = ++_nextId;
            // Start includes the delay, and TickTweens skips the entry until that moment arrives.
            Tweens.Add(new Tween
            {
                Id = id,
                Owned = owner != null,
                Owner = owner,
                Start = Now + delay,
                Duration = Mathf.Max(duration, 0.0001f),
                Ease = ease,
                Step = step,
                Done = done,
            });
            // The first step runs immediately with the eased 0, so the target shows its starting
            // state during any delay instead of its old value.
            step?.Invoke(Eval(ease, 0));
            return id;
        }

        internal static void Cancel(int id) { End(id, false); }
        internal static void Finish(int id) { End(id, true); }

        /// <summary>
        /// Blanks the slot rather than removing it, so a Cancel or Finish called from inside a step
        /// or done callback doesn't shift the indexes TickTweens is walking. Compact removes the
        /// blank later.
        /// </summary>
        private static void End(int id, bool finish)
        {
            if (id == 0) return;
            for (var i = 0; i < Tweens.Count; i++)
            {
                var tween = Tweens[i];
                if (tween.Id != id) continue;

                // Cleared before Complete runs, so a done callback that cancels or finishes the
                // same id finds nothing and cannot complete it twice.
                Tweens[i] = default;
                if (finish) Complete(tween);
                return;
            }
        }

        /// <summary>
        /// Blanks every owned tween on the owner without running step(1) or done. Tweens started
        /// with a null owner are never matched here, because Owned is false for them.
        /// </summary>
        internal static void CancelAll(Component owner)
        {
            for (var i = 0; i < Tweens.Count; i++)
            {
                if (Tweens[i].Id != 0 && Tweens[i].Owned && Tweens[i].Owner == owner)
                    Tweens[i] = default;
            }
        }

        /// <summary>
        /// Linear search. A tween counts as running from Add until the tick that completes or drops
        /// it, including while its delay is still pending.
        /// </summary>
        internal static bool Running(int id)
        {
            if (id == 0) return false;
            for (var i = 0; i < Tweens.Count; i++)
            {
                if (Tweens[i].Id == id) return true;
            }
            return false;
        }

        /// <summary>
        /// Step(1) runs before done, so the target sits exactly at its end value when done runs. If
        /// step throws, done is skipped and the error is reported.
        /// </summary>
        private static void Complete(Tween tween)
        {
            try
            {
                tween.Step?.Invoke(1);
                tween.Done?.Invoke();
            }
            catch (System.Exception ex)
            {
                Report("tween", ex);
            }
        }

        private static void TickTweens(float now)
        {
            // Read once, so tweens added by callbacks during this pass wait for the next frame;
            // they already got their first step in Add.
            var count = Tweens.Count;
            for (var i = 0; i < count; i++)
            {
                var tween = Tweens[i];
                if (tween.Id == 0) continue;

                // An owned tween whose owner is destroyed or inactive is dropped silently: neither
                // the final step nor done runs.
                if (tween.Owned && (tween.Owner == null || !tween.Owner.gameObject.activeInHierarchy))
                {
                    Tweens[i] = default;
                    continue;
                }
                if (now < tween.Start) continue;

                // Example: a tween started at 2.0 with duration 0.5 has t = 0.6 at time 2.3, which
                // OutCubic turns into 0.936.
                var t = Mathf.Clamp01((now - tween.Start) / tween.Duration);
                if (t >= 1)
                {
                    Tweens[i] = default;
                    Complete(tween);
                    continue;
                }
                try
                {
                    tween.Step?.Invoke(Eval(tween.Ease, t));
                }
                catch (System.Exception ex)
                {
                    // A step that throws removes its tween without ever reaching done.
                    Tweens[i] = default;
                    Report("tween", ex);
                }
            }
            Compact(Tweens);
        }

        // Drops the tombstoned (Id 0) entries, keeping the rest in order.
        private static void Compact(List<Tween> list)
        {
            // Example: ids [4, 0, 7, 0] become [4, 7], write ends at 2, and the two trailing
            // entries are removed.
            var write = 0;
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Id != 0) list[write++] = list[i];
            }
            if (write < list.Count) list.RemoveRange(write, list.Count - write);
        }

        // --- flash / shake / punch -------------------------------------------------------

        internal static void Flash(Graphic graphic, Color color, float peak, float duration,
            bool large = true)
        {
            // Plays in Full and Reduced. A large flash has its peak capped, so a requested 0.6
            // becomes 0.25.
            if (graphic == null || Mode == FxMode.Off) return;
            if (large) peak = Mathf.Min(peak, LargeFlashCap);

            // Cancels every owned tween on the graphic, not only an earlier flash, so a restarted
            // flash has sole control of its color.
            CancelAll(graphic);
            Run(graphic, duration, t =>
            {
                // Alpha falls from peak to 0 along the default OutCubic curve, while RGB stays
                // fixed at the given color.
                if (graphic != null) graphic.color = new Color(color.r, color.g, color.b, peak * (1 - t));
            });
        }

        internal static void Shake(RectTransform rect, float pixels = 7f, float duration = 0.28f, float hz = 30f)
        {
            // Skipped in Reduced as well as Off, and never shortened, unlike Punch below.
            if (rect == null || Mode != FxMode.Full) return;
            AddWobble(rect, false, pixels, duration, hz);
        }

        internal static void Punch(RectTransform rect, float amount = 0.06f, float duration = 0.25f, float hz = 8f)
        {
            if (rect == null || Mode == FxMode.Off) return;
            if (Mode == FxMode.Reduced) duration = Mathf.Min(duration, ReducedSeconds);
            AddWobble(rect, true, amount, duration, hz);
        }

        // One wobble of each kind runs per rect (a re-roll just restarts it).
        private static void AddWobble(RectTransform rect, bool scale, float amount, float duration, float hz)
        {
            // A restart keeps the existing Last, so whatever offset or scale is already applied
            // gets unwound from there by the next tick rather than left behind.
            for (var i = 0; i < Wobbles.Count; i++)
            {
                var wobble = Wobbles[i];
                if (wobble.Rect != rect || wobble.Scale != scale) continue;

                wobble.Start = Now;
                wobble.Duration = duration;
                wobble.Amount = amount;
                wobble.Hz = hz;
                Wobbles[i] = wobble;
                return;
            }
            // Last starts at the neutral value: 1 for a scale factor, 0 for a pixel offset.
            Wobbles.Add(new Wobble
            {
                Rect = rect,
                Scale = scale,
                Start = Now,
                Duration = duration,
                Amount = amount,
                Hz = hz,
                Last = scale ? 1 : 0,
            });
        }

        private static void TickWobbles(float now)
        {
            // Walks backwards so RemoveAt doesn't skip the next entry.
            for (var i = Wobbles.Count - 1; i >= 0; i--)
            {
                var wobble = Wobbles[i];
                if (wobble.Rect == null)
                {
                    Wobbles.RemoveAt(i);
                    continue;
                }
                var t = Mathf.Clamp01((now - wobble.Start) / wobble.Duration);
                var decay = (1 - t) * (1 - t);
                // Sine under a quadratic decay. A 0.28 s shake at 30 Hz swings about 8.4 times,
                // and halfway through its amplitude is a quarter of where it started.
                var phase = Mathf.Sin((now - wobble.Start) * wobble.Hz * 2 * Mathf.PI) * decay;

                if (wobble.Scale)
                {
                    var target = t >= 1 ? 1 : 1 + wobble.Amount * phase;
                    var scale = wobble.Rect.localScale;
                    // Divides out the factor applied last tick and multiplies in the new one, so
                    // scale changes made by other code survive. Example: scale 2 with Last 1.03
                    // and target 0.98 becomes 2 / 1.03 × 0.98 ≈ 1.903.
                    var x = scale.x / wobble.Last * target;
                    var y = scale.y / wobble.Last * target;
                    wobble.Rect.localScale = new Vector3(x, y, scale.z);
                    wobble.Last = target;
                }
                else
                {
                    // Whole-pixel offsets are applied as a difference from the last one, so moves
                    // made elsewhere are kept. At the end the target returns to 0, which removes
                    // the net displacement.
                    var target = t >= 1 ? 0 : Mathf.Round(wobble.Amount * phase);
                    wobble.Rect.anchoredPosition += new Vector2(target - wobble.Last, 0);
                    wobble.Last = target;
                }

                // Only a finished wobble is removed; otherwise the updated copy with its new Last
                // is written back.
                if (t >= 1) Wobbles.RemoveAt(i);
                else Wobbles[i] = wobble;
            }
        }

        // --- count-up --------------------------------------------------------------------

        internal static void Roll(TMP_Text text, float from, float to, float duration = 0.6f,
            string format = "{0}", bool sound = true)
        {
            if (text == null) return;

            // A roll already in flight continues from its own value, not the caller's recollection of
            // where it was headed.
            for (var i = 0; i < Counts.Count; i++)
            {
                if (Counts[i].Text != text) continue;

                // Only the first match is taken, and Roll never leaves two entries for one text,
                // so the break loses nothing.
                from = Counts[i].Value;
                Counts.RemoveAt(i);
                break;
            }
            // Snaps to the rounded target. The done cue sounds only when the value actually
            // changes.
            if (Mode == FxMode.Off || duration <= 0 || Mathf.Approximately(from, to))
            {
                text.SetText(format, Mathf.Round(to));
                if (sound && !Mathf.Approximately(from, to)) Sfx.Play(Cue.TickDone);
                return;
            }
            // Reduced keeps the roll but squeezes it into 0.12 s.
            if (Mode == FxMode.Reduced) duration = Mathf.Min(duration, ReducedSeconds);

            Counts.Add(new Count
            {
                Text = text,
                Format = format,
                From = from,
                To = to,
                Value = from,
                Start = Now,
                Duration = duration,
                Sound = sound,
            });
            // The rounded start value shows at once, before the first tick.
            text.SetText(format, Mathf.Round(from));
        }

        /// <summary>
        /// True while a roll is queued for this text; the CRT picker uses it to avoid glitching a
        /// moving number.
        /// </summary>
        internal static bool Rolling(TMP_Text text)
        {
            for (var i = 0; i < Counts.Count; i++)
            {
                if (Counts[i].Text == text) return true;
            }
            return false;
        }

        private static void TickCounts(float now)
        {
            for (var i = Counts.Count - 1; i >= 0; i--)
            {
                var count = Counts[i];
                if (count.Text == null)
                {
                    Counts.RemoveAt(i);
                    continue;
                }
                // Example: a roll from 0 to 100 over 0.6 s has t = 0.5 at 0.3 s; OutCubic gives
                // 0.875, so the value is 87.5 and the text shows 88.
                var t = Mathf.Clamp01((now - count.Start) / count.Duration);
                var value = Mathf.Lerp(count.From, count.To, OutCubic(t));
                // Rewrites the text only when the rounded number changes, not on every frame.
                if (Mathf.Round(value) != Mathf.Round(count.Value)) count.Text.SetText(count.Format, Mathf.Round(value));
                count.Value = value;

                // The final frame has already written the rounded To value above, so removing the
                // entry here leaves the exact target on screen.
                if (t >= 1)
                {
                    Counts.RemoveAt(i);
                    if (count.Sound) Sfx.Play(Cue.TickDone);
                    continue;
                }
                // NextTick starts at 0, so the first tick sounds on the first frame. After that
                // ticks stay at least TickEvery apart, whatever the frame rate.
                if (count.Sound && now >= count.NextTick)
                {
                    count.NextTick = now + TickEvery;
                    Sfx.Play(Cue.Tick);
                }
                // The entry is a struct copy, so the new Value and NextTick must be written back.
                Counts[i] = count;
            }
        }

        // --- typewriter ------------------------------------------------------------------

        internal static void Type(TMP_Text text, float charsPerSecond, float delay = 0, int ticksEvery = 0,
            System.Action done = null, float tickVolume = 1)
        {
            if (text == null) return;
            // Any earlier typing on this text is dropped without being revealed and without its
            // done callback.
            StopTyping(text, false);

            var total = 0;
            try
            {
                // Forces a layout now so characterCount is known before the first tick.
                text.ForceMeshUpdate(true, true);
                total = text.textInfo != null ? text.textInfo.characterCount : 0;
            }
            catch (System.NullReferenceException)
            {
                // Mesh generation can still run against an asset whose fallback chain isn't ready; treat the
                // text as empty and show it whole.
            }
            // Setting the limit to 99999 means "show everything"; done still runs, synchronously.
            if (Mode == FxMode.Off || total == 0 || charsPerSecond <= 0)
            {
                text.maxVisibleCharacters = 99999;
                done?.Invoke();
                return;
            }
            if (Mode == FxMode.Reduced)
            {
                // The rate is raised so the whole text fits in ReducedSeconds: 60 characters need
                // at least 500 per second, and a faster given rate is kept. Key sounds are
                // switched off.
                charsPerSecond = Mathf.Max(charsPerSecond, total / ReducedSeconds);
                delay = Mathf.Min(delay, ReducedSeconds);
                ticksEvery = 0;
            }
            // Hidden from the start, including during any delay.
            text.maxVisibleCharacters = 0;
            Typings.Add(new Typing
            {
                Text = text,
                Start = Now + delay,
                Rate = charsPerSecond,
                TickVolume = tickVolume,
                Total = total,
                TickEvery = ticksEvery,
                Done = done,
            });
        }

        internal static bool IsTyping(TMP_Text text)
        {
            for (var i = 0; i < Typings.Count; i++)
            {
                if (Typings[i].Text == text) return true;
            }
            return false;
        }

        // A second press reveals the remainder; and whatever else is animating on the text gives way to it.
        internal static void Skip(TMP_Text text)
        {
            // Finishing the typing runs its done callback. Decrypts and rolls then snap to their
            // final text without a sound, while tweens and glitches on the text are left alone.
            StopTyping(text, true);
            for (var i = Decrypts.Count - 1; i >= 0; i--)
            {
                if (Decrypts[i].Text != text) continue;

                text.SetText(Decrypts[i].Final, true);
                Decrypts.RemoveAt(i);
            }
            for (var i = Counts.Count - 1; i >= 0; i--)
            {
                if (Counts[i].Text != text) continue;

                text.SetText(Counts[i].Format, Mathf.Round(Counts[i].To));
                Counts.RemoveAt(i);
            }
        }

        // Restarting a feed must not reveal a predecessor's remainder.
        private static void StopTyping(TMP_Text text, bool finish)
        {
            // Walks backwards and handles every match, not just the first.
            for (var i = Typings.Count - 1; i >= 0; i--)
            {
                if (Typings[i].Text != text) continue;

                var typing = Typings[i];
                Typings.RemoveAt(i);
                if (finish)
                {
                    // Only a finish reveals the text; a plain stop leaves the visible count
                    // wherever it was.
                    if (text != null) text.maxVisibleCharacters = 99999;
                    typing.Done?.Invoke();
                }
            }
        }

        private static void TickTyping(float now)
        {
            for (var i = Typings.Count - 1; i >= 0; i--)
            {
                var typing = Typings[i];
                if (typing.Text == null)
                {
                    Typings.RemoveAt(i);
                    continue;
                }
                // Before Start the text stays at zero visible characters.
                if (now < typing.Start) continue;

                // Example: at 40 characters per second, 0.26 s after Start gives floor(10.4) = 10
                // visible.
                var visible = Mathf.Min(typing.Total, Mathf.FloorToInt((now - typing.Start) * typing.Rate));
                if (visible > typing.Shown)
                {
                    // One Key sound whenever the count crosses a multiple of TickEvery. With
                    // TickEvery 3, jumping from 2 to 7 shown crosses both 3 and 6 but plays only
                    // once.
                    if (typing.TickEvery > 0 && visible / typing.TickEvery != typing.Shown / typing.TickEvery)
                        Sfx.Play(Cue.Key, typing.TickVolume);
                    typing.Shown = visible;
                    typing.Text.maxVisibleCharacters = visible;
                }
                if (visible >= typing.Total)
                {
                    // Removed before done runs, so done can start a new typing on the same text
                    // without this loop erasing it.
                    Typings.RemoveAt(i);
                    typing.Text.maxVisibleCharacters = 99999;
                    try
                    {
                        typing.Done?.Invoke();
                    }
                    catch (System.Exception ex)
                    {
                        Report("typing", ex);
                    }
                }
                else
                {
                    Typings[i] = typing;
                }
            }
        }

        // --- encrypt / decrypt -----------------------------------------------------------

        internal static void Decrypt(TMP_Text text, string final, float duration = 0.5f)
        {
            if (text == null) return;
            // A null final is treated as an empty string, which shows at once.
            final = final ?? "";

            char[] reuse = null;
            // Any running decrypt on this text is dropped, and its char buffer is kept for reuse.
            for (var i = Decrypts.Count - 1; i >= 0; i--)
            {
                if (Decrypts[i].Text != text) continue;
                reuse = Decrypts[i].Buffer;
                Decrypts.RemoveAt(i);
            }
            // Only Full mode scrambles; Reduced and Off set the final string at once.
            if (Mode != FxMode.Full || duration <= 0 || final.Length == 0)
            {
                text.SetText(final, true);
                return;
            }
            // The buffer is replaced only when it is too short; a longer one is reused and only
            // its first final.Length characters are used.
            if (reuse == null || reuse.Length < final.Length) reuse = new char[final.Length];
            Decrypts.Add(new Decrypting { Text = text, Final = final, Buffer = reuse, Start = Now, Duration = duration });
            // Shows a fully scrambled first frame immediately, with spaces kept.
            Fill(Decrypts[Decrypts.Count - 1], 0);
        }

        private static void Fill(Decrypting decrypt, float t)
        {
            var final = decrypt.Final;
            // The first reveal characters are final. A 10-character string at t = 0.35 shows 3
            // real characters; the rest are scrambled, except spaces, which stay in place so word
            // shapes hold.
            var reveal = Mathf.FloorToInt(t * final.Length);
            for (var i = 0; i < final.Length; i++)
            {
                var ch = final[i];
                decrypt.Buffer[i] = i < reveal || ch == ' '
                    ? ch
                    : Scramble[Random.Range(0, Scramble.Length)];
            }
            // No string from the scramble - that's 30 allocations a second per text, for nothing.
            decrypt.Text.SetCharArray(decrypt.Buffer, 0, final.Length);
        }

        /// <summary>
        /// Consulted by the CRT picker to avoid glitching text that is still scrambling.
        /// </summary>
        internal static bool IsDecrypting(TMP_Text text)
        {
            for (var i = 0; i < Decrypts.Count; i++)
            {
                if (Decrypts[i].Text == text) return true;
            }
            return false;
        }

        private static void TickDecrypts(float now)
        {
            for (var i = Decrypts.Count - 1; i >= 0; i--)
            {
                var decrypt = Decrypts[i];
                if (decrypt.Text == null)
                {
                    Decrypts.RemoveAt(i);
                    continue;
                }
                // Checked before the 30-per-second throttle below, so the final string lands on
                // time even between redraws.
                var t = Mathf.Clamp01((now - decrypt.Start) / decrypt.Duration);
                if (t >= 1)
                {
                    decrypt.Text.SetText(decrypt.Final, true);
                    Decrypts.RemoveAt(i);
                    continue;
                }
                if (now < decrypt.Next) continue;

                // Redraws are capped at 30 per second; the Buffer array is shared by reference,
                // and Next is saved by the write-back.
                decrypt.Next = now + 1 / 30f;
                Fill(decrypt, t);
                Decrypts[i] = decrypt;
            }
        }

        // --- glitch ----------------------------------------------------------------------

        internal static void Glitch(TMP_Text text, float duration = 0.15f)
        {
            // Full mode only, and only on active text.
            if (text == null || Mode != FxMode.Full || !text.gameObject.activeInHierarchy) return;
            for (var i = 0; i < Glitches.Count; i++)
            {
                if (Glitches[i].Text != text) continue;

                var glitch = Glitches[i];
                // A repeat call can extend the end but never shortens it.
                glitch.End = Mathf.Max(glitch.End, Now + duration);
                Glitches[i] = glitch;
                return;
            }
            var added = new Glitching { Text = text, End = Now + duration };
            // The clean snapshot is taken before the entry joins the list, so the first tear has
            // something to restore from.
            Recopy(ref added);
            Glitches.Add(added);
        }

        private static void Recopy(ref Glitching glitch)
        {
            // A fresh layout first, so the cache holds undisturbed vertex positions. Source keeps
            // the string reference, which later reveals whether the text was replaced.
            glitch.Text.ForceMeshUpdate(true, true);
            glitch.Source = glitch.Text.text;
            glitch.Cache = glitch.Text.textInfo.CopyMeshInfoVertexData();
        }

        // Puts the clean vertex copy back into the layout's own arrays.
        private static bool Restore(Glitching glitch)
        {
            var info = glitch.Text.textInfo;
            // Returns false when the live mesh has fewer submeshes or shorter vertex arrays than
            // the cache, which means the layout changed since the snapshot.
            if (glitch.Cache == null || info.meshInfo == null || info.meshInfo.Length < glitch.Cache.Length)
                return false;

            for (var i = 0; i < glitch.Cache.Length; i++)
            {
                var clean = glitch.Cache[i].vertices;
                var live = info.meshInfo[i].vertices;
                if (clean == null || live == null || live.Length < clean.Length) return false;

                System.Array.Copy(clean, live, clean.Length);
            }
            return true;
        }

        private static void TickGlitches(float now)
        {
            for (var i = Glitches.Count - 1; i >= 0; i--)
            {
                var glitch = Glitches[i];
                if (glitch.Text == null)
                {
                    Glitches.RemoveAt(i);
                    continue;
                }
                // Compared by reference, not content: assigning any new string object counts as
                // moved.
                var moved = !ReferenceEquals(glitch.Text.text, glitch.Source);
                if (now >= glitch.End || !glitch.Text.gameObject.activeInHierarchy)
                {
                    // On expiry or deactivation, clean vertices go back only if the text was not
                    // replaced; a replaced text's vertices are left untouched.
                    if (!moved && Restore(glitch)) glitch.Text.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
                    Glitches.RemoveAt(i);
                    continue;
                }
                if (now < glitch.Next) continue;

                // Tears are re-rolled every 0.05 s.
                glitch.Next = now + 0.05f;
                if (moved) Recopy(ref glitch);
                // Restoring first means each tear starts from clean vertices, so the offsets never
                // pile up beyond one tear.
                if (Restore(glitch)) Tear(glitch.Text);
                Glitches[i] = glitch;
            }
        }

        // Shifts one random line a pixel or two sideways.
        private static void Tear(TMP_Text text)
        {
            var info = text.textInfo;
            if (info.lineCount == 0) return;

            var line = info.lineInfo[Random.Range(0, info.lineCount)];
            // Random.Range with int bounds excludes the max, so the shift is 1 or 2 units, in
            // either direction.
            var offset = Random.value < 0.5f ? -Random.Range(1, 3) : Random.Range(1, 3);
            // The characterCount bound stops at the parsed characters even if a line's last index
            // runs further.
            for (var i = line.firstCharacterIndex; i <= line.lastCharacterIndex && i < info.characterCount; i++)
            {
                var character = info.characterInfo[i];
                if (!character.isVisible) continue;

                // Each visible character is a quad of four vertices in its material's mesh, and
                // all four move together.
                var vertices = info.meshInfo[character.materialReferenceIndex].vertices;
                for (var v = 0; v < 4; v++) vertices[character.vertexIndex + v].x += offset;
            }
            text.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
        }

        // --- stamp -----------------------------------------------------------------------

        // A word that appears and holds, then fades on its own: the game "deciding" to you. Parent it above the scene.
        internal static RectTransform Stamp(Transform parent, string word, Color color,
            float size = 30f, float hold = 0.6f, Vector2 at = default)
        {
            // Centered anchors and pivot make at an offset from the parent's center.
            var holder = UiKit.Empty(parent, "Stamp");
            holder.pivot = holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 0.5f);
            holder.anchoredPosition = at;

            var plate = UiKit.Empty(holder, "Plate").gameObject.AddComponent<Image>();
            plate.color = new Color(0.02f, 0.03f, 0.02f, 0.92f);
            plate.raycastTarget = false;
            UiKit.Stretch(plate.rectTransform);

            var label = UiKit.Text(holder, word, size, color, TextAlignmentOptions.Center);
            label.fontStyle = FontStyles.Bold;
            label.characterSpacing = 4;
            var preferred = label.GetPreferredValues(word);
            // Padding scales with font size: at size 30 the stamp is the text's preferred width
            // plus 27 and its preferred height plus 10.5.
            holder.sizeDelta = new Vector2(preferred.x + size * 0.9f, preferred.y + size * 0.35f);
            UiKit.Stretch(label.rectTransform);

            UiKit.SoftFrame(holder, color, 2f);
            // The group exists to drive alpha for the whole stamp; it also keeps the stamp from
            // catching input.
            var group = holder.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            // Drawn after its siblings, so it sits over them.
            holder.SetAsLastSibling();

            // The scale-in goes through Run and so follows the mode. With no owner, it isn't
            // dropped if the stamp goes inactive.
            Run(null, 0.1f, t =>
            {
                if (holder == null) return;
                var scale = Mathf.Lerp(1.25f, 1f, t);
                holder.localScale = new Vector3(scale, scale, 1);
            });
            // The fade uses Add to skip the mode check. It waits 0.1 s plus hold, fades linearly
            // over 0.2 s and then destroys the stamp, so with the default hold a stamp lives 0.9 s
            // in every mode.
            Add(null, 0.2f, t =>
            {
                if (group != null) group.alpha = 1 - t;
            }, Ease.Linear, 0.1f + hold, () =>
            {
                if (holder != null) Object.Destroy(holder.gameObject);
            });
            // In Off mode the stamp rests at its normal scale from the start.
            if (Mode == FxMode.Off && holder != null) holder.localScale = Vector3.one;
            return holder;
        }

        // --- brackets --------------------------------------------------------------------

        internal static Brackets NewBrackets(Color color, float arm = 12f, float thickness = 2f,
            float from = 8f, float to = 3f)
        {
            // Nothing is drawn and nothing ticks until Attach builds the rig under a target.
            return new Brackets(color, arm, thickness, from, to);
        }

        private static void TickBrackets(float now)
        {
            // A rig whose Tick returns false or throws is dropped from this list; a later Attach
            // puts it back.
            for (var i = Rigs.Count - 1; i >= 0; i--)
            {
                bool alive;
                try
                {
                    alive = Rigs[i].Tick(now);
                }
                catch (System.Exception ex)
                {
                    alive = false;
                    Report("brackets", ex);
                }
                if (!alive) Rigs.RemoveAt(i);
            }
        }

        // --- idle burst ------------------------------------------------------------------

        private static RectTransform _burstRoot;
        /// <summary>
        /// Upper bound on particles alive at once; larger bursts are cut to this.
        /// </summary>
        private const int PoolSize = 64;

        // Phosphor that came off the screen: pops radially out of the rect over under a second,
        // drags, and falls a little, then fades. A sweetener, never a service.
        internal static void Burst(RectTransform at, Color color, int count = 16, float speed = 260f,
            bool diamonds = false)
        {
            // Bursts play only in Full mode.
            if (at == null || Mode != FxMode.Full) return;

            var canvas = at.GetComponentInParent<Canvas>();
            if (canvas == null) return;

            // Particles live under the root canvas, so they can draw over everything in it, not
            // only inside the caller's panel.
            var root = canvas.rootCanvas.transform;
            // The pool is built once: 64 disabled images on a child object with its own Canvas.
            if (_burstRoot == null)
            {
                _burstRoot = UiKit.Empty(root, "Burst");
                _burstRoot.gameObject.AddComponent<Canvas>();
                for (var i = 0; i < PoolSize; i++)
                {
                    var image = UiKit.Empty(_burstRoot, "Bit").gameObject.AddComponent<Image>();
                    image.raycastTarget = false;
                    image.enabled = false;
                    Particles[i] = new Particle { Image = image };
                }
            }
            // Re-parented when a later burst comes from under a different root canvas.
            if (_burstRoot.parent != root) _burstRoot.SetParent(root, false);
            UiKit.Stretch(_burstRoot);
            _burstRoot.SetAsLastSibling();

            // The center of at is carried through world space into the burst root's local space,
            // where the particles are positioned.
            Vector2 center = _burstRoot.InverseTransformPoint(at.TransformPoint(at.rect.center));

            // Slots are taken round-robin, so a burst arriving with the pool full recycles the
            // oldest particles.
            count = Mathf.Min(count, PoolSize);
            for (var i = 0; i < count; i++)
            {
                var slot = _nextParticle;
                _nextParticle = (_nextParticle + 1) % PoolSize;

                var particle = Particles[slot];
                if (particle.Image == null) continue;
                // _alive grows only when an idle slot wakes; reusing a live slot leaves the count
                // unchanged.
                if (!particle.Image.enabled) _alive++;

                var angle = Random.value * Mathf.PI * 2;
                var size = Mathf.Round(Random.Range(2f, 5f));
                particle.Position = center;
                // A random direction at 35% to 100% of speed: with the default 260 that is 91 to
                // 260 units per second.
                particle.Velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed * Random.Range(0.35f, 1f);
                particle.Age = 0;
                // Each particle lives 0.45 to 0.8 s, and its starting alpha is capped at 0.7.
                particle.Life = Random.Range(0.45f, 0.8f);
                particle.Alpha = Mathf.Min(0.7f, color.a);

                particle.Image.rectTransform.pivot = particle.Image.rectTransform.anchorMax =
                    particle.Image.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                particle.Image.rectTransform.sizeDelta = new Vector2(size, size);
                particle.Image.rectTransform.localRotation = diamonds
                    ? Quaternion.Euler(0, 0, 45)
                    : Quaternion.identity;
                particle.Image.rectTransform.anchoredPosition = center;
                particle.Image.color = new Color(color.r, color.g, color.b, particle.Alpha);
                particle.Image.enabled = true;
                Particles[slot] = particle;
            }
        }

        private static void TickBurst(float now)
        {
            // No live particles means no work this frame.
            if (_alive <= 0) return;
            if (_burstRoot == null)
            {
                // The canvas went away under us (e.g. a save load tore the menu down mid-burst); drop the slots
                // rather than leak a permanently-ticking counter.
                _alive = 0;
                return;
            }

            // Capped at 0.05 s, so a stalled frame doesn't fling particles far.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            var remaining = 0;
            for (var i = 0; i < PoolSize; i++)
            {
                var particle = Particles[i];
                if (particle.Image == null || !particle.Image.enabled) continue;

                particle.Age += dt;
                // Expired particles, and every live one once the mode leaves Full, are hidden and
                // stop counting.
                if (particle.Age >= particle.Life || Mode != FxMode.Full)
                {
                    particle.Image.enabled = false;
                    Particles[i] = particle;
                    continue;
                }
                // Drag removes about 6% of velocity per frame at 60 fps (1 − 3.5/60), and gravity
                // adds 120 units per second of downward speed each second.
                particle.Velocity *= 1 - 3.5f * dt;
                particle.Velocity.y -= 120f * dt;
                particle.Position += particle.Velocity * dt;
                particle.Image.rectTransform.anchoredPosition = particle.Position;
                var color = particle.Image.color;
                // Alpha fades linearly from the starting alpha to 0 over the particle's life.
                color.a = particle.Alpha * (1 - particle.Age / particle.Life);
                particle.Image.color = color;
                Particles[i] = particle;
                remaining++;
            }
            // Recounted each tick from the particles still showing.
            _alive = remaining;
        }

        /// <summary>
        /// Number of enabled particles; TickBurst does nothing while it is 0.
        /// </summary>
        private static int _alive;
        /// <summary>
        /// Round-robin cursor into the particle pool.
        /// </summary>
        private static int _nextParticle;

        // --- CRT -------------------------------------------------------------------------

        internal static Crt NewCrt(RectTransform window, Color tint)
        {
            // The Crt adds itself to the tick list in its constructor, so no registration is
            // needed here.
            return new Crt(window, tint);
        }

        private static void TickCrts(float now)
        {
            // A Crt whose Tick returns false or throws is dropped for good.
            for (var i = Crts.Count - 1; i >= 0; i--)
            {
                bool alive;
                try
                {
                    alive = Crts[i].Tick(now);
                }
                catch (System.Exception ex)
                {
                    alive = false;
                    Report("CRT", ex);
                }
                if (!alive) Crts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Read by each start call and live by some ticks (bursts, CRTs, brackets, Flash). Changing
        /// it does not alter durations already stored.
        /// </summary>
        internal static FxMode Mode = FxMode.Full;
        /// <summary>
        /// When false, Strength reads 0, which clears every CRT overlay and its ghost.
        /// </summary>
        internal static bool CrtOn = true;

        // How strong the CRT overlay is, 0 to 1.
        internal static float CrtStrength = 0.6F;

        /// <summary>
        /// Every constructed Crt, ticked from Fx.Tick until its window is gone.
        /// </summary>
        private static readonly List<Crt> Crts = new List<Crt>();

        // The glass over a window: flicker, a rolling sweep, a scanline tear and a ghosted text
        // underlay. Tick returns false once the window is gone, and the ticker drops it.
        internal sealed class Crt
        {
            private readonly RectTransform _window;
            private readonly Image _flicker;
            private readonly Image _tear;
            private readonly RawImage _roll;
            private readonly Color _tint;
            /// <summary>
            /// Private underlay material shared by every text this Crt adopts; created lazily in
            /// Adopt.
            /// </summary>
            private Material _ghost;
            private float _nextFlicker;
            private float _nextGlitch;
            private float _glitchEnd;
            private float _rollStart;
            /// <summary>
            /// Set while the overlay is cleared, so clearing isn't repeated every frame.
            /// </summary>
            private bool _off;
            /// <summary>
            /// Roll cycle: a 7 s sweep, then 4 s of rest, for an 11 s period; the band is 180 units
            /// tall.
            /// </summary>
            private const float RollSeconds = 7f;
            private const float RollRest = 4f;
            private const float RollHeight = 180f;

            // Lives on its own canvas under a RectMask2D, so nothing escapes the window. Raycasts never
            // hit any of it.
            internal Crt(RectTransform window, Color tint)
            {
                _window = window;
                _tint = tint;
                // Layers are created in this order and draw in this order: roll, then flicker,
                // then tear on top.
                var inner = UiKit.Empty(window, "CRT");
                UiKit.Stretch(inner);

                inner.gameObject.AddComponent<Canvas>();
                inner.gameObject.AddComponent<RectMask2D>();

                // The rolling band sweeps from above the top edge down past the bottom.
                _roll = UiKit.Empty(inner, "Roll").gameObject.AddComponent<RawImage>();
                _roll.texture = UiKit.Band();
                _roll.raycastTarget = false;
                var rollRect = _roll.rectTransform;
                rollRect.anchorMin = new Vector2(0f, 1f);
                rollRect.anchorMax = new Vector2(1f, 1f);
                rollRect.pivot = new Vector2(0.5f, 1f);
                // Top-anchored with zero width delta, so the band always spans the window's width.
                rollRect.sizeDelta = new Vector2(0f, RollHeight);

                _flicker = UiKit.Empty(inner, "Flicker").gameObject.AddComponent<Image>();
                _flicker.raycastTarget = false;
                UiKit.Stretch(_flicker.rectTransform);

                _tear = UiKit.Empty(inner, "Tear").gameObject.AddComponent<Image>();
                _tear.raycastTarget = false;
                var tearRect = _tear.rectTransform;
                tearRect.anchorMin = new Vector2(0f, 1f);
                tearRect.anchorMax = new Vector2(1f, 1f);
                tearRect.pivot = new Vector2(0.5f, 1f);
                // A 2-unit line across the window; Tick moves it down when a glitch fires.
                tearRect.sizeDelta = new Vector2(0f, 2f);

                // Every layer starts invisible until Tick colors it.
                _flicker.color = _tear.color = _roll.color = Color.clear;
                _rollStart = Now;
                // No glitch is scheduled until GlitchNow is called.
                _nextGlitch = float.MaxValue;
                Crts.Add(this);
            }

            /// <summary>
            /// 0 when the CRT is switched off or the mode is Off; otherwise CrtStrength clamped to
            /// 0..1.
            /// </summary>
            private static float Strength => !CrtOn || Mode == FxMode.Off ? 0f : Mathf.Clamp01(CrtStrength);

            // Call again whenever the window's content changes - new text needs the ghost too.
            internal void Adopt(Transform root)
            {
                if (root == null) return;

                // The ghost is a private copy of the font's material with an underlay switched on.
                var asset = UiKit.Font;
                // Built once per Crt, from the shared font asset's material; hidden and never
                // saved with the scene.
                if (_ghost == null && asset != null && asset.material != null)
                {
                    _ghost = new Material(asset.material);
                    _ghost.name = "CRT ghost";
                    _ghost.hideFlags = HideFlags.HideAndDontSave;
                    _ghost.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                    _ghost.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.55f);
                    _ghost.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0f);
                    // −1 differs from any real strength, so the next Tick reapplies the ghost.
                    _shownStrength = -1f;
                }
                if (_ghost == null) return;

                // Adopted texts that have since been destroyed are pruned before the scan.
                _texts.RemoveAll(text => text == null);
                // Includes inactive children, so texts on hidden pages get the ghost too.
                root.GetComponentsInChildren(true, Found);
                foreach (var text in Found)
                {
                    if (text.font != asset) continue;

                    if (text.fontSharedMaterial != asset.material && text.fontSharedMaterial != _ghost)
                        continue; // text with its own material is claimed by that owner

                    // Swapping is repeatable: a text already on the ghost passes the filter and
                    // stays listed once.
                    text.fontSharedMaterial = _ghost;
                    if (!_texts.Contains(text)) _texts.Add(text);
                }
                // Found is shared by every Crt and emptied after each scan.
                Found.Clear();
                Ghost(0);
            }

            /// <summary>
            /// Schedules one glitch for the next active Tick; once it fires, _nextGlitch goes back
            /// to MaxValue.
            /// </summary>
            internal void GlitchNow() { _nextGlitch = Now; }

            // jump = how much further right the text ghost sits for now (a glitch's jump).
            private void Ghost(float jump)
            {
                if (_ghost == null) return;
                var s = Strength;
                // Example: strength 0.6 gives an underlay alpha of 0.12.
                _ghost.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(_tint.r, _tint.g, _tint.b, 0.2f * s));
                // X offset is 0.3 plus any jump, and is zeroed along with the alpha at strength 0.
                _ghost.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, (0.3f + jump) * (s > 0 ? 1f : 0f));
                _ghost.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.06f);
            }

            internal bool Tick(float now)
            {
                // With the window or overlay destroyed the Crt asks to be dropped. The ghost
                // material is destroyed only when no adopted text survives to use it.
                if (_window == null || _flicker == null)
                {
                    _texts.RemoveAll(text => text == null);
                    if (_ghost != null && _texts.Count == 0) Object.Destroy(_ghost);
                    return false;
                }
                // An inactive window keeps the Crt registered but skips all work.
                if (!_window.gameObject.activeInHierarchy) return true;

                var s = Strength;
                // The ghost is rewritten only when strength changes, not every frame.
                if (s != _shownStrength)
                {
                    _shownStrength = s;
                    Ghost(0);
                }

                if (s <= 0 || Mode != FxMode.Full)
                {
                    // Clears the overlay once on entering the quiet state, which is also left on
                    // Reduced mode.
                    if (!_off)
                    {
                        _off = true;
                        _flicker.color = _tear.color = _roll.color = Color.clear;
                        _glitchEnd = 0;
                        Ghost(0); // and the ghost steps aside
                    }
                    return true;
                }
                _off = false;

                if (now >= _nextFlicker)
                {
                    // Flicker is refreshed at about 30 Hz.
                    _nextFlicker = now + 0.033333335f;
                    var breath = Mathf.PerlinNoise(now * 6, 0.37f);
                    var jump = Random.value < 0.02f ? 0.03f : 0f;
                    // Example: strength 0.6 and breath 0.5 give a darkening alpha of (0.012 +
                    // 0.011) × 0.6 ≈ 0.014; the 2% jump adds 0.03 before scaling.
                    _flicker.color = new Color(0, 0, 0, (0.012f + 0.022f * breath + jump) * s);
                }

                // Example: 13 s after the start the phase is 2 s, so the band is 2/7 of the way
                // through its sweep.
                var phase = (now - _rollStart) % (RollSeconds + RollRest);
                if (phase < RollSeconds)
                {
                    var height = _window.rect.height;
                    // Runs from +180, fully above the top edge since the pivot is the band's top,
                    // down to minus the window height, where the band has just left the bottom.
                    _roll.rectTransform.anchoredPosition =
                        new Vector2(0, -Mathf.Lerp(-RollHeight, height, phase / RollSeconds));
                    _roll.color = new Color(_tint.r, _tint.g, _tint.b, TickEvery * s);
                }
                else if (_roll.color.a != 0)
                {
                    // During the rest phase the band is cleared once; the alpha check avoids
                    // rewriting it each frame.
                    _roll.color = Color.clear;
                }

                if (now >= _nextGlitch)
                {
                    // Reset first, so each GlitchNow gives exactly one glitch.
                    _nextGlitch = float.MaxValue;
                    // The tear, the ghost jump and the text glitch all share this 0.06 to 0.11 s
                    // window.
                    _glitchEnd = now + Random.Range(0.06f, 0.11f);
                    _tear.rectTransform.anchoredPosition =
                        new Vector2(0, -Mathf.Round(Random.Range(0.1f, 0.9f) * _window.rect.height));
                    _tear.color = new Color(_tint.r, _tint.g, _tint.b, 0.14f * s);
                    Ghost(Random.Range(0.4f, 0.8f));

                    // A mid-type scramble cut is the visible flaw, so the glitch lands on text that's
                    // finished and at rest.
                    var subject = PickText();
                    if (subject != null) Glitch(subject, _glitchEnd - now);
                }
                else if (_glitchEnd > 0 && now >= _glitchEnd)
                {
                    // Glitch over: tear cleared and ghost back in its resting place.
                    _glitchEnd = 0;
                    _tear.color = Color.clear;
                    Ghost(0);
                }
                return true;
            }

            // A random adopted text that is visible, laid out and not being animated.
            private TMP_Text PickText()
            {
                // Up to six random draws. Destroyed texts met along the way are pruned, and null
                // means no candidate was found this time.
                for (var attempt = 0; attempt < 6 && _texts.Count > 0; attempt++)
                {
                    var index = Random.Range(0, _texts.Count);
                    var text = _texts[index];
                    if (text == null) { _texts.RemoveAt(index); continue; }
                    // Any text a typewriter, decrypt or roll is still driving is passed over.
                    if (Fx.IsTyping(text) || Fx.IsDecrypting(text) || Fx.Rolling(text)) continue;
                    if (!text.gameObject.activeInHierarchy) continue;
                    if (text.textInfo == null || text.textInfo.characterCount == 0) continue;

                    return text;
                }
                return null;
            }

            // The texts wearing the ghost, and the strength it was last laid with.
            private readonly List<TMP_Text> _texts = new List<TMP_Text>();
            /// <summary>
            /// Scratch list reused by every Crt's Adopt, so scans allocate no new list.
            /// </summary>
            private static readonly List<TMP_Text> Found = new List<TMP_Text>();
            /// <summary>
            /// Compared against Strength each Tick to decide when to rewrite the ghost.
            /// </summary>
            private float _shownStrength = -1f;
        }

        private static readonly List<Tween> Tweens = new List<Tween>();
        private static readonly List<Wobble> Wobbles = new List<Wobble>();
        private static readonly List<Count> Counts = new List<Count>();
        private static readonly List<Typing> Typings = new List<Typing>();
        private static readonly List<Decrypting> Decrypts = new List<Decrypting>();
        private static readonly List<Glitching> Glitches = new List<Glitching>();
        private static readonly List<Brackets> Rigs = new List<Brackets>();
        /// <summary>
        /// Fixed pool indexed by slot; its entries have no image until the first Burst builds them.
        /// </summary>
        private static readonly Particle[] Particles = new Particle[PoolSize];

        internal sealed class Brackets
        {
            // Corner marks that lock onto a target rect.
            private UnityEngine.RectTransform _root;
            /// <summary>
            /// Backing field for Color, also applied to each stroke when built.
            /// </summary>
            private Color _color;

            /// <summary>
            /// Arm is each stroke's length, Thickness its width, From and To the outward offset at
            /// the start and end of the lock-on. Breathe adds a one-unit pulse once settled.
            /// </summary>
            internal float Arm;
            internal float Thickness;
            internal float From;
            internal float To;
            internal bool Breathe;

            internal Color Color
            {
                get { return _color; }
                set
                {
                    // Pushes the new color to each built stroke at once; unbuilt slots are
                    // skipped.
                    _color = value;
                    for (var i = 0; i < _arms.Length; i++)
                    {
                        if (_arms[i] != null) _arms[i].color = value;
                    }
                }
            }

            /// <summary>
            /// Time the current lock-on began; Tick measures its progress and the breathing from
            /// here.
            /// </summary>
            private float _start;

            internal RectTransform Target { get; private set; }
            /// <summary>
            /// True only when built, switched on and attached to a target.
            /// </summary>
            internal bool Shown => _root != null && _root.gameObject.activeSelf && Target != null;
            /// <summary>
            /// Two strokes per corner: even index horizontal, odd index vertical.
            /// </summary>
            private readonly Image[] _arms = new Image[8];
            /// <summary>
            /// Last distance placed. −1 forces the next Place to write.
            /// </summary>
            private float _out = -1f;

            internal Brackets(Color color, float arm, float thickness, float from, float to)
            {
                _color = color;
                Arm = arm;
                Thickness = thickness;
                From = from;
                To = to;
            }

            // Contracts in on show or on a new target - a lock-on move, OutBack on the way in.
            // Animate false snaps.
            internal void Attach(RectTransform target, bool animate = true)
            {
                // A null target just hides the rig.
                if (target == null) { Hide(); return; }

                if (_root == null) Build(target);
                // Only a new target or a re-show restarts the lock-on. Re-attaching to the same
                // visible target re-parents and keeps the current animation.
                var moved = Target != target || !_root.gameObject.activeSelf;

                Target = target;
                if (_root.parent != target) _root.SetParent(target, false);
                UiKit.Stretch(_root);
                _root.SetAsLastSibling();
                _root.gameObject.SetActive(true);
                // Registering is what makes Tick run; the rig leaves the list again once it
                // settles.
                if (!Rigs.Contains(this)) Rigs.Add(this);
                if (!moved) return;

                // Without animation the start is backdated by the lock-on length, so the first
                // Tick already sees t = 1.
                _start = animate ? Now : Now - ReducedSeconds;
                _out = -1f;
                Place(Mode == FxMode.Off || !animate ? To : From);
            }

            internal void Hide()
            {
                // The rig stays built for reuse. Its next Tick returns false, and the ticker drops
                // it.
                Target = null;
                if (_root != null) _root.gameObject.SetActive(false);
            }

            private void Build(RectTransform target)
            {
                _root = UiKit.Empty(target, "Brackets");
                for (var i = 0; i < 8; i++)
                {
                    var arm = UiKit.Empty(_root, "Arm").gameObject.AddComponent<Image>();
                    arm.color = _color;
                    arm.raycastTarget = false;
                    var rect = arm.rectTransform;
                    // corner = i / 2 gives bottom-left, top-left, bottom-right and top-right for 0
                    // to 3, and anchor and pivot both sit on that corner.
                    var corner = i / 2;
                    rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(
                        corner >= 2 ? 1 : 0,
                        corner % 2 == 1 ? 1 : 0);
                    _arms[i] = arm;
                }
            }

            private void Place(float distance)
            {
                // Whole units only; nothing is written if the rounded distance is unchanged.
                distance = Mathf.Round(distance);
                if (distance == _out) return;

                _out = distance;
                for (var i = 0; i < 8; i++)
                {
                    var rect = _arms[i].rectTransform;
                    // Signs push each stroke outward from its corner: at distance 8 the top-right
                    // strokes sit at (8, 8) and the bottom-left ones at (−8, −8).
                    var signX = rect.anchorMin.x > 0.5f ? 1 : -1;
                    var signY = rect.anchorMin.y > 0.5f ? 1 : -1;
                    rect.sizeDelta = i % 2 == 0
                        ? new Vector2(Arm, Thickness)
                        : new Vector2(Thickness, Arm);
                    rect.anchoredPosition = new Vector2(signX * distance, signY * distance);
                }
            }

            internal bool Tick(float now)
            {
                // While hidden or inactive nothing moves. It stays registered only if it still has
                // a built root and a target.
                if (_root == null || Target == null || !_root.gameObject.activeInHierarchy)
                    return _root != null && Target != null;

                // The lock-on lasts ReducedSeconds whatever the mode.
                var t = Mathf.Clamp01((now - _start) / ReducedSeconds);
                if (t < 1 && Mode != FxMode.Off)
                {
                    // LerpUnclamped lets OutBack carry the strokes past To. From 8 to 3, OutBack's
                    // peak of about 1.1 puts them near 2.5 before settling.
                    Place(Mathf.LerpUnclamped(From, To, OutBack(t)));
                    return true;
                }
                if (Breathe && Mode == FxMode.Full)
                {
                    // The sine of elapsed × π is positive for one second and negative the next, so
                    // the strokes step out one unit every other second.
                    Place(To + (Mathf.Sin((now - _start) * Mathf.PI) > 0 ? 1f : 0f));
                    return true;
                }
                // Settled at To and reported done, so the ticker drops the rig until the next
                // Attach.
                Place(To);
                return false;
            }
        }

        private struct Tween
        {
            /// <summary>
            /// Id 0 marks an empty slot awaiting Compact.
            /// </summary>
            internal int Id;
            /// <summary>
            /// Needed because Unity's null check cannot tell a tween made without an owner from one
            /// whose owner was destroyed.
            /// </summary>
            internal bool Owned;
            internal Component Owner;
            internal float Start;
            internal float Duration;
            internal Ease Ease;
            internal System.Action<float> Step;
            internal System.Action Done;
        }

        private struct Wobble
        {
            internal RectTransform Rect;
            internal bool Scale;
            internal float Start;
            internal float Duration;
            internal float Amount;
            internal float Hz;
            /// <summary>
            /// Scale factor or pixel offset applied on the previous tick.
            /// </summary>
            internal float Last;
        }

        private struct Count
        {
            internal TMP_Text Text;
            internal string Format;
            /// <summary>
            /// Value is the unrounded current number, kept so a new Roll on the same text continues
            /// from it.
            /// </summary>
            internal float From, To, Value;
            internal float Start, Duration;
            internal float NextTick;
            internal bool Sound;
        }

        private struct Typing
        {
            internal TMP_Text Text;
            internal float Start, Rate;
            internal float TickVolume;
            /// <summary>
            /// Shown is the visible count last written to the text.
            /// </summary>
            internal int Total, Shown;
            internal int TickEvery;
            internal System.Action Done;
        }

        private struct Decrypting
        {
            internal TMP_Text Text;
            internal string Final;
            /// <summary>
            /// Scratch characters handed to SetCharArray; may be longer than Final.
            /// </summary>
            internal char[] Buffer;
            internal float Start, Duration;
            /// <summary>
            /// Earliest time of the next scramble redraw.
            /// </summary>
            internal float Next;
        }

        private struct Glitching
        {
            internal TMP_Text Text;
            internal string Source;
            /// <summary>
            /// Clean vertex copy from Recopy, restored before each tear and at the end.
            /// </summary>
            internal TMP_MeshInfo[] Cache;
            internal float End;
            /// <summary>
            /// Earliest time of the next tear.
            /// </summary>
            internal float Next;
        }

        private struct Particle
        {
            internal Image Image;
            internal Vector2 Position;
            internal Vector2 Velocity;
            internal float Age;
            internal float Life;
            /// <summary>
            /// Starting alpha, scaled down linearly by age over Life.
            /// </summary>
            internal float Alpha;
        }
    }
}
