// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro): components
// that hold their values; Button.onClick runs its listeners; layout rebuilds do nothing (no renderer).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.Events;

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite? sprite;
        public Type type;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture? texture;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;

        /// <summary>
        /// Every state is plain white in this stub, unlike Unity, whose default block gives the
        /// highlighted, pressed, selected and disabled states darker tints.
        /// </summary>
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white,
            highlightedColor = Color.white,
            pressedColor = Color.white,
            selectedColor = Color.white,
            disabledColor = Color.white,
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour
    {
        public Graphic? targetGraphic;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        [NonSerialized] private ButtonClickedEvent _onClick = new();

        public ButtonClickedEvent onClick => _onClick;

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// This stub does nothing, unlike Unity, which immediately recalculates the layout of the
        /// given root and its child layout elements, so sizes and positions never change here.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform? layoutRoot)
        {
        }
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
    }

    public enum TextAlignmentOptions
    {
        Left = 513,
        Center = 514,
        Right = 516
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = string.Empty;
        public TMP_FontAsset? font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.Left;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
