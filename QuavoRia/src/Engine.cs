/*
 * Declares the contracts between the launcher's window and each per-game engine. IEngineHost is
 * what the host offers an engine: an owner window for dialogs, a way to run an action on the UI
 * thread, and records of which install folders belong to which engine. IGameStarter covers
 * preparing a game folder and starting the game in it. IServerEngine exposes the state the UI
 * reads (status, progress, server, maintenance, news, pending update, download control) and the
 * commands it calls, with a Changed event to signal new state. No behaviour is defined here.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoRia
{
    /// <summary>
    /// The host side of a per-game engine: dialog owner, UI-thread posting and install bookkeeping.
    /// </summary>
    public interface IEngineHost
    {
        IWin32Window Owner { get; }        // parent of the engine's dialogs
        void Post(Action a);               // UI thread
        void GameStarted(IServerEngine e);
        IList<string> ForeignDirs(IServerEngine e);
        /// <summary>
        /// Ownership is checked and recorded per engine, folder and installId together, not by
        /// folder alone.
        /// </summary>
        bool IsOwnInstall(IServerEngine e, string dir, string installId);
        void SetOwnInstall(IServerEngine e, string dir, string installId);
        bool OwnsPrompts { get; }
    }

    public interface IGameStarter
    {
        string Kind(string dir);
        string DefaultTarget();
        void Prepare(string dir);
        /// <summary>
        /// Success comes back as the bool result and any message through the out parameter, so
        /// callers read both rather than catch an exception.
        /// </summary>
        bool Start(string dir, string token, bool viaWeb, out string error);
    }

    public interface IServerEngine
    {
        ServerProfile Profile { get; }
        string GameDir { get; set; }
        bool Installed { get; }
        string StatusText { get; }
        bool StatusIsError { get; }
        double Progress { get; }
        string SpeedText { get; }
        string PlayText { get; }
        bool CanPlay { get; }
        bool Busy { get; }
        bool? ServerOnline { get; }
        bool ViaWeb { get; }
        int Players { get; }
        bool MaintOn { get; }
        string MaintMessage { get; }
        string MaintEta { get; }
        bool GmUnlocked { get; }
        IList<NewsItem> News { get; }
        string WebsiteUrl { get; }
        string RegisterUrl { get; }
        bool AutoUpdate { get; set; }
        bool HasPendingUpdate { get; }
        int PendingCount { get; }
        long PendingBytes { get; }
        long InstallBytes { get; }
        event Action Changed;

        void Activate();
        void Deactivate();
        void Poll();
        void Check(bool force);
        void Play();
        void UpdateNow();
        void SkipUpdate();
        void Install(string dir);
        void Uninstall();
        string UninstallPreview();
        void Report();
        void GmUnlock();
        void OpenPatchPage();
        void OpenUrl(string url);
        string LinkUrl(string key);

        // ---- download control -------------------------------------------------------------------
        int DownloadControl { get; }
        /// <summary>
        /// DownloadControl is exposed as a plain int, with pausing, resuming and cancelling as
        /// separate commands.
        /// </summary>
        void PauseDownload();
        void ResumeDownload();
        void CancelDownload();
        int OnlineAdd { get; }
    }
}
