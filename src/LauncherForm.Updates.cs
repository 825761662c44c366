/*
 * Runs the client chooser and the update cycle for the selected client, and starts the client
 * itself. The chooser overlay builds one card per profile, and choosing a card saves the
 * preference and replaces `_manager`. `StartCheckAndUpdate` marks the form busy and starts a
 * background thread running `RunUpdateWorker`. The worker fetches remote metadata and decides
 * between offline, up-to-date, client-running, low-disk and download/install paths. Every UI
 * change from that thread goes through `UiInvoke` to `SetProgress` and `SetControls`, and each
 * finished path calls `SetControls(false, ...)` to clear `_isBusy` again. `_isBusy`, `_manager`
 * and `_selectedKey` are shared with the main part of the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WelsaTo
{
    internal sealed partial class LauncherForm
    {
        /// <summary>
        /// Remote version document address, built from the shared server URL and read by
        /// `FetchVersionXmlAsync`.
        /// </summary>
        private static readonly string VersionXmlUrl = LauncherUtils.ServerUrl + "/client/version.xml";

        /// <summary>
        /// Updates the state that `OnPaint` draws for the status lines and progress bar. A null
        /// `status` or `detail` keeps the previous text, so a caller can change just one of them.
        /// </summary>
        private void SetProgress(double pct, string status, string detail)
        {
            // Clamps to 0..100, so 130 becomes 100 and -5 becomes 0.
            _progressPct = Math.Max(0, Math.Min(100, pct));
            if (status != null) _statusText = status;
            if (detail != null) _detailText = detail;
            // Repaints only the bottom 130-pixel strip (y from 354 to 484), which holds the status
            // text, badge and bar.
            Invalidate(new Rectangle(0, CanvasH - 130, CanvasW, 130));
        }

        /// <summary>
        /// Central switch for the busy and playable state. `_isBusy` set here is the guard that
        /// `StartCheckAndUpdate`, `ShowClientChooser` and `OnForceReinstall` check before doing
        /// anything.
        /// </summary>
        private void SetControls(bool busy, bool canPlay, string playLabel)
        {
            _isBusy = busy;
            _canPlay = canPlay;
            bool hasManager = _manager != null;

            // Verify and reinstall need a manager, so both stay disabled until a client has been
            // chosen. Switching client only needs the form to be idle.
            _checkBtn.Enabled = !busy && hasManager;
            _reinstallBtn.Enabled = !busy && hasManager;
            _switchBtn.Enabled = !busy;
            _playBtn.Text = playLabel;

            // The play button is enabled only when play is allowed and no work is running. It is
            // green when enabled and grey otherwise, with the hover colour matched so a disabled
            // button shows no highlight.
            if (canPlay && !busy)
            {
                _playBtn.Enabled = true;
                _playBtn.BackColor = Color.FromArgb(56, 161, 105);
                _playBtn.ForeColor = Color.White;
                _playBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(72, 187, 120);
            }
            else
            {
                _playBtn.Enabled = false;
                _playBtn.BackColor = Color.FromArgb(59, 69, 88);
                _playBtn.ForeColor = Color.FromArgb(203, 213, 225);
                _playBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(59, 69, 88);
            }
        }

        /// <summary>
        /// Runs an action on the UI thread. From a worker it posts with `BeginInvoke` and does not
        /// wait. Once the form is closing or disposed the action is dropped.
        /// </summary>
        private void UiInvoke(Action act)
        {
            if (_closing || IsDisposed) return;
            // The handle can be destroyed between the check above and the call, so any exception
            // from posting is swallowed.
            try
            {
                if (InvokeRequired) BeginInvoke(act);
                else act();
            }
            catch { /* handle being destroyed */ }
        }

        // ---------------------------------------------------------------- chooser UI

        private void ShowClientChooser(bool allowCancel)
        {
            // Refuses to open while a check or download runs. It also removes any existing
            // chooser, so at most one overlay exists.
            if (_isBusy) return;
            CloseChooser();

            // With no client chosen yet, the status explains the choice and play stays disabled.
            if (_selectedKey == null)
            {
                SetProgress(0, "Escolha qual cliente você prefere usar", "Nenhum download será iniciado até você escolher entre OTClient ou Cliente Oficial.");
                SetControls(false, false, "ESCOLHER...");
            }

            int panelW = 580;
            // The "keep current client" row appears only when cancelling is allowed and a client
            // is already selected. The panel then grows from 254 to 290 pixels and moves up from y
            // 74 to 56.
            bool showCancelRow = allowCancel && _selectedKey != null;
            int panelH = showCancelRow ? 290 : 254;

            Panel container = new Panel();
            container.Size = new Size(panelW, panelH);
            // Centred horizontally: (860 - 580) / 2 = 140.
            container.Location = new Point((CanvasW - panelW) / 2, showCancelRow ? 56 : 74);
            container.BackColor = Color.FromArgb(17, 23, 34);
            container.Paint += (s, pe) =>
            {
                using (Pen border = new Pen(Color.FromArgb(232, 184, 93), 2.0f))
                {
                    pe.Graphics.DrawRectangle(border, 1, 1, container.Width - 2, container.Height - 2);
                }
            };

            Label heading = new Label();
            heading.Text = "Qual cliente você prefere jogar?";
            heading.ForeColor = Color.FromArgb(245, 196, 81);
            heading.Font = new Font("Segoe UI", 13.5f, FontStyle.Bold);
            heading.TextAlign = ContentAlignment.MiddleCenter;
            heading.Location = new Point(20, 14);
            heading.Size = new Size(panelW - 40, 28);
            container.Controls.Add(heading);

            Label sub = new Label();
            sub.Text = "O launcher só baixa e atualiza automaticamente o cliente escolhido.\nVocê pode trocar a qualquer momento pelo botão 'Trocar Cliente'.";
            sub.ForeColor = Color.FromArgb(203, 213, 225);
            sub.Font = new Font("Segoe UI", 8.5f);
            sub.TextAlign = ContentAlignment.MiddleCenter;
            sub.Location = new Point(20, 44);
            sub.Size = new Size(panelW - 40, 34);
            container.Controls.Add(sub);

            // Temporary managers, used only to ask whether each client is already installed so the
            // card can show the right tag.
            UpdateManager otcMgr = new UpdateManager(Profiles.Otc, _baseDir, null);
            UpdateManager offMgr = new UpdateManager(Profiles.Official, _baseDir, null);
            bool otcInstalled = otcMgr.IsClientInstalled();
            bool officialInstalled = offMgr.IsClientInstalled();

            // The cards are 256 wide, placed at x 24 and 300, so they sit side by side inside the
            // 580-pixel panel.
            Panel otcCard = BuildChoiceCard(Profiles.Otc, otcInstalled ? "Já instalado localmente" : ("Download automático (" + Profiles.Otc.DownloadSizeLabel + ")"),
                "Usar ITC (Recomendado)", Color.FromArgb(56, 161, 105), Color.FromArgb(72, 187, 120), new Point(24, 90));
            container.Controls.Add(otcCard);

            Panel officialCard = BuildChoiceCard(Profiles.Official, officialInstalled ? "Já instalado localmente" : ("Download automático (" + Profiles.Official.DownloadSizeLabel + ")"),
                "Usar Cliente Oficial", Color.FromArgb(201, 136, 28), Color.FromArgb(232, 169, 56), new Point(300, 90));
            container.Controls.Add(officialCard);

            if (showCancelRow)
            {
                Button keepBtn = new Button();
                keepBtn.Text = "Manter cliente atual";
                keepBtn.Size = new Size(160, 28);
                keepBtn.Location = new Point((panelW - 160) / 2, 248);
                keepBtn.FlatStyle = FlatStyle.Flat;
                keepBtn.FlatAppearance.BorderSize = 0;
                keepBtn.BackColor = Color.FromArgb(30, 39, 56);
                keepBtn.ForeColor = Color.FromArgb(203, 213, 225);
                keepBtn.Font = new Font("Segoe UI", 8.5f);
                keepBtn.Cursor = Cursors.Hand;
                // Closes the overlay without touching the selection or the manager.
                keepBtn.Click += (s, e) => { CloseChooser(); };
                container.Controls.Add(keepBtn);
            }

            // `_chooserPanel` must be set before `UpdatePackControlsVisibility` runs, because that
            // method hides the pack buttons while a chooser is open. `BringToFront` puts the panel
            // above the other controls.
            _chooserPanel = container;
            UpdatePackControlsVisibility();
            Controls.Add(container);
            container.BringToFront();
        }

        /// <summary>
        /// Builds one selectable card. `isCurrent` compares keys case-insensitively and is fixed
        /// when the card is built; it controls the gold border and the title suffix.
        /// </summary>
        private Panel BuildChoiceCard(ClientProfile profile, string statusTag, string btnText, Color accent, Color hover, Point loc)
        {
            bool isCurrent = string.Equals(_selectedKey, profile.Key, StringComparison.OrdinalIgnoreCase);

            Panel card = new Panel();
            card.Size = new Size(256, 146);
            card.Location = loc;
            card.BackColor = Color.FromArgb(25, 34, 50);
            card.Paint += (s, pe) =>
            {
                Color border = isCurrent ? Color.FromArgb(245, 196, 81) : Color.FromArgb(51, 65, 85);
                using (Pen p = new Pen(border, isCurrent ? 2.0f : 1.0f))
                {
                    pe.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
                }
            };

            Label title = new Label();
            title.Text = profile.Label + (isCurrent ? "  (Atual)" : "");
            title.ForeColor = Color.White;
            title.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.Location = new Point(10, 10);
            title.Size = new Size(236, 22);
            card.Controls.Add(title);

            Label desc = new Label();
            desc.Text = profile.ShortDesc;
            desc.ForeColor = Color.FromArgb(203, 213, 225);
            desc.Font = new Font("Segoe UI", 8.0f);
            desc.TextAlign = ContentAlignment.MiddleCenter;
            desc.Location = new Point(12, 36);
            desc.Size = new Size(232, 32);
            card.Controls.Add(desc);

            Label tag = new Label();
            tag.Text = statusTag;
            tag.ForeColor = Color.FromArgb(245, 210, 122);
            tag.Font = new Font("Segoe UI", 8.0f, FontStyle.Bold);
            tag.TextAlign = ContentAlignment.MiddleCenter;
            tag.Location = new Point(10, 72);
            tag.Size = new Size(236, 20);
            card.Controls.Add(tag);

            Button btn = new Button();
            btn.Text = btnText;
            btn.Size = new Size(204, 34);
            btn.Location = new Point(26, 98);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = hover;
            btn.BackColor = accent;
            btn.ForeColor = Color.White;
            btn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;
            // The lambda captures this card's profile, so each button selects its own key.
            btn.Click += (s, e) => { SelectClient(profile.Key); };
            card.Controls.Add(btn);

            return card;
        }

        /// <summary>
        /// Removes and disposes the overlay together with its child controls. Pack button
        /// visibility is refreshed even when no chooser was open.
        /// </summary>
        private void CloseChooser()
        {
            if (_chooserPanel != null)
            {
                Controls.Remove(_chooserPanel);
                _chooserPanel.Dispose();
                _chooserPanel = null;
            }
            UpdatePackControlsVisibility();
        }

        /// <summary>
        /// Order matters. The overlay closes first, then the preference is saved, then `_manager`
        /// is replaced, and only then does the check start with the new manager.
        /// </summary>
        private void SelectClient(string clientKey)
        {
            CloseChooser();
            _selectedKey = clientKey;
            LauncherUtils.SavePreferredClient(_baseDir, clientKey);
            // A worker already running keeps its own captured manager; only new work uses this
            // one.
            _manager = new UpdateManager(Profiles.ByKey(clientKey), _baseDir, null);
            UpdateBadgeText();

            // Always verify / download after the user explicitly picks a client.
            StartCheckAndUpdate(false);
        }

        // ---------------------------------------------------------------- worker

        private void StartCheckAndUpdate(bool forceReinstall)
        {
            // Ignored while busy. Without a manager there is nothing to check, so the chooser
            // opens instead, with no cancel row.
            if (_isBusy) return;
            if (_manager == null)
            {
                ShowClientChooser(false);
                return;
            }

            // Captured locally so the worker keeps this exact manager even if `_manager` is
            // replaced later.
            UpdateManager mgr = _manager;
            string label = mgr.Profile.Label;
            // Marks the form busy before the thread starts, so a second click is rejected by the
            // `_isBusy` guard.
            SetControls(true, false, "VERIFICANDO...");
            SetProgress(5, "Verificando atualizações (" + label + ")...", "Consultando o pacote mais recente no servidor...");

            // A background thread, so an unfinished update does not keep the process alive once
            // the form is closed.
            Thread t = new Thread(() => RunUpdateWorker(mgr, forceReinstall));
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the worker thread and touches the UI only through `UiInvoke`. Each exit path
        /// ends with `SetControls(false, ...)`, except the path that re-enters
        /// `StartCheckAndUpdate`.
        /// </summary>
        private void RunUpdateWorker(UpdateManager mgr, bool forceReinstall)
        {
            string label = mgr.Profile.Label;

            RemoteMetadata meta;
            // If the metadata cannot be fetched, an installed client can still be played in
            // offline mode. Without an install the button shows unavailable and stays disabled.
            try
            {
                meta = mgr.FetchRemoteMetadata();
            }
            catch (Exception fetchEx)
            {
                LauncherUtils.AppendLog("FetchRemoteMetadata failed: " + fetchEx.Message);
                if (mgr.IsClientInstalled())
                {
                    UiInvoke(() =>
                    {
                        SetProgress(100, "Modo offline (" + label + " encontrado)", "Não foi possível verificar atualização (" + fetchEx.Message + "). Você pode jogar normalmente.");
                        SetControls(false, true, "JOGAR");
                    });
                }
                else
                {
                    UiInvoke(() =>
                    {
                        SetProgress(0, "Erro ao conectar ao servidor", "Não foi possível verificar " + label + ": " + fetchEx.Message);
                        SetControls(false, false, "INDISPONÍVEL");
                    });
                }
                return;
            }

            // A forced reinstall skips the version comparison entirely.
            bool updateNeeded = forceReinstall || mgr.NeedsUpdate(meta);
            if (!updateNeeded)
            {
                // Reads the saved "updated_at" entry for the detail line. A missing or empty value
                // shows a generic word instead.
                Dictionary<string, string> state = mgr.LoadState();
                string updatedAt;
                if (!state.TryGetValue("updated_at", out updatedAt) || string.IsNullOrEmpty(updatedAt))
                {
                    updatedAt = "recente";
                }

                UiInvoke(() =>
                {
                    SetProgress(100, label + " atualizado e pronto!",
                        string.Format("Nenhuma alteração detectada ({0} • instalado em {1}).",
                            LauncherUtils.FormatBytes(meta.ContentLength), updatedAt));
                    SetControls(false, true, "JOGAR");
                });
                return;
            }

            // An update (or fresh install) is available - needs the client closed to overwrite files.
            if (mgr.IsClientInstalled() && LauncherUtils.IsClientRunningIn(mgr.ClientDir, mgr.Profile))
            {
                UiInvoke(() =>
                {
                    DialogResult dr = MessageBox.Show(this,
                        "Uma atualização para " + label + " foi encontrada, mas o cliente está aberto.\n\nDeseja fechar o " + label + " agora para aplicar a atualização completa?",
                        "WelmeDor Launcher",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);
                    if (dr == DialogResult.Yes)
                    {
                        // On Yes, the running client is killed, followed by a half-second pause.
                        // `SetControls(false, ...)` then clears `_isBusy`, which lets
                        // `StartCheckAndUpdate` pass its guard and start a new worker with the
                        // same `forceReinstall` flag.
                        LauncherUtils.KillClientIn(mgr.ClientDir, mgr.Profile);
                        Thread.Sleep(500);
                        SetControls(false, false, "ATUALIZANDO...");
                        StartCheckAndUpdate(forceReinstall);
                    }
                    else
                    {
                        // On No, play stays enabled with the installed version and the status says
                        // an update is pending.
                        SetProgress(0, "Atualização pendente", "Feche o " + label + " e clique em Verificar para atualizar.");
                        SetControls(false, true, "JOGAR");
                    }
                });
                return;
            }

            mgr.EnsureDirs();

            // Pre-flight: make sure there's enough free space on the disk (zip + extracted files).
            long requiredBytes = meta.ContentLength > 0
                ? Math.Max(meta.ContentLength * 2L + 80L * 1024 * 1024, 300L * 1024 * 1024)
                : 800L * 1024 * 1024;
            // The space check needs twice the package size plus 80 MB, and at least 300 MB. An
            // unknown size (0 or less) assumes 800 MB. A 100 MB package gives max(280, 300) = 300
            // MB; a 500 MB package gives 1080 MB. Space is measured on the root drive of
            // `BaseDir`, and any error during the check is swallowed so the install still
            // proceeds.
            try
            {
                string root = Path.GetPathRoot(mgr.BaseDir);
                DriveInfo di = new DriveInfo(root);
                if (di.AvailableFreeSpace < requiredBytes)
                {
                    // The free-space value is copied to a local so the message shows the figure
                    // that was actually compared.
                    long free = di.AvailableFreeSpace;
                    UiInvoke(() =>
                    {
                        SetProgress(0, "Espaço em disco insuficiente",
                            string.Format("Livre: {0} • Necessário: {1} em {2}.",
                                LauncherUtils.FormatBytes(free), LauncherUtils.FormatBytes(requiredBytes), root));
                        bool installed = mgr.IsClientInstalled();
                        SetControls(false, installed, installed ? "JOGAR" : "TENTAR NOVAMENTE");
                    });
                    return;
                }
            }
            catch { /* ignore, proceed anyway */ }

            // Chooses the status shown for the whole download: the reinstall text when forced, the
            // update text when a client is installed, otherwise the first-download text.
            string actionLabel = forceReinstall
                ? ("Reinstalando " + label + " completo...")
                : mgr.IsClientInstalled() ? ("Atualização detectada (" + label + ")!") : ("Baixando " + label + " pela primeira vez...");

            UiInvoke(() =>
            {
                SetProgress(2, actionLabel, "Tamanho do pacote: " + LauncherUtils.FormatBytes(meta.ContentLength));
                SetControls(true, false, "BAIXANDO...");
            });

            try
            {
                // `DownloadZip` reports progress through a callback on this thread, and each
                // report is posted to the UI. The returned path is passed straight to
                // `InstallZipCleanly`.
                string zip = mgr.DownloadZip(meta.ContentLength, (pct, msg) =>
                {
                    UiInvoke(() => SetProgress(pct, actionLabel, msg));
                });

                UiInvoke(() => SetControls(true, false, "EXTRAINDO..."));

                mgr.InstallZipCleanly(zip, meta, (pct, msg) =>
                {
                    UiInvoke(() => SetProgress(pct, "Instalando " + label + "...", msg));
                });

                UiInvoke(() =>
                {
                    SetProgress(100, label + " atualizado e pronto!",
                        string.Format("Versão sincronizada com sucesso ({0}).", LauncherUtils.FormatBytes(meta.ContentLength)));
                    SetControls(false, true, "JOGAR");
                });
            }
            catch (OperationCanceledException)
            {
                // user closed the launcher - nothing to update in the UI.
            }
            catch (Exception ex)
            {
                // Falls back to a generic text when the message is null. A "CLIENT_RUNNING:"
                // prefix is removed, so "CLIENT_RUNNING:xyz" is shown as "xyz". The full exception
                // is still logged.
                string err = ex.Message ?? "Erro desconhecido";
                if (err.StartsWith("CLIENT_RUNNING:", StringComparison.Ordinal))
                {
                    err = err.Substring("CLIENT_RUNNING:".Length);
                }
                LauncherUtils.AppendLog("Update failed (" + mgr.Profile.Key + "): " + ex);
                UiInvoke(() =>
                {
                    SetProgress(0, "Falha na atualização", err);
                    // After a failure, play stays possible only if a client is still installed;
                    // otherwise the button offers a retry.
                    bool installed = mgr.IsClientInstalled();
                    SetControls(false, installed, installed ? "JOGAR" : "TENTAR NOVAMENTE");
                });
            }
        }

        /// <summary>
        /// Works only when idle and a client is selected. The user must confirm, and Yes starts the
        /// check with the version comparison skipped.
        /// </summary>
        private void OnForceReinstall()
        {
            if (_isBusy || _manager == null) return;
            DialogResult result = MessageBox.Show(this,
                "Isso vai baixar o pacote completo do " + _manager.Profile.Label + " e substituir toda a pasta dele (suas configurações, hotkeys e minimapa em %APPDATA% não serão apagados).\n\nDeseja continuar?",
                "WelmeDor Launcher",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                StartCheckAndUpdate(true);
            }
        }

        /// <summary>
        /// Opens the chooser with the cancel row, so the current client can be kept.
        /// </summary>
        private void OnSwitchClient()
        {
            if (_isBusy) return;
            ShowClientChooser(true);
        }

        private void OnOpenFolder()
        {
            // Opens the client folder when it exists, otherwise the base folder. `CreateDirectory`
            // makes sure the target exists before the shell is asked to open it.
            string target = _manager != null && Directory.Exists(_manager.ClientDir) ? _manager.ClientDir : _baseDir;
            try
            {
                Directory.CreateDirectory(target);
                Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir a pasta:\n" + ex.Message,
                    "WelmeDor Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Errors from opening the site are ignored.
        /// </summary>
        private void OpenSite()
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = LauncherUtils.ServerUrl + "/", UseShellExecute = true });
            }
            catch { }
        }

        private void OpenPackBuyUrl()
        {
            try
            {
                string url = LauncherUtils.ServerUrl + "/";
                if (_activePacks != null && _activePacks.Length > 0)
                {
                    int idx = Math.Max(0, Math.Min(_packIndex, _activePacks.Length - 1));
                    string packUrl = _activePacks[idx].BuyUrl;
                    if (!string.IsNullOrEmpty(packUrl) &&
                        (packUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || packUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        url = packUrl;
                    }
                }
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        private void OnPlay()
        {
            // Without a manager there is nothing to launch, so the chooser opens instead.
            if (_manager == null)
            {
                ShowClientChooser(false);
                return;
            }

            string exe = _manager.GetExecutablePath();
            // A missing executable shows an error and leaves the form as it is.
            if (!File.Exists(exe))
            {
                MessageBox.Show(this,
                    "Executável " + _manager.Profile.ExeRelPath + " não encontrado. Clique em Verificar para baixar o cliente.",
                    "WelmeDor Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // The client starts with its own folder as the working directory.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = true
                });
                // Close the launcher shortly after the client starts.
                System.Windows.Forms.Timer closeTimer = new System.Windows.Forms.Timer();
                // After 500 ms the timer fires on the UI thread. It stops itself before calling
                // `Close`, so `Close` runs only once, and closing goes through
                // `OnFormClosingHandler`.
                closeTimer.Interval = 500;
                closeTimer.Tick += (s, e) => { closeTimer.Stop(); Close(); };
                closeTimer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir o " + _manager.Profile.Label + ":\n" + ex.Message,
                    "WelmeDor Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
