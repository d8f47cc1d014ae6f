// Stand-in for Steamworks.NET (Steam, a platform service): the avatars that the host registers with
// Host.SetSteamAvatar, served as Steam does once RequestUserInformation was called for the id.
using System.Collections.Generic;

namespace Steamworks
{
    public readonly struct CSteamID
    {
        public CSteamID(ulong id) => m_SteamID = id;

        public readonly ulong m_SteamID;
    }

    public static class SteamFriends
    {
        internal static readonly Dictionary<ulong, int> Avatars = new();
        internal static readonly HashSet<ulong> Requested = new();

        /// <summary>
        /// No AvatarImageLoaded_t callback is ever raised here, unlike Steam, so a caller sees the
        /// handle only by asking again after RequestUserInformation.
        /// </summary>
        public static int GetLargeFriendAvatar(CSteamID steamIDFriend)
        {
            if (!Requested.Contains(steamIDFriend.m_SteamID))
            {
                return -1;
            }

            return Avatars.TryGetValue(steamIDFriend.m_SteamID, out int handle) ? handle : 0;
        }

        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
            => Requested.Add(steamIDUser.m_SteamID);
    }

    public static class SteamUtils
    {
        internal static readonly List<(uint Width, uint Height, byte[] Rgba)> Images = new();

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            bool known = iImage > 0 && iImage <= Images.Count;
            pnWidth = known ? Images[iImage - 1].Width : 0;
            pnHeight = known ? Images[iImage - 1].Height : 0;
            return known;
        }

        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize)
        {
            if (iImage <= 0 || iImage > Images.Count || nDestBufferSize < Images[iImage - 1].Rgba.Length)
            {
                return false;
            }

            Images[iImage - 1].Rgba.CopyTo(pubDest, 0);
            return true;
        }
    }
}
