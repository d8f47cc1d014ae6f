/*
 * Builds an avatar description for a character from several parts. These are the customization
 * skin color, the owner's Steam avatar as a texture, and eye, mouth and accessory textures picked
 * from the customization catalog. The textures are chosen by indices stored in the owner's
 * persistent player data. Steam avatars are decoded once per Steam ID and cached in a static map;
 * while Steam is still loading an avatar, one information request is sent and a later call picks
 * the image up. Failures yield null parts or, in Resolve, the fixed grey Fallback.
 */
using Photon.Pun;
using Steamworks;
using System.Collections.Generic;
using UnityEngine;

namespace PeakScoreboard;

internal readonly struct ScoutAvatar
{
    public ScoutAvatar(Color skinColor, Texture? steamAvatar, Texture? eyes, Texture? mouth, Texture? accessory)
    {
        SkinColor = skinColor;
        SteamAvatar = steamAvatar;
        Eyes = eyes;
        Mouth = mouth;
        Accessory = accessory;
    }

    public Color SkinColor { get; }

    public Texture? SteamAvatar { get; }

    public Texture? Eyes { get; }

    public Texture? Mouth { get; }

    public Texture? Accessory { get; }

    public bool HasSteamAvatar => SteamAvatar != null;

    /// <summary>
    /// Neutral grey skin with no textures, returned for a null character or whenever resolving
    /// throws.
    /// </summary>
    public static ScoutAvatar Fallback { get; } =
        new(new Color(0.55f, 0.58f, 0.56f, 1f), null, null, null, null);
}

internal static class PlayerAvatarResolver
{
    /// <summary>
    /// Keyed by the Steam ID parsed from the Photon UserId; a cached texture is returned before any
    /// Steam call is made.
    /// </summary>
    private static readonly Dictionary<ulong, Texture2D> SteamAvatarCache = new();
    /// <summary>
    /// Records IDs already requested, so RequestUserInformation is sent at most once per ID even
    /// while the avatar keeps reporting as loading.
    /// </summary>
    private static readonly HashSet<ulong> SteamAvatarRequested = new();

    public static ScoutAvatar Resolve(Character character)
    {
        try
        {
            if (character == null)
            {
                return ScoutAvatar.Fallback;
            }

            Color skin = ScoutAvatar.Fallback.SkinColor;
            if (character.refs?.customization != null)
            {
                skin = character.refs.customization.PlayerColor;
            }

            // The Steam avatar and the face textures are looked up independently, so a missing
            // Steam ID still leaves eyes, mouth and accessory.
            Texture? steamAvatar = TryGetSteamAvatar(character);
            CharacterCustomizationData? data = TryGetCustomizationData(character);
            Customization? catalog = Zorro.Core.Singleton<Customization>.Instance;

            Texture? eyes = null;
            Texture? mouth = null;
            Texture? accessory = null;

            if (data != null && catalog != null)
            {
                eyes = SafeTexture(catalog.eyes, data.currentEyes);
                mouth = SafeTexture(catalog.mouths, data.currentMouth);
                accessory = SafeAccessory(catalog.accessories, data.currentAccessory);
            }

            return new ScoutAvatar(skin, steamAvatar, eyes, mouth, accessory);
        }
        catch
        {
            return ScoutAvatar.Fallback;
        }
    }

    private static Texture? TryGetSteamAvatar(Character character)
    {
        if (!SteamManager.Initialized)
        {
            return null;
        }

        try
        {
            var owner = character.photonView?.Owner;
            if (owner == null || string.IsNullOrEmpty(owner.UserId))
            {
                return null;
            }

            // The Photon UserId is read as a decimal Steam ID; non-numeric IDs and zero give no
            // avatar.
            if (!ulong.TryParse(owner.UserId, out ulong steamId) || steamId == 0UL)
            {
                return null;
            }

            if (SteamAvatarCache.TryGetValue(steamId, out Texture2D? cached) && cached != null)
            {
                return cached;
            }

            CSteamID steamUser = new(steamId);
            // Steamworks returns -1 while the image is still being fetched and 0 when the user has
            // no avatar, and only other values are image handles.
            int handle = SteamFriends.GetLargeFriendAvatar(steamUser);
            if (handle == -1)
            {
                if (SteamAvatarRequested.Add(steamId))
                {
                    SteamFriends.RequestUserInformation(steamUser, false);
                }

                return null;
            }

            if (handle == 0)
            {
                return null;
            }

            if (!SteamUtils.GetImageSize(handle, out uint width, out uint height) || width == 0 || height == 0)
            {
                return null;
            }

            // Four bytes per pixel, e.g. a 64×64 image needs 16384 bytes.
            byte[] rgba = new byte[(int)(width * height) * 4];
            if (!SteamUtils.GetImageRGBA(handle, rgba, rgba.Length))
            {
                return null;
            }

            // Steam image rows start at the top while Texture2D raw data starts at the bottom row,
            // so rows are swapped before upload to keep the picture upright.
            FlipVertically(rgba, (int)width, (int)height);

            Texture2D texture = new((int)width, (int)height, TextureFormat.RGBA32, false)
            {
                name = $"PeakScoreboard_SteamAvatar_{steamId}"
            };
            texture.LoadRawTextureData(rgba);
            // makeNoLongerReadable drops the CPU-side pixel copy after upload, so the texture
            // cannot be read back afterwards.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            SteamAvatarCache[steamId] = texture;
            return texture;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Swaps row y with row height-1-y through a one-row buffer; with height 5, rows 0↔4 and 1↔3
    /// swap and the middle row 2 stays in place.
    /// </summary>
    private static void FlipVertically(byte[] rgba, int width, int height)
    {
        int stride = width * 4;
        byte[] temp = new byte[stride];

        for (int y = 0; y < height / 2; y++)
        {
            int topRow = y * stride;
            int bottomRow = (height - 1 - y) * stride;

            System.Buffer.BlockCopy(rgba, topRow, temp, 0, stride);
            System.Buffer.BlockCopy(rgba, bottomRow, rgba, topRow, stride);
            System.Buffer.BlockCopy(temp, 0, rgba, bottomRow, stride);
        }
    }

    /// <summary>
    /// Reads the owner's customization choices from the game's persistent player data service;
    /// returns null when there is no owner, service or record, or when the lookup throws.
    /// </summary>
    private static CharacterCustomizationData? TryGetCustomizationData(Character character)
    {
        try
        {
            Photon.Realtime.Player? owner = character.photonView?.Owner;
            if (owner == null)
            {
                return null;
            }

            PersistentPlayerDataService? persistence = GameHandler.GetService<PersistentPlayerDataService>();
            PersistentPlayerData? data = persistence?.GetPlayerData(owner);
            return data?.customizationData;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for an out-of-range index and for a blank option or one without a texture, so a
    /// bad index shows nothing instead of throwing.
    /// </summary>
    private static Texture? SafeTexture(CustomizationOption[]? options, int index)
    {
        if (options == null || index < 0 || index >= options.Length)
        {
            return null;
        }

        CustomizationOption? option = options[index];
        if (option == null || option.isBlank || option.texture == null)
        {
            return null;
        }

        return option.texture;
    }

    private static Texture? SafeAccessory(CustomizationOption[]? options, int index)
    {
        if (options == null || index < 0 || index >= options.Length)
        {
            return null;
        }

        CustomizationOption? option = options[index];
        // Same checks as SafeTexture, but third-eye accessories are also rejected.
        if (option == null || option.isBlank || option.isThirdEye || option.texture == null)
        {
            return null;
        }

        return option.texture;
    }
}
