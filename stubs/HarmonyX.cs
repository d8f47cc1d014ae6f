// Stand-in for the two HarmonyX members that plugin.cs calls and Lib.Harmony lacks;
// they hand on to the real Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
