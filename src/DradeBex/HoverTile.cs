using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DradeBex
{
    // One hover treatment for every clickable tile in the UI. It eases between the tile's Normal colors and its
    // Hover colors itself, so nothing re-skins a tile when the pointer crosses it. It also dips a press in and back out.
    internal class HoverTile : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
    {
        internal Image Fill;
        internal Image Frame;
        internal Image Sweep;
        internal Color Normal;
        internal Color Hover;
        internal Color FrameNormal;
        internal Color FrameHover;

        // What the tile does on a press. A click on a tile without OnClick runs OnRefuse instead.
        internal Action OnClick;
        internal Action OnPress;
        internal Action OnHold;
        internal Action OnRefuse;

        private bool _over;
        private float _blend;
        private bool _down;
        private float _dip = 1f;

        internal void Init()
        {
            // Reads where the pointer is now, so a tile built under the pointer starts fully lit
            // instead of fading in or waiting for an enter event.
            _over = UiKit.PointerOver(transform as RectTransform);
            _blend = _over ? 1f : 0f;
            Paint();
        }

        internal bool Over { get { return _over; } }

        public void OnPointerEnter(PointerEventData data) { _over = true; }
        /// <summary>
        /// Leaving also ends the press, so dragging off a tile lets it spring back even though the
        /// button comes up elsewhere.
        /// </summary>
        public void OnPointerExit(PointerEventData data) { _over = false; _down = false; }

        public void OnPointerClick(PointerEventData data)
        {
            if (OnClick != null) OnClick();
            else if (OnRefuse != null) OnRefuse();
        }

        public void OnPointerDown(PointerEventData data)
        {
            // Only the left button dips the tile and fires OnPress.
            if (data.button != PointerEventData.InputButton.Left) return;
            _down = true;
            if (OnPress != null) OnPress();
        }

        public void OnPointerUp(PointerEventData data) { _down = false; }

        // The dip lives in anchoredPosition and scale, so a tile that is disabled mid-press is set straight back.
        private void OnDisable()
        {
            _down = false;
            // Only an undipped tile is left alone.
            if (_dip != 1f) SetDip(1f);
        }

        private void Update()
        {
            // At 9 per second a full fade takes about 0.11 s. Unscaled time keeps it easing while
            // the game's time scale is zero.
            _blend = Mathf.MoveTowards(_blend, _over ? 1f : 0f, Time.unscaledDeltaTime * 9f);
            Paint();

            // The press dips to 98.5% size, and never while effects are off. At 0.3 per second the
            // 0.015 dip takes 0.05 s each way.
            float target = _down && Fx.Mode != FxMode.Off ? 0.985f : 1f;
            if (_dip != target) SetDip(Mathf.MoveTowards(_dip, target, Time.unscaledDeltaTime * 0.3f));
        }

        private void SetDip(float dip)
        {
            RectTransform rect = transform as RectTransform;
            if (rect != null)
                // Keeps the tile's centre in place whatever its pivot.
                rect.anchoredPosition += Vector2.Scale(new Vector2(0.5f, 0.5f) - rect.pivot, rect.rect.size) * (_dip - dip);
            _dip = dip;
            transform.localScale = new Vector3(dip, dip, 1f);
        }

        private void Paint()
        {
            if (Fill != null) Fill.color = Color.Lerp(Normal, Hover, _blend);
            if (Frame != null) Frame.color = Color.Lerp(FrameNormal, FrameHover, _blend);
        }
    }
}
