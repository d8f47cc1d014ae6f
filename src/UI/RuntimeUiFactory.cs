/*
 * Builds uGUI objects from code. Every widget starts as a named GameObject with a RectTransform
 * under a given parent, then gets a colour from the shared palette, the resolved TextMeshPro font
 * and, for images, a sprite that is created on first use and cached in a static field. Buttons
 * reuse CreateText for their label and CreateButtonColors for their tints, so the palette below
 * sets the look of every widget built here.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakScoreboard.UI;

internal static class RuntimeUiFactory
{
    /// <summary>
    /// Shared palette. Button tints, muted header text and the alive, passed-out and dead status
    /// colours are all read from these fields.
    /// </summary>
    internal static readonly Color Backdrop = new(0.035f, 0.043f, 0.047f, 0.55f);
    internal static readonly Color Panel = new(0.10f, 0.115f, 0.12f, 0.96f);
    internal static readonly Color Surface = new(0.16f, 0.175f, 0.18f, 1f);
    internal static readonly Color SurfaceHover = new(0.22f, 0.235f, 0.235f, 1f);
    internal static readonly Color Accent = new(0.30f, 0.78f, 0.58f, 1f);
    internal static readonly Color TextPrimary = new(0.95f, 0.96f, 0.94f, 1f);
    internal static readonly Color TextMuted = new(0.68f, 0.71f, 0.69f, 1f);
    internal static readonly Color Alive = new(0.45f, 0.86f, 0.58f, 1f);
    internal static readonly Color Down = new(0.95f, 0.78f, 0.35f, 1f);
    internal static readonly Color Dead = new(0.94f, 0.45f, 0.42f, 1f);
    internal static readonly Color Stamina = new(0.45f, 0.82f, 0.55f, 1f);
    internal static readonly Color StaminaBonus = new(0.95f, 0.82f, 0.30f, 1f);
    internal static readonly Color StaminaTrack = new(0.08f, 0.09f, 0.095f, 1f);
    internal static readonly Color HostTag = new(0.95f, 0.78f, 0.35f, 1f);

    private static Sprite? _whiteSprite;
    private static Sprite? _circleSprite;

    internal static RectTransform CreateRect(
        string name,
        Transform parent,
        params Type[] components)
    {
        // RectTransform is put first in the component list so the object is a UI object from
        // creation, which also makes the cast on return valid.
        var allComponents = new Type[components.Length + 1];
        allComponents[0] = typeof(RectTransform);
        Array.Copy(components, 0, allComponents, 1, components.Length);

        var gameObject = new GameObject(name, allComponents);
        // Passing false makes the object keep its local values under the new parent instead of
        // being moved to preserve its world position.
        gameObject.transform.SetParent(parent, false);
        return (RectTransform)gameObject.transform;
    }

    internal static void Stretch(
        RectTransform rect,
        float left = 0f,
        float right = 0f,
        float bottom = 0f,
        float top = 0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Offsets are insets from each edge. Right and top are negated because offsetMax is
        // measured from the top-right corner, so Stretch(r, 4, 4, 2, 2) gives offsetMin (4, 2) and
        // offsetMax (-4, -2).
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    internal static TMP_FontAsset ResolveFont()
    {
        // The font from FontFallbackSwapper is preferred. Otherwise the loaded font assets are
        // searched for one by name, then the first one is used, and an exception is thrown only
        // when no font asset is loaded at all.
        var swapper = FontFallbackSwapper.instance;
        if (swapper != null && swapper.mainBaseFont != null)
        {
            return swapper.mainBaseFont;
        }

        var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        var font = fonts.FirstOrDefault(
            candidate => candidate.name == "DarumaDropOne-Regular SDF") ??
            fonts.FirstOrDefault();

        if (font == null)
        {
            throw new InvalidOperationException("No TextMeshPro font asset is available.");
        }

        return font;
    }

    internal static TextMeshProUGUI CreateText(
        string name,
        Transform parent,
        TMP_FontAsset font,
        float fontSize,
        Color color,
        TextAlignmentOptions alignment)
    {
        var rect = CreateRect(name, parent, typeof(TextMeshProUGUI));
        var text = rect.GetComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = fontSize;
        text.color = color;
        text.alignment = alignment;
        // Labels never wrap and cut long text with an ellipsis. They take no raycasts, so they
        // don't catch clicks meant for buttons or images under them.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    internal static Image CreateImage(
        string name,
        Transform parent,
        Color color,
        bool raycastTarget = true)
    {
        var rect = CreateRect(name, parent, typeof(Image));
        var image = rect.GetComponent<Image>();
        image.sprite = GetWhiteSprite();
        image.type = Image.Type.Sliced;
        image.color = color;
        image.raycastTarget = raycastTarget;
        return image;
    }

    internal static Button CreateButton(
        string name,
        Transform parent,
        TMP_FontAsset font,
        string label)
    {
        var rect = CreateRect(name, parent, typeof(Image), typeof(Button));

        var image = rect.GetComponent<Image>();
        image.sprite = GetWhiteSprite();
        image.type = Image.Type.Sliced;
        image.color = Surface;

        var button = rect.GetComponent<Button>();
        // The colour block tints this image, so hover and press states show on the button
        // background.
        button.targetGraphic = image;
        button.colors = CreateButtonColors();

        var text = CreateText("Label", rect, font, 20f, TextPrimary,
            TextAlignmentOptions.Center);
        text.text = label;
        // The label fills the button with 4 px of padding left and right and 2 px top and bottom.
        Stretch(text.rectTransform, 4f, 4f, 2f, 2f);

        return button;
    }

    internal static ColorBlock CreateButtonColors()
    {
        var colors = ColorBlock.defaultColorBlock;
        colors.normalColor = Surface;
        colors.highlightedColor = SurfaceHover;
        colors.pressedColor = Accent;
        colors.selectedColor = SurfaceHover;
        // A disabled button keeps the surface colour at 45% alpha. With a multiplier of 1, each
        // state colour is applied exactly as set, fading over 0.08 seconds.
        colors.disabledColor = new Color(Surface.r, Surface.g, Surface.b, 0.45f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        return colors;
    }

    internal static Color StatusColor(PlayerStatusRow row)
    {
        // Dead takes precedence over passed out, so a row with both flags shows the dead colour.
        if (row.IsDead)
        {
            return Dead;
        }

        return row.IsPassedOut ? Down : Alive;
    }

    internal static Sprite GetWhiteSprite()
    {
        if (_whiteSprite != null)
        {
            return _whiteSprite;
        }

        var texture = Texture2D.whiteTexture;
        // Built once from Unity's shared white texture at 100 pixels per unit, with a one-pixel
        // border on each side so sliced images stretch to any size.
        _whiteSprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            100f,
            0u,
            SpriteMeshType.FullRect,
            new Vector4(1f, 1f, 1f, 1f));
        return _whiteSprite;
    }

    internal static Sprite GetCircleSprite()
    {
        if (_circleSprite != null)
        {
            return _circleSprite;
        }

        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        // 31.5 lies between the two middle pixels of a 64-pixel grid, and a radius of 31.5 reaches
        // the centres of the edge pixels.
        var center = 31.5f;
        var radius = center;

        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                var dx = x - center;
                var dy = y - center;
                var distance = Mathf.Sqrt(dx * dx + dy * dy);
                // Alpha falls from 1 to 0 across one pixel at the rim to smooth the edge. Pixel
                // (0, 31) is about 31.504 from the centre and gets alpha near 0.496, and the
                // corner pixel (0, 0), about 44.5 away, gets 0.
                var alpha = Mathf.Clamp01(radius - distance + 0.5f);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        // Uploads the pixels without mipmaps and marks the texture no longer readable, which drops
        // its CPU-side copy.
        texture.Apply(false, true);
        _circleSprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, 64f, 64f),
            new Vector2(0.5f, 0.5f),
            100f);
        return _circleSprite;
    }

    internal static RawImage CreateRawImage(string name, Transform parent)
    {
        var rect = CreateRect(name, parent, typeof(RawImage));
        var image = rect.GetComponent<RawImage>();
        // Raw images take no clicks and keep a white tint so their texture shows in its own
        // colours.
        image.raycastTarget = false;
        image.color = Color.white;
        return image;
    }
}
