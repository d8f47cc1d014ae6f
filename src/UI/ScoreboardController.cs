/*
 * Owns the scoreboard view and drives it each time Tick is called. It creates the view lazily,
 * toggles it on the Scoreboard action, keeps the cursor free while the board is shown and
 * refreshes its rows on a timer. Row data comes from PlayerStatusService and respawn rules from
 * RespawnService. A respawn click leaves a status message that replaces the alive and dead summary
 * until the board is next opened.
 */
using System;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace PeakScoreboard.UI;

internal sealed class ScoreboardController : IDisposable
{
    private readonly ModConfig _config;
    private readonly ManualLogSource _logger;
    private readonly RespawnService _respawn;

    private ScoreboardView? _view;
    private bool _visible;
    private float _nextRefreshAt;
    private bool _statusIsError;
    private string _statusMessage = string.Empty;

    internal ScoreboardController(ModConfig config, ManualLogSource logger)
    {
        _config = config;
        _logger = logger;
        _respawn = new RespawnService(config, logger);
    }

    internal void Attach()
    {
        // Does nothing while a view with a live root exists. The view is cleared before
        // rebuilding, so a failed Create leaves it null and Tick can retry.
        if (_view != null && _view.Root != null)
        {
            return;
        }

        try
        {
            _view = null;
            ScoreboardAction.EnsureRegistered();
            _view = ScoreboardView.Create();
            _view.OnCloseRequested = () => SetVisible(false);
            _logger.LogInfo("Scoreboard UI ready. Press Scoreboard (default Z) to toggle.");
        }
        catch (Exception exception)
        {
            _logger.LogError($"Failed to create scoreboard UI: {exception}");
        }
    }

    internal void Tick()
    {
        if (_view == null || _view.Root == null)
        {
            // Retry once GUIManager is available (e.g. after Attach failed early).
            if (GUIManager.instance != null)
            {
                Attach();
            }

            if (_view == null || _view.Root == null)
            {
                return;
            }
        }

        // When the window reports closed while the board is marked visible, the flag and chrome
        // are brought back in line with it.
        if (_visible && !_view.Window.IsOpen)
        {
            _visible = false;
            _view.SetChromeVisible(false);
        }

        if (ScoreboardAction.WasPressedThisFrame())
        {
            if (_visible)
            {
                SetVisible(false);
            }
            else if (CanShow())
            {
                SetVisible(true);
            }
        }

        if (!_visible)
        {
            return;
        }

        // Set on every visible frame so the cursor stays free to click row buttons.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        // Rows refresh every 0.25 seconds of unscaled time, so the rate does not depend on the
        // time scale.
        if (Time.unscaledTime >= _nextRefreshAt)
        {
            RefreshRows();
            _nextRefreshAt = Time.unscaledTime + 0.25f;
        }
    }

    public void Dispose()
    {
        if (_visible)
        {
            _view?.Close();
        }

        _view?.Destroy();
        _view = null;
        _visible = false;
    }

    private void SetVisible(bool visible)
    {
        _visible = visible;
        if (_view == null)
        {
            return;
        }

        if (visible)
        {
            // Opening clears any earlier respawn message and draws the rows at once instead of
            // waiting for the timer.
            _statusMessage = string.Empty;
            _statusIsError = false;
            _view.Open();
            RefreshRows();
            _nextRefreshAt = Time.unscaledTime + 0.25f;
        }
        else
        {
            _view.Close();
        }
    }

    private void RefreshRows()
    {
        if (_view == null)
        {
            return;
        }

        var rows = PlayerStatusService.Capture();
        var canRespawn = _respawn.CanRespawn(out var respawnReason);
        var subtitle = canRespawn
            ? "Press Scoreboard again or Close \u00b7 click Respawn on dead scouts"
            : respawnReason;
        _view.SetSubtitle(subtitle);
        _view.BindRows(rows, OnRespawnClicked, canRespawn);

        if (string.IsNullOrEmpty(_statusMessage))
        {
            // Every row that is not dead counts as alive, passed-out ones included. Three rows
            // with one dead and one passed out give "2 alive · 1 dead".
            var alive = 0;
            var dead = 0;
            foreach (var row in rows)
            {
                if (row.IsDead)
                {
                    dead++;
                }
                else
                {
                    alive++;
                }
            }

            var isHost = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            var hostSuffix = isHost ? " \u00b7 you are host" : string.Empty;
            _view.SetStatus($"{alive} alive \u00b7 {dead} dead{hostSuffix}", false);
        }
        else
        {
            _view.SetStatus(_statusMessage, _statusIsError);
        }
    }

    private void OnRespawnClicked(PlayerStatusRow row)
    {
        var ok = _respawn.TryRespawn(row.Character, out var message);
        _statusMessage = message;
        _statusIsError = !ok;
        _view?.SetStatus(_statusMessage, _statusIsError);
        // Pulls the next refresh in to 0.1 seconds so the rows show the respawn result soon. The
        // message stays until the board is reopened.
        _nextRefreshAt = Time.unscaledTime + 0.1f;
    }

    private bool CanShow()
    {
        if (Time.timeScale <= 0f)
        {
            return false;
        }

        var guiManager = GUIManager.instance;
        if (guiManager != null && guiManager.wheelActive)
        {
            return false;
        }

        if (guiManager != null && guiManager.windowBlockingInput && !_visible)
        {
            return false;
        }

        if (GUIManager.InPauseMenu)
        {
            return false;
        }

        // Opening is refused while time is stopped, the wheel is active, another window blocks
        // input or the pause menu is open. Otherwise it needs a local character or an existing
        // PlayerHandler.
        return Character.localCharacter != null || PlayerHandler.Exists;
    }
}
