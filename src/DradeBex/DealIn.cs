using UnityEngine;
using UnityEngine.UI;

namespace DradeBex;

// Slide-and-fade reveal for a floating panel: offsets by a distance that decays to zero.
internal class DealIn : MonoBehaviour
{
    internal float Distance = 420f;
    internal float Delay;
    internal float Duration = 0.45f;
    private float _start = -1f;
    private float _offset;
    private CanvasGroup _group;

    private void LateUpdate()
    {
        var rect = (RectTransform)transform;
        // Settings are read once on the first frame, so set Distance, Delay and Duration before
        // then.
        if (_start < 0f)
        {
            if (Fx.Mode == FxMode.Off)
            {
                Destroy(this);
                return;
            }
            if (Fx.Mode == FxMode.Reduced)
            {
                Duration = Mathf.Min(Duration, Fx.ReducedSeconds);
                Delay *= 0.25f;
            }
            _start = Time.unscaledTime + Delay;
            // Unity's own null check, not ??: a missing component can come back as a fake null.
            _group = gameObject.GetComponent<CanvasGroup>();
            if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
        }
        // During the delay progress stays 0, holding the panel a full Distance below its resting
        // place and fully transparent.
        var progress = Mathf.Clamp01((Time.unscaledTime - _start) / Duration);
        var eased = Fx.OutCubic(progress);
        // Each frame undoes last frame's offset and applies the new one, so other position changes are kept.
        var dy = -(1f - eased) * Distance;
        rect.anchoredPosition += new Vector2(0f, dy - _offset);
        _offset = dy;
        _group.alpha = eased;
        // At progress 1 the offset is back to 0, so the panel ends at its own position.
        if (progress >= 1f)
            Destroy(this);
    }
}
