// Stand-in for what the Unity player, the OS and the platform do around the game: frames, key and
// button presses, the cancel and pause inputs, scene loads, the input scheme and Steam's avatars.
// example/ and tests/ drive the plug-in through it.
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.ControllerSupport;
using Zorro.Core;

namespace Stubs;

public static class Host
{
    /// <summary>Presses controls by path (&lt;Keyboard&gt;/z, &lt;Gamepad&gt;/select) for the next frame.</summary>
    public static void Press(params string[] paths)
    {
        foreach (var path in paths)
        {
            InputSystem.PressedThisFrame.Add(path);
        }
    }

    /// <summary>One frame: Start once, then Update, on each active MonoBehaviour; the presses end.</summary>
    public static void Frame(float seconds = 1f / 60f)
    {
        Time.unscaledTime += seconds;
        var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
        foreach (var behaviour in behaviours.Where(IsRunning))
        {
            if (!behaviour.started)
            {
                behaviour.started = true;
                behaviour.Message("Start");
            }
        }

        foreach (var behaviour in behaviours.Where(IsRunning))
        {
            behaviour.Message("Update");
        }

        InputSystem.PressedThisFrame.Clear();
    }

    public static void Frames(int count, float seconds = 1f / 60f)
    {
        for (int i = 0; i < count; i++)
        {
            Frame(seconds);
        }
    }

    /// <summary>The player presses UI cancel (Esc): the game closes the open windows that close on cancel.</summary>
    public static void Cancel()
    {
        foreach (var window in Resources.FindObjectsOfTypeAll<MenuWindow>().Where(w => w.isOpen && w.closeOnUICancel))
        {
            window.Close();
        }
    }

    /// <summary>The game's pause menu opens or closes; opening it closes the windows that close on pause.</summary>
    public static void Pause(bool paused)
    {
        GUIManager.InPauseMenu = paused;
        foreach (var window in Resources.FindObjectsOfTypeAll<MenuWindow>().Where(w => paused && w.isOpen && w.closeOnPause))
        {
            window.Close();
        }
    }

    /// <summary>Loads a new scene: every root object not kept by DontDestroyOnLoad is destroyed.</summary>
    public static void LoadScene()
    {
        foreach (var root in Object.Live.OfType<GameObject>().Where(go => go.transform.parent == null && !go.keptOnLoad).ToList())
        {
            Object.Destroy(root);
        }
    }

    public static void SwitchScheme(InputScheme scheme)
    {
        InputHandler.Current = scheme;
        RetrievableResourceSingleton<InputHandler>.Instance?.RaiseSchemeChanged(scheme);
    }

    public static void AddService(object service) => GameHandler.Services.Add(service);

    /// <summary>Registers the Steam avatar (top row first, RGBA) that Steam serves for this id.</summary>
    public static void SetSteamAvatar(ulong steamId, uint width, uint height, byte[] rgba)
    {
        SteamUtils.Images.Add((width, height, rgba));
        SteamFriends.Avatars[steamId] = SteamUtils.Images.Count;
    }

    private static bool IsRunning(MonoBehaviour behaviour) => !behaviour.destroyed && behaviour.gameObject.activeInHierarchy;
}
