/*
 * Fixed 860x484 launcher window that paints almost everything itself: a background image, a
 * version badge, a promotional prize card, an opening countdown, a rotating pack carousel, and the
 * status line with its progress bar. The constructor restores the saved client choice, the
 * background and the last cached remote config, then builds the buttons and a one-second repaint
 * timer. When the form is first shown, the version document and the launcher config are fetched on
 * thread-pool threads. After that either the chooser opens or an update check starts. Parsed
 * config is held in locals and applied on the UI thread all at once, and a fresh copy is cached on
 * disk for the next start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace WelsaTo
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Every position in this form is an absolute pixel coordinate on this canvas, and
        /// `ClientSize` is set to match it.
        /// </summary>
        private const int CanvasW = 860;
        private const int CanvasH = 484;

        /// <summary>
        /// Fixed in the constructor; holds the cached config, background and hash files.
        /// </summary>
        private readonly string _baseDir;
        /// <summary>
        /// Null until a client is chosen or restored. Several paths open the chooser when it is
        /// null.
        /// </summary>
        private string _selectedKey;
        /// <summary>
        /// Null whenever no client is selected. `SelectClient` replaces it, and
        /// `OnFormClosingHandler` flags it for cancellation.
        /// </summary>
        private UpdateManager _manager;

        /// <summary>
        /// `_isBusy` is set through `SetControls` and blocks starting a new check or reinstall.
        /// `_closing` makes `UiInvoke` drop posted work.
        /// </summary>
        private bool _isBusy;
        private bool _canPlay;
        private bool _closing;
        private bool _packMinimized;

        /// <summary>
        /// Always already scaled to the canvas size. The form owns it and disposes it on close or
        /// when a new background replaces it.
        /// </summary>
        private Image _bgImage;

        /// <summary>
        /// Drawn by `OnPaint` and changed only through `SetProgress`.
        /// </summary>
        private string _statusText = "Inicializando launcher...";
        private string _detailText = "Selecione ou verifique o cliente para jogar.";
        private double _progressPct;

        /// <summary>
        /// Placeholder text, overwritten by `UpdateBadgeText` in the constructor.
        /// </summary>
        private string _badgeText = "VERSÃO V 1.1.5 • ESCOLHA";
        /// <summary>
        /// Defaults used until the remote version document arrives. `_remoteVersion` also appears
        /// in the changelog button label.
        /// </summary>
        private string _remoteVersion = "V 1.1.5";
        private string _remoteHeadline = "Atualização WelmeDor 15.25";
        /// <summary>
        /// Filled on the UI thread by `FetchVersionXmlAsync` and read by the changelog dialog.
        /// </summary>
        private readonly List<string> _changelogLines = new List<string>();

        private Button _checkBtn;
        private Button _reinstallBtn;
        private Button _switchBtn;
        private Button _folderBtn;
        private Button _siteBtn;
        private Button _changelogBtn;
        private Button _playBtn;
        private Panel _chooserPanel;
        private Button _packPrevBtn;
        private Button _packNextBtn;
        private Button _packBuyBtn;
        private Button _packMinBtn;
        /// <summary>
        /// WinForms timer, so its ticks run on the UI thread and can change drawing state directly.
        /// </summary>
        private Timer _uiTicker;

        /// <summary>
        /// Seconds since the carousel last moved; reaching 8 advances to the next pack.
        /// </summary>
        private int _carouselTicks;
        /// <summary>
        /// Start position of the carousel. `DrawPackCarousel` resets it to 0 if it points past the
        /// array.
        /// </summary>
        private int _packIndex = 3;

        // ---------------------------------------------------------------- launch packs catalog (fallback local)

        private sealed class PackPromo
        {
            /// <summary>
            /// One carousel card. `BgTop` and `BgBottom` are the gradient ends, including alpha. At
            /// most eight entries of each item list are drawn.
            /// </summary>
            public string Title;
            public string Subtitle;
            public string CoinsLine;
            public string BonusLine;
            public string PriceText;
            public string BuyUrl;
            public Color AccentColor;
            public Color BgTop;
            public Color BgBottom;
            public string[] LeftItems;
            public string[] RightItems;
        }

        private sealed class RushPrizeItem
        {
            /// <summary>
            /// One prize row. `Color` is reused at different alphas for the row border, the badge
            /// fill, and the badge and prize text.
            /// </summary>
            public string Badge;
            public string Title;
            public string Prize;
            public Color Color;
        }

        /// <summary>
        /// Countdown target used until the config supplies one. It is in UTC so it compares
        /// directly with `DateTime.UtcNow`.
        /// </summary>
        private static readonly DateTime DefaultOpeningUtc = new DateTime(2026, 12, 5, 22, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Built-in catalog shown when neither the cached nor the remote config provides an enabled
        /// pack.
        /// </summary>
        private static readonly PackPromo[] DefaultLaunchPacks = new PackPromo[]
        {
            new PackPromo
            {
                Title = "VANGUARD STARTER", Subtitle = "PACK INICIANTE",
                CoinsLine = "350 Talnenor Coins", BonusLine = "Kit Essencial de Abertura", PriceText = "R$ 50,00", BuyUrl = LauncherUtils.ServerUrl + "/?points",
                AccentColor = Color.FromArgb(110, 231, 183), BgTop = Color.FromArgb(236, 14, 34, 32), BgBottom = Color.FromArgb(242, 10, 18, 26),
                LeftItems = new[] { "7 Dias de VIP", "1x Mystery Bag", "1x Roulette Token", "1x Bless Scroll" },
                RightItems = new[] { "1x Exercise Box (3.6k)", "1x Stamina Ext (1h)", "1x Prey Card (5x)", "1x Rotworm Stew" }
            },
            new PackPromo
            {
                Title = "CRIMSON WARDEN", Subtitle = "PACK GUERREIRO",
                CoinsLine = "750 Talnenor Coins", BonusLine = "Progressao Acelerada", PriceText = "R$ 100,00", BuyUrl = LauncherUtils.ServerUrl + "/?points",
                AccentColor = Color.FromArgb(252, 165, 165), BgTop = Color.FromArgb(236, 44, 16, 24), BgBottom = Color.FromArgb(242, 16, 12, 22),
                LeftItems = new[] { "15 Dias de VIP", "3x Mystery Bag", "3x Roulette Token", "2x Bless Scroll" },
                RightItems = new[] { "2x Exercise Box (7.2k)", "2x Double Bounty", "1x Prey Card (10x)", "1x Stamina Ext (1h)" }
            },
            new PackPromo
            {
                Title = "FROSTFORGE NOBLE", Subtitle = "PACK NOBRE",
                CoinsLine = "1.100 Talnenor Coins", BonusLine = "Outfit: Frostforge", PriceText = "R$ 150,00", BuyUrl = LauncherUtils.ServerUrl + "/?points",
                AccentColor = Color.FromArgb(147, 197, 253), BgTop = Color.FromArgb(236, 18, 32, 58), BgBottom = Color.FromArgb(242, 11, 16, 30),
                LeftItems = new[] { "30 Dias VIP + 1 Loyalty", "4x Mystery Bag", "4x Roulette Token", "2x Bless Scroll", "2x Double Bounty" },
                RightItems = new[] { "2x Exercise Box (14.4k)", "2x Stamina Ext (1h)", "1x Prey Card (15x)", "1x Strike Enhancement", "1x Blessed Steak" }
            },
            new PackPromo
            {
                Title = "SPECTRAL CHAMPION", Subtitle = "P A C K",
                CoinsLine = "1.800 Talnenor Coins", BonusLine = "Outfit: Spectral Flame", PriceText = "R$ 250,00", BuyUrl = LauncherUtils.ServerUrl + "/?points",
                AccentColor = Color.FromArgb(76, 209, 232), BgTop = Color.FromArgb(238, 22, 30, 68), BgBottom = Color.FromArgb(244, 14, 18, 42),
                LeftItems = new[] { "30d VIP + 1x Loyalty", "7x Mystery Bag", "7x Roulette Token", "2x Bless Scroll", "3x Exercise Box (14.4k)", "3x Double Bounty", "2x Stamina Ext (1h)" },
                RightItems = new[] { "1x Prey Card (20x)", "1x Infinity Food", "1x Blessed Steak", "1x Rotworm Stew", "2x Tropical Terrorbird", "1x Bestiary Betterment", "1x Strike Enhancement" }
            },
            new PackPromo
            {
                Title = "JESTER'S HARVEST", Subtitle = "P A C K",
                CoinsLine = "3.600 Talnenor Coins", BonusLine = "Dark Jester + Pumpkin Dummy", PriceText = "R$ 500,00", BuyUrl = LauncherUtils.ServerUrl + "/?points",
                AccentColor = Color.FromArgb(217, 249, 107), BgTop = Color.FromArgb(238, 46, 20, 56), BgBottom = Color.FromArgb(244, 22, 12, 32),
                LeftItems = new[] { "30d VIP + 1x Loyalty", "15x Mystery Bag", "15x Roulette Token", "5x Bless Scroll", "6x Double Bounty", "4x Stamina Ext (1h)", "2x Prey Card (20x)", "2x Exercise Box (64k)" },
                RightItems = new[] { "1x Infinity Food", "1x Jester Doll", "1x Bestiary Betterment", "1x Charm Upgrade", "1x Strike Enhancement", "2x Strawberry Cupcake", "2x Blueberry Cupcake", "4x Tropical Terrorbird" }
            }
        };

        /// <summary>
        /// Replaced only when a config yields at least one enabled, titled pack, so it is never set
        /// to an empty array by config.
        /// </summary>
        private PackPromo[] _activePacks = DefaultLaunchPacks;
        /// <summary>
        /// Countdown and prize-card defaults. `ApplyLauncherConfigJson` overwrites them when the
        /// matching config section exists.
        /// </summary>
        private bool _countdownEnabled = true;
        private string _countdownTitle = "INAUGURAÇÃO • 05/12/2026 19:00";
        private DateTime _openingUtc = DefaultOpeningUtc;
        private string _countdownLiveText = "INAUGURADO • ONLINE!";
        private bool _rushEnabled = true;
        private string _rushTitle = "RUSH DO PIX";
        private string _rushSubtitle = "PREMIAÇÃO EM DINHEIRO REAL!";
        private string _rushDateRange = "05/12/2026 até 08/01/2027";
        private string _rushDescription = "Domine o top no 1º mês e conquiste prêmios no PIX ou Tibia Coins!";
        private string _rushSectionTitle = "PREMIAÇÕES DO EVENTO";
        private string _rushFooter = "Regulamento completo e entrega detalhados na comunidade e site.";
        /// <summary>
        /// Default prize rows; the card draws at most the first four.
        /// </summary>
        private RushPrizeItem[] _rushPrizes = new[]
        {
            new RushPrizeItem { Badge = "1º", Title = "1º Lugar Top Level", Prize = "R$ 500 ou 8.000 TC", Color = Color.FromArgb(252, 211, 77) },
            new RushPrizeItem { Badge = "2º", Title = "2º Lugar Top Level", Prize = "R$ 300 ou 5.000 TC", Color = Color.FromArgb(226, 232, 240) },
            new RushPrizeItem { Badge = "3º", Title = "3º Lugar Top Level", Prize = "R$ 150 ou 3.000 TC", Color = Color.FromArgb(253, 186, 116) },
            new RushPrizeItem { Badge = "VOC", Title = "Top 1 Cada Vocação", Prize = "1.000 Tibia Coins", Color = Color.FromArgb(110, 231, 183) }
        };

        // ---------------------------------------------------------------- ctor

        public LauncherForm()
        {
            // Restores the saved client choice. A manager exists only when a key was saved.
            _baseDir = LauncherUtils.GetDefaultBaseDir();
            _selectedKey = LauncherUtils.LoadPreferredClient(_baseDir);
            if (_selectedKey != null)
            {
                _manager = new UpdateManager(Profiles.ByKey(_selectedKey), _baseDir, null);
            }
            // The badge depends on `_selectedKey`, so it is refreshed right after that field is
            // set.
            UpdateBadgeText();

            // Scaling is turned off and the border fixed, so the absolute-pixel layout keeps its
            // size.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(CanvasW, CanvasH);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "WelmeDor Launcher";
            BackColor = Color.FromArgb(12, 15, 22);
            DoubleBuffered = true;
            // The form paints itself with double buffering, which avoids flicker on the per-second
            // repaints.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);

            // If the icon cannot be extracted, the default form icon stays.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Runs before the window handle exists, so `ApplyLauncherConfigJson` applies the
            // cached config inline. The buttons are built afterwards, which is why
            // `UpdatePackControlsVisibility` checks each button for null.
            LoadBackground();
            LoadCachedRemoteConfig();
            BuildButtons();

            // Network fetches and the first check wait until the form is shown.
            FormClosing += OnFormClosingHandler;
            Shown += OnShownHandler;
        }

        /// <summary>
        /// Draws the source into a new 860x484 bitmap with bicubic filtering, stretching it without
        /// keeping the aspect ratio. The caller still owns and disposes the source image.
        /// </summary>
        private static Bitmap ScaleToCanvas(Image raw)
        {
            Bitmap scaled = new Bitmap(CanvasW, CanvasH);
            using (Graphics g = Graphics.FromImage(scaled))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(raw, 0, 0, CanvasW, CanvasH);
            }
            return scaled;
        }

        /// <summary>
        /// Prefers the cached custom background. It is opened with `FileShare.ReadWrite` and fully
        /// decoded and scaled inside the `using` block, so the file is not held open afterwards. If
        /// it is missing or cannot be decoded, the embedded resource is used instead.
        /// </summary>
        private void LoadBackground()
        {
            try
            {
                // Tenta banner customizado na pasta de cache primeiro
                string customPath = Path.Combine(_baseDir, "launcher_bg.jpg");
                if (File.Exists(customPath))
                {
                    try
                    {
                        using (FileStream cfs = new FileStream(customPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (Image custom = Image.FromStream(cfs))
                        {
                            _bgImage = ScaleToCanvas(custom);
                            return;
                        }
                    }
                    catch
                    {
                        // Segue para fallback embutido
                    }
                }

                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                // A missing resource yields a null stream. `_bgImage` then stays null and
                // `OnPaint` uses the plain dark fill.
                using (Stream stream = asm.GetManifestResourceStream("background.jpg"))
                {
                    if (stream != null)
                    {
                        using (Image raw = Image.FromStream(stream))
                        {
                            _bgImage = ScaleToCanvas(raw);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherUtils.AppendLog("LoadBackground error: " + ex);
            }
        }

        /// <summary>
        /// Applies the config saved by the last successful fetch, without fetching the remote
        /// background, so startup does not touch the network. Read or parse errors are only logged.
        /// </summary>
        private void LoadCachedRemoteConfig()
        {
            try
            {
                string cachePath = Path.Combine(_baseDir, "launcher_remote.json");
                if (File.Exists(cachePath))
                {
                    string rawJson = File.ReadAllText(cachePath, System.Text.Encoding.UTF8);
                    ApplyLauncherConfigJson(rawJson, false);
                }
            }
            catch (Exception ex)
            {
                LauncherUtils.AppendLog("LoadCachedRemoteConfig warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared style for the small bottom-row buttons: flat, 26 pixels high, and left out of the
        /// tab order.
        /// </summary>
        private Button CreateUtilityButton(string text, int x, int y, int width, EventHandler onClick)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Location = new Point(x, y);
            btn.Size = new Size(width, 26);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(39, 50, 71);
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(31, 41, 61);
            btn.BackColor = Color.FromArgb(27, 35, 51);
            btn.ForeColor = Color.FromArgb(226, 232, 240);
            btn.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;
            btn.TabStop = false;
            btn.Click += onClick;
            return btn;
        }

        private void BuildButtons()
        {
            // The bottom row sits at y 450. Each button starts 6 pixels after the previous one
            // ends, for example 26 + 78 + 6 = 110.
            _checkBtn = CreateUtilityButton("Verificar", 26, 450, 78, delegate { StartCheckAndUpdate(false); });
            _reinstallBtn = CreateUtilityButton("Reinstalar", 110, 450, 82, delegate { OnForceReinstall(); });
            _switchBtn = CreateUtilityButton("Trocar Cliente", 198, 450, 112, delegate { OnSwitchClient(); });
            _folderBtn = CreateUtilityButton("Pasta", 316, 450, 60, delegate { OnOpenFolder(); });
            _siteBtn = CreateUtilityButton("Site", 382, 450, 56, delegate { OpenSite(); });
            // The label uses the current `_remoteVersion`; `FetchVersionXmlAsync` rewrites it
            // later.
            _changelogBtn = CreateUtilityButton("Notas (" + _remoteVersion + ")", 444, 450, 130, delegate { ShowChangelogDialog(); });

            // The play button starts disabled and grey until `SetControls` decides otherwise.
            _playBtn = new Button();
            _playBtn.Text = "ESCOLHER...";
            _playBtn.Location = new Point(584, 392);
            _playBtn.Size = new Size(250, 72);
            _playBtn.FlatStyle = FlatStyle.Flat;
            _playBtn.FlatAppearance.BorderSize = 0;
            _playBtn.BackColor = Color.FromArgb(59, 69, 88);
            _playBtn.ForeColor = Color.FromArgb(203, 213, 225);
            _playBtn.Font = new Font("Segoe UI", 13.5f, FontStyle.Bold);
            _playBtn.Cursor = Cursors.Hand;
            _playBtn.Enabled = false;
            _playBtn.TabStop = false;
            _playBtn.Click += delegate { OnPlay(); };

            Controls.Add(_checkBtn);
            Controls.Add(_reinstallBtn);
            Controls.Add(_switchBtn);
            Controls.Add(_folderBtn);
            Controls.Add(_siteBtn);
            Controls.Add(_changelogBtn);
            Controls.Add(_playBtn);

            // Controles do carrossel (expandido)
            _packPrevBtn = new Button();
            // The previous and next buttons sit just inside the left and right edges of the
            // 256-pixel carousel card, which spans x 592 to 848.
            _packPrevBtn.Text = "<";
            _packPrevBtn.Location = new Point(602, 108);
            _packPrevBtn.Size = new Size(24, 24);
            _packPrevBtn.FlatStyle = FlatStyle.Flat;
            _packPrevBtn.FlatAppearance.BorderSize = 1;
            _packPrevBtn.FlatAppearance.BorderColor = Color.FromArgb(232, 184, 93);
            _packPrevBtn.BackColor = Color.FromArgb(24, 30, 52);
            _packPrevBtn.ForeColor = Color.FromArgb(245, 210, 122);
            _packPrevBtn.Font = new Font("Segoe UI", 9.0f, FontStyle.Bold);
            _packPrevBtn.Cursor = Cursors.Hand;
            _packPrevBtn.TabStop = false;
            _packPrevBtn.Click += delegate { StepPack(-1); };

            _packNextBtn = new Button();
            _packNextBtn.Text = ">";
            _packNextBtn.Location = new Point(814, 108);
            _packNextBtn.Size = new Size(24, 24);
            _packNextBtn.FlatStyle = FlatStyle.Flat;
            _packNextBtn.FlatAppearance.BorderSize = 1;
            _packNextBtn.FlatAppearance.BorderColor = Color.FromArgb(232, 184, 93);
            _packNextBtn.BackColor = Color.FromArgb(24, 30, 52);
            _packNextBtn.ForeColor = Color.FromArgb(245, 210, 122);
            _packNextBtn.Font = new Font("Segoe UI", 9.0f, FontStyle.Bold);
            _packNextBtn.Cursor = Cursors.Hand;
            _packNextBtn.TabStop = false;
            _packNextBtn.Click += delegate { StepPack(1); };

            _packBuyBtn = new Button();
            _packBuyBtn.Text = "VER PACK NO SITE";
            // Placed over the lower part of the expanded card, below the price line.
            _packBuyBtn.Location = new Point(662, 322);
            _packBuyBtn.Size = new Size(116, 20);
            _packBuyBtn.FlatStyle = FlatStyle.Flat;
            _packBuyBtn.FlatAppearance.BorderSize = 1;
            _packBuyBtn.FlatAppearance.BorderColor = Color.FromArgb(232, 184, 93);
            _packBuyBtn.BackColor = Color.FromArgb(30, 41, 59);
            _packBuyBtn.ForeColor = Color.FromArgb(250, 224, 145);
            _packBuyBtn.Font = new Font("Segoe UI", 7.25f, FontStyle.Bold);
            _packBuyBtn.Cursor = Cursors.Hand;
            _packBuyBtn.TabStop = false;
            _packBuyBtn.Click += delegate { OpenPackBuyUrl(); };

            _packMinBtn = new Button();
            _packMinBtn.Text = "-";
            // Placed in the top-right corner of the carousel area; its text flips between "-" and
            // "+" in `UpdatePackControlsVisibility`.
            _packMinBtn.Location = new Point(824, 66);
            _packMinBtn.Size = new Size(20, 18);
            _packMinBtn.FlatStyle = FlatStyle.Flat;
            _packMinBtn.FlatAppearance.BorderSize = 1;
            _packMinBtn.FlatAppearance.BorderColor = Color.FromArgb(232, 184, 93);
            _packMinBtn.BackColor = Color.FromArgb(24, 30, 52);
            _packMinBtn.ForeColor = Color.FromArgb(245, 210, 122);
            _packMinBtn.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _packMinBtn.Cursor = Cursors.Hand;
            _packMinBtn.TabStop = false;
            _packMinBtn.Click += delegate { TogglePackMinimized(); };

            // Visibility is adjusted later by `UpdatePackControlsVisibility`, according to the
            // chooser, minimized and pack-count state.
            Controls.Add(_packPrevBtn);
            Controls.Add(_packNextBtn);
            Controls.Add(_packBuyBtn);
            Controls.Add(_packMinBtn);

            // Timer leve para repintar contagem regressiva e trocar o carrossel automaticamente.
            _uiTicker = new Timer();
            // Ticks every second. The carousel advances every eighth tick, about every 8 seconds,
            // and every tick repaints the right column so the countdown seconds change.
            _uiTicker.Interval = 1000;
            _uiTicker.Tick += delegate
            {
                _carouselTicks++;
                // The length check avoids a modulo by zero.
                if (_carouselTicks >= 8 && _activePacks.Length > 0)
                {
                    _carouselTicks = 0;
                    _packIndex = (_packIndex + 1) % _activePacks.Length;
                }
                // The region (590, 8, 260, 342) covers both the countdown box and the expanded
                // carousel.
                Invalidate(new Rectangle(590, 8, 260, 342));
            };
            _uiTicker.Start();
        }

        /// <summary>
        /// Wraps in both directions: index 0 with delta -1 and 5 packs gives (0 - 1 + 5) % 5 = 4.
        /// Resetting the tick counter makes auto-advance wait a full 8 seconds after a manual step.
        /// </summary>
        private void StepPack(int delta)
        {
            if (_activePacks.Length == 0) return;
            _carouselTicks = 0;
            _packIndex = (_packIndex + delta + _activePacks.Length) % _activePacks.Length;
            Invalidate(new Rectangle(590, 60, 260, 290));
        }

        private void TogglePackMinimized()
        {
            // Only the button state and the carousel region change; the layout of other controls
            // is untouched.
            _packMinimized = !_packMinimized;
            UpdatePackControlsVisibility();
            Invalidate(new Rectangle(590, 60, 260, 290));
        }

        /// <summary>
        /// All four pack buttons hide while the chooser is open. Otherwise the minimize button
        /// shows whenever packs exist. Previous and next show only when expanded with more than one
        /// pack, and the buy button shows whenever expanded.
        /// </summary>
        private void UpdatePackControlsVisibility()
        {
            bool chooserOpen = (_chooserPanel != null);
            bool hasPacks = _activePacks != null && _activePacks.Length > 0;

            if (_packMinBtn != null)
            {
                _packMinBtn.Visible = chooserOpen ? false : hasPacks;
                _packMinBtn.Text = _packMinimized ? "+" : "-";
            }

            bool showExpanded = !chooserOpen && !_packMinimized && hasPacks;
            if (_packPrevBtn != null)
            {
                _packPrevBtn.Visible = showExpanded && _activePacks.Length > 1;
            }
            if (_packNextBtn != null)
            {
                _packNextBtn.Visible = showExpanded && _activePacks.Length > 1;
            }
            if (_packBuyBtn != null)
            {
                _packBuyBtn.Visible = showExpanded;
            }
        }

        /// <summary>
        /// Renders the form to a PNG without showing it. The config is fetched synchronously on the
        /// calling thread, and any failure falls back to cached or default content.
        /// </summary>
        public void RenderPreviewTo(string outPath, int packIndex)
        {
            try
            {
                FetchLauncherConfigSync();
            }
            catch
            {
            }
            // `n` is at least 1, so the modulo below never divides by zero.
            int n = Math.Max(1, _activePacks.Length);
            // A negative index means the minimized strip showing pack min(3, n - 1). Otherwise the
            // index wraps, so 7 with 5 packs gives (7 % 5 + 5) % 5 = 2.
            if (packIndex < 0)
            {
                _packIndex = Math.Min(3, n - 1);
                _packMinimized = true;
            }
            else
            {
                _packIndex = (packIndex % n + n) % n;
                _packMinimized = false;
            }
            UpdatePackControlsVisibility();
            // Stage preview proximo do estado real do launcher apos uma verificacao concluida:
            // OTClient ja vem atualizado na versao mais recente, com o botao "JOGAR" verde e
            // a barra de ultima atualizacao no estado pronto/preenchido. Isso evita mostrar um
            // status de estagio anterior (ex.: "Baixando cliente...") num print de anuncio.
            SetProgress(100, "ITC 15.25 atualizado e pronto!", "Pronto para abrir o jogo (preview visual).");
            // Forces the ready state, so the image shows the green play button and a full bar.
            SetControls(false, true, "JOGAR");
            // Creates the handles of the form and its children, so `DrawToBitmap` can render child
            // controls as well.
            CreateControl();
            foreach (Control c in Controls) c.CreateControl();
            using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
                // `GetFullPath` first, so a bare file name still has a directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)));
                bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Both fetches run on the thread pool and apply their results through `UiInvoke` once the
        /// handle exists. Then either the chooser opens or the saved client is checked.
        /// </summary>
        private void OnShownHandler(object sender, EventArgs e)
        {
            FetchVersionXmlAsync();
            FetchLauncherConfigAsync();

            if (_selectedKey == null)
            {
                ShowClientChooser(false);
                return;
            }

            StartCheckAndUpdate(false);
        }

        private void OnFormClosingHandler(object sender, FormClosingEventArgs e)
        {
            // `_closing` is set first so that work posted afterwards by background threads is
            // dropped.
            _closing = true;
            if (_uiTicker != null) { _uiTicker.Stop(); _uiTicker.Dispose(); _uiTicker = null; }
            // Flags the current manager for cancellation; a replaced manager that is still
            // downloading is not flagged.
            if (_manager != null) _manager.CancelRequested = true;
            if (_bgImage != null) { _bgImage.Dispose(); _bgImage = null; }
        }

        /// <summary>
        /// Draws in layers. The background comes first, then the badge, prize card, countdown and
        /// carousel, and finally the status text and progress bar, so later items cover earlier
        /// ones.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Without a background image, the form fill is used and a dark strip with a gold top
            // line marks the bottom 130 pixels.
            if (_bgImage != null)
            {
                g.DrawImage(_bgImage, 0, 0, CanvasW, CanvasH);
            }
            else
            {
                g.Clear(BackColor);
                using (SolidBrush blocker = new SolidBrush(Color.FromArgb(16, 21, 32)))
                {
                    g.FillRectangle(blocker, 0, CanvasH - 130, CanvasW, 130);
                }
                using (Pen accentPen = new Pen(Color.FromArgb(232, 184, 93), 1.0f))
                {
                    g.DrawLine(accentPen, 0, CanvasH - 130, CanvasW, CanvasH - 130);
                }
            }

            // Small version badge over the preview area (right side of the banner)
            Rectangle badgeRect = new Rectangle(406, CanvasH - 119, 154, 22);
            // The badge box starts at y 365 (484 - 119), to the right of the status text.
            using (SolidBrush badgeBrush = new SolidBrush(Color.FromArgb(16, 21, 32)))
            using (Pen badgePen = new Pen(Color.FromArgb(232, 184, 93), 1.0f))
            using (Font badgeFont = new Font("Segoe UI", 8.0f, FontStyle.Bold))
            using (SolidBrush accent = new SolidBrush(Color.FromArgb(245, 210, 122)))
            {
                g.FillRectangle(badgeBrush, badgeRect);
                g.DrawRectangle(badgePen, badgeRect);
                StringFormat bsf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(_badgeText, badgeFont, accent, badgeRect, bsf);
            }

            DrawRushDoPixCard(g);

            DrawOpeningCountdown(g);

            DrawPackCarousel(g);

            using (Font titleF = new Font("Segoe UI", 11.5f, FontStyle.Bold))
            using (Font subF = new Font("Segoe UI", 8.75f, FontStyle.Regular))
            using (SolidBrush amber = new SolidBrush(Color.FromArgb(245, 196, 81)))
            using (SolidBrush muted = new SolidBrush(Color.FromArgb(203, 213, 225)))
            {
                Rectangle statusRect = new Rectangle(26, CanvasH - 118, 372, 24);
                Rectangle detailRect = new Rectangle(26, CanvasH - 92, 540, 22);
                StringFormat left = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                // Text that does not fit is cut with an ellipsis on a single line instead of
                // wrapping.
                g.DrawString(_statusText, titleF, amber, statusRect, left);
                g.DrawString(_detailText, subF, muted, detailRect, left);
            }

            Rectangle barBg = new Rectangle(26, CanvasH - 66, 534, 22);
            using (SolidBrush barBgBrush = new SolidBrush(Color.FromArgb(27, 34, 48)))
            using (Pen barBgPen = new Pen(Color.FromArgb(56, 70, 94), 1.0f))
            {
                g.FillRectangle(barBgBrush, barBg);
                g.DrawRectangle(barBgPen, barBg);
            }

            // The inner bar is 532 pixels wide, so 50% fills 266 pixels. The fill turns green only
            // at exactly 100. A value such as 99.6 is drawn as "100%" while the bar is still
            // amber.
            double pct = Math.Max(0, Math.Min(100, _progressPct));
            int fillW = (int)((barBg.Width - 2) * (pct / 100.0));
            if (fillW > 0)
            {
                Color fillColor = pct >= 100 ? Color.FromArgb(72, 187, 120) : Color.FromArgb(232, 184, 93);
                using (SolidBrush fillBrush = new SolidBrush(fillColor))
                {
                    g.FillRectangle(fillBrush, barBg.X + 1, barBg.Y + 1, fillW, barBg.Height - 1);
                }
            }

            using (Font pctF = new Font("Segoe UI", 8.0f, FontStyle.Bold))
            using (SolidBrush pctBrush = new SolidBrush(Color.White))
            {
                StringFormat cs = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(string.Format("{0:F0}%", pct), pctF, pctBrush, barBg, cs);
            }
        }

        /// <summary>
        /// Does nothing when disabled by config. Otherwise it draws the left card, 228x334 at (14,
        /// 12), with a gradient header, title lines, a divider and the prize rows. Null texts are
        /// drawn as empty strings.
        /// </summary>
        private void DrawRushDoPixCard(Graphics g)
        {
            if (!_rushEnabled) return;

            Rectangle card = new Rectangle(14, 12, 228, 334);
            using (LinearGradientBrush bg = new LinearGradientBrush(card, Color.FromArgb(236, 15, 24, 38), Color.FromArgb(242, 22, 14, 24), 90f))
            using (Pen border = new Pen(Color.FromArgb(232, 184, 93), 1.4f))
            {
                g.FillRectangle(bg, card);
                g.DrawRectangle(border, card);
            }

            Rectangle header = new Rectangle(card.X + 1, card.Y + 1, card.Width - 2, 42);
            using (LinearGradientBrush hgb = new LinearGradientBrush(header, Color.FromArgb(220, 78, 42, 14), Color.FromArgb(220, 34, 22, 12), 90f))
            {
                g.FillRectangle(hgb, header);
            }

            StringFormat csf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using (Font title = new Font("Segoe UI", 11.5f, FontStyle.Bold))
            using (Font sub = new Font("Segoe UI", 7.25f, FontStyle.Bold))
            using (SolidBrush yellow = new SolidBrush(Color.FromArgb(252, 211, 77)))
            using (SolidBrush green = new SolidBrush(Color.FromArgb(110, 231, 183)))
            {
                g.DrawString(_rushTitle ?? "", title, yellow, new Rectangle(card.X + 6, card.Y + 4, card.Width - 12, 22), csf);
                g.DrawString(_rushSubtitle ?? "", sub, green, new Rectangle(card.X + 6, card.Y + 24, card.Width - 12, 15), csf);
            }

            using (Font dateF = new Font("Segoe UI", 8.0f, FontStyle.Bold))
            using (Font descF = new Font("Segoe UI", 7.35f, FontStyle.Regular))
            using (SolidBrush dateBrush = new SolidBrush(Color.FromArgb(250, 224, 145)))
            using (SolidBrush descBrush = new SolidBrush(Color.FromArgb(226, 232, 240)))
            {
                g.DrawString(_rushDateRange ?? "", dateF, dateBrush, new Rectangle(card.X + 8, card.Y + 48, card.Width - 16, 17), csf);
                g.DrawString(_rushDescription ?? "", descF, descBrush, new Rectangle(card.X + 10, card.Y + 67, card.Width - 20, 30), csf);
            }

            using (Pen div = new Pen(Color.FromArgb(100, 232, 184, 93), 1f))
            {
                g.DrawLine(div, card.X + 12, card.Y + 101, card.Right - 12, card.Y + 101);
            }

            using (Font secTitle = new Font("Segoe UI", 7.75f, FontStyle.Bold))
            using (SolidBrush amber = new SolidBrush(Color.FromArgb(232, 184, 93)))
            {
                g.DrawString(_rushSectionTitle ?? "", secTitle, amber, new Rectangle(card.X + 8, card.Y + 106, card.Width - 16, 16), csf);
            }

            // A null prize array draws no rows. Extra entries beyond the fourth are ignored.
            RushPrizeItem[] items = _rushPrizes ?? new RushPrizeItem[0];
            StringFormat prizeSf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
            using (Font bf = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            using (Font tf = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            using (Font pf = new Font("Segoe UI", 8.25f, FontStyle.Bold))
            {
                for (int i = 0; i < items.Length && i < 4; i++)
                {
                    // Rows are 35 high and start 40 pixels apart. The fourth row starts at 12 +
                    // 126 + 120 = 258 and ends at 293, above the footer at 306.
                    int y = card.Y + 126 + i * 40;
                    Rectangle rowRect = new Rectangle(card.X + 10, y, card.Width - 20, 35);

                    using (SolidBrush rowBg = new SolidBrush(Color.FromArgb(170, 20, 28, 44)))
                    using (Pen rowBorder = new Pen(Color.FromArgb(75, items[i].Color), 1.0f))
                    {
                        g.FillRectangle(rowBg, rowRect);
                        g.DrawRectangle(rowBorder, rowRect);
                    }

                    Rectangle badgeRect = new Rectangle(rowRect.X + 5, rowRect.Y + 6, 30, 22);
                    using (SolidBrush badgeBg = new SolidBrush(Color.FromArgb(55, items[i].Color)))
                    using (SolidBrush badgeText = new SolidBrush(items[i].Color))
                    using (SolidBrush titleBrush = new SolidBrush(Color.FromArgb(226, 232, 240)))
                    {
                        g.FillRectangle(badgeBg, badgeRect);
                        g.DrawString(items[i].Badge ?? "", bf, badgeText, badgeRect, csf);
                        g.DrawString(items[i].Title ?? "", tf, titleBrush, new Rectangle(badgeRect.Right + 6, rowRect.Y + 2, rowRect.Width - 44, 15), prizeSf);
                        g.DrawString(items[i].Prize ?? "", pf, badgeText, new Rectangle(badgeRect.Right + 6, rowRect.Y + 16, rowRect.Width - 44, 16), prizeSf);
                    }
                }
            }

            using (Font footF = new Font("Segoe UI", 6.85f, FontStyle.Italic))
            using (SolidBrush footBrush = new SolidBrush(Color.FromArgb(168, 181, 200)))
            {
                g.DrawString(_rushFooter ?? "", footF, footBrush, new Rectangle(card.X + 10, card.Bottom - 40, card.Width - 20, 34), csf);
            }
        }

        /// <summary>
        /// Does nothing when disabled by config. The remaining time is the target minus
        /// `DateTime.UtcNow`, and the timer repaints it every second.
        /// </summary>
        private void DrawOpeningCountdown(Graphics g)
        {
            if (!_countdownEnabled) return;

            Rectangle countdownCard = new Rectangle(592, 10, 256, 46);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(234, 13, 18, 30)))
            using (Pen border = new Pen(Color.FromArgb(232, 184, 93), 1.2f))
            {
                g.FillRectangle(bg, countdownCard);
                g.DrawRectangle(border, countdownCard);
            }

            TimeSpan left = _openingUtc - DateTime.UtcNow;
            string text;
            // Once the target has passed, the live text is shown in green. Before that, for
            // example, 2 days 3 h 4 min 5 s is shown as "02d 03h 04m 05s" in yellow.
            if (left.TotalSeconds <= 0)
            {
                text = _countdownLiveText ?? "INAUGURADO • ONLINE!";
            }
            else
            {
                // Days come from `TotalDays`, so counts above 99 show more than two digits. Hours,
                // minutes and seconds always stay below their unit.
                text = string.Format("{0:00}d {1:00}h {2:00}m {3:00}s", (int)left.TotalDays, left.Hours, left.Minutes, left.Seconds);
            }

            StringFormat csf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            Color timeColor = left.TotalSeconds > 0 ? Color.FromArgb(252, 211, 77) : Color.FromArgb(110, 231, 183);

            using (Font labelF = new Font("Segoe UI", 7.25f, FontStyle.Bold))
            using (SolidBrush labelBrush = new SolidBrush(Color.FromArgb(203, 213, 225)))
            using (Font timeF = new Font("Segoe UI", 11.5f, FontStyle.Bold))
            using (SolidBrush timeBrush = new SolidBrush(timeColor))
            {
                g.DrawString(_countdownTitle ?? "INAUGURAÇÃO • 05/12/2026 19:00", labelF, labelBrush, new Rectangle(countdownCard.X, countdownCard.Y + 3, countdownCard.Width, 14), csf);
                g.DrawString(text, timeF, timeBrush, new Rectangle(countdownCard.X, countdownCard.Y + 18, countdownCard.Width, 24), csf);
            }
        }

        /// <summary>
        /// Returns early without packs. An index left past the end (for example after the array
        /// shrank) is reset to 0 before drawing.
        /// </summary>
        private void DrawPackCarousel(Graphics g)
        {
            if (_activePacks == null || _activePacks.Length == 0) return;
            if (_packIndex >= _activePacks.Length) _packIndex = 0;
            PackPromo p = _activePacks[_packIndex];

            // Minimized mode draws a 26-pixel strip with only the pack title. The strip leaves
            // room on the right for the minimize button.
            if (_packMinimized)
            {
                // MODO REDUZIDO: Mini faixa compacta para aproveitamento de tela
                Rectangle packRect = new Rectangle(592, 62, 256, 26);

                using (LinearGradientBrush cb = new LinearGradientBrush(packRect, p.BgTop, p.BgBottom, 90f))
                using (Pen cbPen = new Pen(Color.FromArgb(180, p.AccentColor), 1.4f))
                {
                    g.FillRectangle(cb, packRect);
                    g.DrawRectangle(cbPen, packRect);
                }

                StringFormat leftSf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                using (Font tiny = new Font("Segoe UI", 8.25f, FontStyle.Bold))
                using (SolidBrush tinyBrush = new SolidBrush(p.AccentColor))
                {
                    g.DrawString("PACKS DE OFERTAS • " + p.Title, tiny, tinyBrush, new Rectangle(packRect.X + 8, packRect.Y, packRect.Width - 36, packRect.Height), leftSf);
                }
            }
            else
            {
                // MODO EXPANDIDO: Carrossel de largura ampla (256px de largura, 284px de altura)
                Rectangle packRect = new Rectangle(592, 62, 256, 284);

                using (LinearGradientBrush cb = new LinearGradientBrush(packRect, p.BgTop, p.BgBottom, 90f))
                using (Pen cbPen = new Pen(Color.FromArgb(180, p.AccentColor), 1.4f))
                {
                    g.FillRectangle(cb, packRect);
                    g.DrawRectangle(cbPen, packRect);
                }

                StringFormat csf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                StringFormat leftSf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

                using (Font titleF = new Font("Segoe UI", 11.0f, FontStyle.Bold))
                using (SolidBrush acBrush = new SolidBrush(p.AccentColor))
                using (Font lblF = new Font("Segoe UI", 7.0f, FontStyle.Bold))
                using (SolidBrush lblBrush = new SolidBrush(Color.FromArgb(226, 232, 240)))
                {
                    g.DrawString(p.Title, titleF, acBrush, new Rectangle(packRect.X + 4, packRect.Y + 4, packRect.Width - 8, 20), csf);
                    g.DrawString(p.Subtitle, lblF, lblBrush, new Rectangle(packRect.X + 4, packRect.Y + 23, packRect.Width - 8, 13), csf);
                }

                using (Font priceF = new Font("Segoe UI", 8.25f, FontStyle.Bold))
                using (SolidBrush coinsBrush = new SolidBrush(Color.FromArgb(253, 230, 138)))
                using (Font bonusF = new Font("Segoe UI", 7.25f, FontStyle.Bold))
                using (SolidBrush bonusBrush = new SolidBrush(Color.White))
                {
                    g.DrawString(p.CoinsLine, priceF, coinsBrush, new Rectangle(packRect.X + 36, packRect.Y + 40, packRect.Width - 72, 15), csf);
                    g.DrawString(p.BonusLine, bonusF, bonusBrush, new Rectangle(packRect.X + 36, packRect.Y + 55, packRect.Width - 72, 15), csf);
                }

                using (Pen divPen = new Pen(Color.FromArgb(90, p.AccentColor), 1.0f))
                {
                    g.DrawLine(divPen, packRect.X + 12, packRect.Y + 75, packRect.Right - 12, packRect.Y + 75);
                }

                using (Font itemF = new Font("Segoe UI", 6.75f, FontStyle.Regular))
                using (SolidBrush itemBrush = new SolidBrush(Color.FromArgb(226, 232, 240)))
                {
                    // Each column is (256 - 18) / 2 = 119 wide. The left column starts at x + 7
                    // and the right one at x + 11 + 119 = x + 130.
                    int colW = (packRect.Width - 18) / 2;
                    int startY = packRect.Y + 80;

                    // Rows are 15 pixels apart and each column stops at eight entries, so items
                    // end before the price line at y + 214.
                    for (int i = 0; i < p.LeftItems.Length && i < 8; i++)
                    {
                        g.DrawString("• " + p.LeftItems[i], itemF, itemBrush, new Rectangle(packRect.X + 7, startY + i * 15, colW, 14), leftSf);
                    }

                    for (int i = 0; i < p.RightItems.Length && i < 8; i++)
                    {
                        g.DrawString("• " + p.RightItems[i], itemF, itemBrush, new Rectangle(packRect.X + 11 + colW, startY + i * 15, colW, 14), leftSf);
                    }
                }

                using (Font buyF = new Font("Segoe UI", 13.5f, FontStyle.Bold))
                using (SolidBrush buyBrush = new SolidBrush(p.AccentColor))
                {
                    g.DrawString(p.PriceText, buyF, buyBrush, new Rectangle(packRect.X + 8, packRect.Y + 214, packRect.Width - 16, 24), csf);
                }

                // Dots are 7 wide and spaced 14 apart. With 5 packs, `dotW` is 5 * 14 - 6 = 64 and
                // the first dot is at 592 + (256 - 64) / 2 = 688.
                int dotW = _activePacks.Length * 14 - 6;
                int dotX0 = packRect.X + (packRect.Width - dotW) / 2;
                int dotY = packRect.Y + 244;
                for (int i = 0; i < _activePacks.Length; i++)
                {
                    Color dc = (i == _packIndex) ? p.AccentColor : Color.FromArgb(71, 85, 105);
                    using (SolidBrush db = new SolidBrush(dc))
                    {
                        g.FillEllipse(db, dotX0 + i * 14, dotY, 7, 7);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts exactly six hex digits after trimming spaces and a leading '#', and uses the
        /// supplied alpha. "#FF8800" with alpha 255 gives (255, 255, 136, 0). Three- or eight-digit
        /// values, or invalid digits, return the fallback.
        /// </summary>
        private static Color ParseHexColor(string hex, Color fallback, int alpha)
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            string h = hex.Trim().TrimStart('#');
            int val;
            if (h.Length == 6 && int.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out val))
            {
                return Color.FromArgb(alpha, (val >> 16) & 0xFF, (val >> 8) & 0xFF, val & 0xFF);
            }
            return fallback;
        }

        /// <summary>
        /// A missing key or null value returns the default. Anything else goes through
        /// `Convert.ToString`, so a number becomes its text form.
        /// </summary>
        private static string GetStr(Dictionary<string, object> dict, string key, string defVal)
        {
            object o;
            if (dict != null && dict.TryGetValue(key, out o) && o != null)
            {
                return Convert.ToString(o);
            }
            return defVal;
        }

        /// <summary>
        /// Accepts a real bool, "true" or "false" in any case, or "1" and "0". Any other value,
        /// such as "yes", returns the default.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> dict, string key, bool defVal)
        {
            object o;
            if (dict != null && dict.TryGetValue(key, out o) && o != null)
            {
                if (o is bool) return (bool)o;
                string s = Convert.ToString(o);
                if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1") return true;
                if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase) || s == "0") return false;
            }
            return defVal;
        }

        /// <summary>
        /// Returns an empty array, never null, for a missing, null, string or non-list value.
        /// Entries are trimmed, and null or blank entries are dropped.
        /// </summary>
        private static string[] GetStrArray(Dictionary<string, object> dict, string key)
        {
            object o;
            if (dict == null || !dict.TryGetValue(key, out o) || o == null) return new string[0];
            System.Collections.IEnumerable enumerable = o as System.Collections.IEnumerable;
            if (enumerable == null || o is string) return new string[0];
            var list = new List<string>();
            foreach (object item in enumerable)
            {
                if (item != null)
                {
                    string s = Convert.ToString(item).Trim();
                    if (!string.IsNullOrEmpty(s)) list.Add(s);
                }
            }
            return list.ToArray();
        }

        private void FetchLauncherConfigAsync()
        {
            // Runs on the thread pool. Failures, including network errors, are only logged and
            // leave the current config in place.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    FetchLauncherConfigSync();
                }
                catch (Exception ex)
                {
                    LauncherUtils.AppendLog("FetchLauncherConfigAsync warning: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// A blocking fetch with 8-second timeouts. It is called from the thread pool and from
        /// `RenderPreviewTo`, and errors propagate to the caller.
        /// </summary>
        private void FetchLauncherConfigSync()
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(LauncherUtils.ServerUrl + "/client/launcher_config.php");
            req.UserAgent = "WelmeDorLauncher/3.2";
            req.Timeout = 8000;
            req.ReadWriteTimeout = 8000;
            req.Headers["Cache-Control"] = "no-cache";

            string json;
            using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(s, System.Text.Encoding.UTF8))
            {
                json = sr.ReadToEnd();
            }

            // A blank body is neither cached nor applied. Otherwise the cache is written before
            // parsing, so JSON that later fails to parse is still cached.
            if (!string.IsNullOrWhiteSpace(json))
            {
                // The atomic write keeps `LoadCachedRemoteConfig` from ever reading a half-written
                // file.
                LauncherUtils.AtomicWriteAllText(Path.Combine(_baseDir, "launcher_remote.json"), json);
                ApplyLauncherConfigJson(json, true);
            }
        }

        /// <summary>
        /// Parses into locals seeded from the current fields, so a missing section keeps its
        /// current values. JSON that does not parse throws to the caller; a root that is not an
        /// object changes nothing.
        /// </summary>
        private void ApplyLauncherConfigJson(string jsonRaw, bool fetchRemoteBg)
        {
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            object root = serializer.DeserializeObject(jsonRaw);
            var dictRoot = root as Dictionary<string, object>;
            if (dictRoot == null) return;

            bool cdEnabled = _countdownEnabled;
            string cdTitle = _countdownTitle;
            DateTime cdTarget = _openingUtc;
            string cdLive = _countdownLiveText;

            object cdObj;
            if (dictRoot.TryGetValue("countdown", out cdObj) && cdObj is Dictionary<string, object>)
            {
                var cd = (Dictionary<string, object>)cdObj;
                // A section that exists without an "enabled" key counts as enabled.
                cdEnabled = GetBool(cd, "enabled", true);
                cdTitle = GetStr(cd, "title", cdTitle);
                cdLive = GetStr(cd, "liveText", cdLive);
                string tUtc = GetStr(cd, "targetUtc", "");
                DateTime parsed;
                // The target is normalised to UTC. An empty or unparsable value keeps the previous
                // target.
                if (!string.IsNullOrEmpty(tUtc) && DateTime.TryParse(tUtc, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out parsed))
                {
                    cdTarget = parsed;
                }
            }

            bool rEnabled = _rushEnabled;
            string rTitle = _rushTitle;
            string rSub = _rushSubtitle;
            string rDate = _rushDateRange;
            string rDesc = _rushDescription;
            string rSec = _rushSectionTitle;
            string rFoot = _rushFooter;
            RushPrizeItem[] rPrizes = _rushPrizes;

            object rObj;
            if (dictRoot.TryGetValue("rushCard", out rObj) && rObj is Dictionary<string, object>)
            {
                var r = (Dictionary<string, object>)rObj;
                rEnabled = GetBool(r, "enabled", true);
                rTitle = GetStr(r, "title", rTitle);
                rSub = GetStr(r, "subtitle", rSub);
                rDate = GetStr(r, "dateRange", rDate);
                rDesc = GetStr(r, "description", rDesc);
                rSec = GetStr(r, "sectionTitle", rSec);
                rFoot = GetStr(r, "footer", rFoot);

                object pz;
                // The prize list is replaced only when at least one entry is an object. An empty
                // or all-invalid list keeps the current prizes.
                if (r.TryGetValue("prizes", out pz) && pz is System.Collections.IEnumerable && !(pz is string))
                {
                    var plist = new List<RushPrizeItem>();
                    foreach (object po in (System.Collections.IEnumerable)pz)
                    {
                        var d = po as Dictionary<string, object>;
                        if (d != null)
                        {
                            plist.Add(new RushPrizeItem
                            {
                                Badge = GetStr(d, "badge", ""),
                                Title = GetStr(d, "title", ""),
                                Prize = GetStr(d, "prize", ""),
                                Color = ParseHexColor(GetStr(d, "color", "#FCD34D"), Color.FromArgb(252, 211, 77), 255)
                            });
                        }
                    }
                    if (plist.Count > 0) rPrizes = plist.ToArray();
                }
            }

            // Packs with "enabled" false, or with a blank title after trimming, are skipped.
            // Missing fields get defaults, and the gradient colours use alphas 238 and 244.
            var parsedPacks = new List<PackPromo>();
            object packsObj;
            if (dictRoot.TryGetValue("packs", out packsObj) && packsObj is System.Collections.IEnumerable && !(packsObj is string))
            {
                foreach (object pobj in (System.Collections.IEnumerable)packsObj)
                {
                    var pd = pobj as Dictionary<string, object>;
                    if (pd != null && GetBool(pd, "enabled", true))
                    {
                        string pt = GetStr(pd, "title", "").Trim();
                        if (string.IsNullOrEmpty(pt)) continue;

                        parsedPacks.Add(new PackPromo
                        {
                            Title = pt,
                            Subtitle = GetStr(pd, "subtitle", "P A C K"),
                            CoinsLine = GetStr(pd, "coinsLine", ""),
                            BonusLine = GetStr(pd, "bonusLine", ""),
                            PriceText = GetStr(pd, "priceText", ""),
                            BuyUrl = GetStr(pd, "buyUrl", LauncherUtils.ServerUrl + "/"),
                            AccentColor = ParseHexColor(GetStr(pd, "accentColor", "#4CD1E8"), Color.FromArgb(76, 209, 232), 255),
                            BgTop = ParseHexColor(GetStr(pd, "bgTop", "#161E44"), Color.FromArgb(238, 22, 30, 68), 238),
                            BgBottom = ParseHexColor(GetStr(pd, "bgBottom", "#0E122A"), Color.FromArgb(244, 14, 18, 42), 244),
                            LeftItems = GetStrArray(pd, "leftItems"),
                            RightItems = GetStrArray(pd, "rightItems")
                        });
                    }
                }
            }

            // All parsed values are assigned in one UI-thread step, so a paint never sees half of
            // a config. `_packIndex` is clamped to the new last pack.
            Action applyConfig = delegate
            {
                _countdownEnabled = cdEnabled;
                _countdownTitle = cdTitle;
                _openingUtc = cdTarget;
                _countdownLiveText = cdLive;

                _rushEnabled = rEnabled;
                _rushTitle = rTitle;
                _rushSubtitle = rSub;
                _rushDateRange = rDate;
                _rushDescription = rDesc;
                _rushSectionTitle = rSec;
                _rushFooter = rFoot;
                _rushPrizes = rPrizes;

                if (parsedPacks.Count > 0)
                {
                    _activePacks = parsedPacks.ToArray();
                    if (_packIndex >= _activePacks.Length) _packIndex = Math.Max(0, _activePacks.Length - 1);
                }

                UpdatePackControlsVisibility();
                Invalidate();
            };

            // Before a handle exists (the constructor path) the update runs inline. Afterwards it
            // goes through `UiInvoke` and is dropped if the form is closing.
            if (this.IsHandleCreated) UiInvoke(applyConfig);
            else applyConfig();

            // Only a network fetch downloads the background. It downloads when there is no local
            // file, no hash was supplied, or the stored hash differs case-insensitively. Without a
            // hash it downloads on every fetch.
            if (fetchRemoteBg)
            {
                string bgUrl = GetStr(dictRoot, "backgroundUrl", "");
                string bgHash = GetStr(dictRoot, "backgroundHash", "");

                if (!string.IsNullOrEmpty(bgUrl))
                {
                    try
                    {
                        Directory.CreateDirectory(_baseDir);
                        string bgFile = Path.Combine(_baseDir, "launcher_bg.jpg");
                        string hashFile = Path.Combine(_baseDir, "launcher_bg.hash");

                        string currentHash = File.Exists(hashFile) ? File.ReadAllText(hashFile, System.Text.Encoding.UTF8).Trim() : "";
                        if (!File.Exists(bgFile) || string.IsNullOrEmpty(bgHash) || !string.Equals(currentHash, bgHash, StringComparison.OrdinalIgnoreCase))
                        {
                            System.Net.HttpWebRequest bgReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(bgUrl);
                            bgReq.UserAgent = "WelmeDorLauncher/3.2";
                            bgReq.Timeout = 12000;
                            bgReq.ReadWriteTimeout = 12000;

                            // The image goes to a temporary file and is fully decoded and scaled
                            // before the real file is touched. A bad download throws here and the
                            // old background stays in place.
                            string tmpPath = bgFile + ".tmp";
                            using (System.Net.HttpWebResponse imgResp = (System.Net.HttpWebResponse)bgReq.GetResponse())
                            using (Stream imgStream = imgResp.GetResponseStream())
                            using (FileStream imgOut = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                imgStream.CopyTo(imgOut);
                            }

                            // Try loading the new image independently so we don't lock the original bgFile
                            Bitmap newScaled = null;
                            using (FileStream fs = new FileStream(tmpPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (Image raw = Image.FromStream(fs))
                            {
                                newScaled = ScaleToCanvas(raw);
                            }

                            // The old file is deleted before the move because `File.Move` fails if
                            // the target exists. The hash is saved only after the new file is in
                            // place.
                            if (File.Exists(bgFile)) File.Delete(bgFile);
                            File.Move(tmpPath, bgFile);
                            if (!string.IsNullOrEmpty(bgHash)) LauncherUtils.AtomicWriteAllText(hashFile, bgHash);

                            if (newScaled != null)
                            {
                                // The swap runs on the UI thread, and the old image is disposed
                                // only after `_bgImage` points at the new one.
                                Action applyBg = delegate
                                {
                                    Image oldBg = _bgImage;
                                    _bgImage = newScaled;
                                    if (oldBg != null) oldBg.Dispose();
                                    Invalidate();
                                };
                                if (this.IsHandleCreated) UiInvoke(applyBg);
                                else applyBg();
                            }
                        }
                    }
                    catch (Exception exBg)
                    {
                        LauncherUtils.AppendLog("Remote background download warning: " + exBg.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Combines the remote version (or a fallback when empty) with the selected profile's
        /// badge, or with a "choose" marker when nothing is selected. It then repaints.
        /// </summary>
        private void UpdateBadgeText()
        {
            ClientProfile p = _selectedKey != null ? Profiles.ByKey(_selectedKey) : null;
            string ver = string.IsNullOrEmpty(_remoteVersion) ? "15.25" : _remoteVersion;
            if (p != null) _badgeText = ver + " • " + p.Badge;
            else _badgeText = ver + " • ESCOLHA";
            Invalidate();
        }

        private void FetchVersionXmlAsync()
        {
            // Runs on the thread pool; any network or XML error is only logged.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(VersionXmlUrl);
                    req.UserAgent = "WelmeDorLauncher/3.2";
                    req.Timeout = 8000;
                    req.ReadWriteTimeout = 8000;

                    string xml;
                    using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    using (StreamReader sr = new StreamReader(s, System.Text.Encoding.UTF8))
                    {
                        xml = sr.ReadToEnd();
                    }

                    var doc = new System.Xml.XmlDocument();
                    // A null resolver stops the document from loading external resources while
                    // parsing.
                    doc.XmlResolver = null;
                    doc.LoadXml(xml);
                    var latest = doc.SelectSingleNode("/launcher/latest");
                    // Missing attributes keep the current version and headline.
                    string ver = (latest != null && latest.Attributes != null && latest.Attributes["version"] != null)
                        ? latest.Attributes["version"].Value : _remoteVersion;
                    string headline = (latest != null && latest.Attributes != null && latest.Attributes["headline"] != null)
                        ? latest.Attributes["headline"].Value : _remoteHeadline;

                    var lines = new List<string>();
                    // Each release adds a header line "=== version (date) ===", then one bulleted
                    // line per non-blank trimmed note, then an empty separator line.
                    var releases = doc.SelectNodes("/launcher/releases/release");
                    if (releases != null)
                    {
                        foreach (System.Xml.XmlNode rel in releases)
                        {
                            string v = rel.Attributes != null && rel.Attributes["version"] != null ? rel.Attributes["version"].Value : "";
                            string d = rel.Attributes != null && rel.Attributes["date"] != null ? rel.Attributes["date"].Value : "";
                            lines.Add(string.Format("=== {0} ({1}) ===", v, d));
                            var notes = rel.SelectNodes("note");
                            if (notes != null)
                            {
                                foreach (System.Xml.XmlNode n in notes)
                                {
                                    string txt = n.InnerText != null ? n.InnerText.Trim() : "";
                                    if (!string.IsNullOrEmpty(txt)) lines.Add("  • " + txt);
                                }
                            }
                            lines.Add("");
                        }
                    }

                    // Posted to the UI thread. It replaces the changelog contents, relabels the
                    // button and refreshes the badge.
                    UiInvoke(delegate
                    {
                        _remoteVersion = ver;
                        _remoteHeadline = headline;
                        _changelogLines.Clear();
                        _changelogLines.AddRange(lines);
                        if (_changelogBtn != null) _changelogBtn.Text = "Notas (" + _remoteVersion + ")";
                        UpdateBadgeText();
                    });
                }
                catch (Exception ex)
                {
                    LauncherUtils.AppendLog("FetchVersionXmlAsync warning: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Modal dialog built on demand from the current headline and changelog lines, with a
        /// placeholder line when none were loaded.
        /// </summary>
        private void ShowChangelogDialog()
        {
            Form dlg = new Form();
            dlg.Text = "WelmeDor - Notas da Versão (" + _remoteVersion + ")";
            dlg.Size = new Size(560, 380);
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.BackColor = Color.FromArgb(17, 23, 34);
            dlg.ForeColor = Color.FromArgb(226, 232, 240);

            Label head = new Label();
            head.Text = _remoteHeadline;
            head.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            head.ForeColor = Color.FromArgb(245, 196, 81);
            head.Location = new Point(16, 14);
            head.Size = new Size(512, 24);
            dlg.Controls.Add(head);

            TextBox box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.BackColor = Color.FromArgb(12, 16, 24);
            box.ForeColor = Color.FromArgb(226, 232, 240);
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = new Font("Segoe UI", 9.5f);
            box.Location = new Point(16, 46);
            box.Size = new Size(512, 248);
            box.Text = _changelogLines.Count > 0
                ? string.Join("\r\n", _changelogLines.ToArray())
                : _remoteVersion + " - Nenhuma nota adicional carregada.";
            // Puts the caret at the start so the text does not open fully selected.
            box.SelectionStart = 0;
            box.SelectionLength = 0;
            dlg.Controls.Add(box);

            Button okBtn = new Button();
            okBtn.Text = "Fechar";
            okBtn.Size = new Size(100, 28);
            okBtn.Location = new Point(428, 304);
            okBtn.FlatStyle = FlatStyle.Flat;
            okBtn.FlatAppearance.BorderSize = 0;
            okBtn.BackColor = Color.FromArgb(201, 136, 28);
            okBtn.ForeColor = Color.White;
            okBtn.Font = new Font("Segoe UI", 9.0f, FontStyle.Bold);
            okBtn.Click += delegate { dlg.Close(); };
            dlg.Controls.Add(okBtn);

            // `ShowDialog` blocks until the dialog closes. The dialog is then disposed, and the
            // fonts created above are disposed explicitly afterwards.
            dlg.ShowDialog(this);
            dlg.Dispose();
            head.Font.Dispose();
            box.Font.Dispose();
            okBtn.Font.Dispose();
        }
    }
}
