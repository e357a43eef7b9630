/*
 * Runs a borderless, non-activating, always-on-top strip of colored dots, one per configured
 * color, and shows or hides it by polling which process owns the foreground window. Start loads
 * colors.json, builds the window and the tray icon, then starts a timer whose PollTick drives
 * everything else: refreshing the watched process ids, toggling visibility, re-placing the window
 * when its monitor or geometry changes, and revealing it once its width settles. Mouse handlers on
 * each dot share the dragging, moved and startRect fields to tell a click, which toggles the
 * detail card, from a drag, which moves the window and saves its offset per monitor. Positions are
 * stored in unscaled units and multiplied by the monitor's effective DPI scale when placed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;

namespace ZoteroLegend {
    public class LegendApp {
        /// <summary>
        /// Width in device-independent units given to the root grid; times a monitor's scale it
        /// gives the expected pixel width, e.g. 340 × 1.5 = 510 on a monitor at 144 DPI.
        /// </summary>
        const double NominalWidth = 340.0;

        /// <summary>
        /// Replaced as a whole by LoadConfigSafe; on any load failure it becomes Config.Defaults().
        /// </summary>
        Config cfg;
        string cfgPath;
        Window win;
        /// <summary>
        /// Native handle set in OnSourceInitialized on the first Show; DotDown and PlaceWindow
        /// return early while it is still zero.
        /// </summary>
        IntPtr hwnd;

        Grid rootGrid;
        StackPanel stack;
        StackPanel dotsPanel;
        Border bubble;
        TextBlock bubbleText;
        Border card;
        Ellipse cardDot;
        TextBlock cardTitle;
        TextBlock cardQuestion;
        TextBlock cardSection;
        /// <summary>
        /// The ColorDef shown on the card, compared by reference so a second click on the same dot
        /// collapses it.
        /// </summary>
        ColorDef cardColor;
        /// <summary>
        /// Kept in the same order as dotsPanel's children; both are cleared together in BuildDots.
        /// </summary>
        List<Ellipse> dots = new List<Ellipse>();
        DispatcherTimer poll;

        /// <summary>
        /// Logical shown state; only SetVisible writes it, and PollTick compares the wanted state
        /// against it.
        /// </summary>
        bool visible = false;
        /// <summary>
        /// Cleared on the first SetVisible(true).
        /// </summary>
        bool firstShow = true;

        // 自建拖拽：Win+Shift+S 这类截图会把 ALT 当成拖动修饰键，不用 DragMove
        bool dragging = false;
        /// <summary>
        /// Becomes true once the cursor travels more than 4 px from startCursor and stays true
        /// until the next press; DotUp uses it to choose between saving a position and toggling the
        /// card.
        /// </summary>
        bool moved = false;
        Ellipse dragSource;
        /// <summary>
        /// Screen-pixel cursor and window rect captured at mouse-down; during a drag the window
        /// goes to startRect plus the cursor delta.
        /// </summary>
        POINT startCursor;
        RECT startRect;

        Forms.NotifyIcon tray;
        /// <summary>
        /// Refilled at most every 2 seconds by RefreshZotero; the foreground window's owning pid is
        /// looked up in it.
        /// </summary>
        List<uint> zoteroPids = new List<uint>();
        DateTime lastPidRefresh = DateTime.MinValue;
        /// <summary>
        /// Window whose monitor decides placement; MonitorOf uses this window's own hwnd while it
        /// is zero.
        /// </summary>
        IntPtr zoteroHwnd = IntPtr.Zero;
        uint myPid;
        DateTime lastTopmost = DateTime.MinValue;
        /// <summary>
        /// Device name of the monitor last placed on; a change seen in PollTick moves the strip to
        /// that monitor's default position.
        /// </summary>
        string currentDevice = "";
        /// <summary>
        /// Set from the tray menu or by double-click; it overrides every other reason to show,
        /// including --always.
        /// </summary>
        bool forceHidden = false;

        // 防白窗 / 闪烁：先离屏-20000 并透明显示，等 WPF 最终几何就位后再 place + Opacity=1
        int targetX, targetY;
        /// <summary>
        /// Pixel geometry PlaceWindow aimed for; PollTick re-places when the actual rect drifts
        /// more than 1 px from targetX, targetY or expectedW.
        /// </summary>
        int expectedW, expectedH;
        /// <summary>
        /// Stays false until the width settles; while false, each show starts at Opacity 0.
        /// </summary>
        bool revealed = false;
        DateTime shownAt = DateTime.MinValue;
        /// <summary>
        /// Expected pixel width, NominalWidth times monitor scale; the reveal waits until the real
        /// width is within 2 px of it.
        /// </summary>
        int settledW;
        DispatcherTimer settle;
        string loggedDpiDevice = "";   // 只首次记一次 GetDpiForMonitor 失败
        double systemScale = 1.0;      // 主监视器系统DPI（PerMonitor 感知下的基准）

        // 临时自检用：--always 让角标不依赖 Zotero 前台，便于截图验证窗口成形
        bool alwaysVisible;

        public void Start() {
            myPid = (uint)Process.GetCurrentProcess().Id;
            // Case-insensitive match over every argument; element 0 is the executable path.
            foreach (var a in Environment.GetCommandLineArgs()) {
                if (string.Compare(a, "--always", true) == 0) alwaysVisible = true;
            }
            // The config lives next to the executable, so SaveConfig also writes beside it.
            cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "colors.json");

            // 诊断日志每次启动清空，避免越积越大
            try { File.Delete(Path.Combine(Path.GetTempPath(), "ZoteroLegend.log")); } catch { }
            LogMsg("start pid=" + myPid + " cfg=" + cfgPath);

            // The tray is still null here, so a broken colors.json at startup is only logged, with
            // no balloon.
            LoadConfigSafe();
            LogMsg("config loaded: colors=" + cfg.Colors.Count + " d=" + cfg.DotDiameter + " gap=" + cfg.DotGap);

            int awareness;
            int hr = Native.GetProcessDpiAwareness(Process.GetCurrentProcess().Handle, out awareness);
            IntPtr screenDc = Native.GetDC(IntPtr.Zero);
            int sysDpi = Native.GetDeviceCaps(screenDc, 88);
            Native.ReleaseDC(IntPtr.Zero, screenDc);
            // A non-positive result keeps systemScale at 1.0; a reading of 120 gives 1.25.
            if (sysDpi > 0) systemScale = sysDpi / 96.0;
            LogMsg("dpi awareness hr=" + hr + " value=" + awareness + " sysDpi=" + sysDpi
                + " systemScale=" + systemScale);

            // BuildWindow needs cfg already loaded because BuildDots reads its colors and sizes.
            BuildWindow();
            BuildTray();

            // Background priority runs polling below input and layout; the interval is clamped to
            // at least 100 ms, so 0 or a negative PollIntervalMs still gives 100 ms.
            poll = new DispatcherTimer(DispatcherPriority.Background);
            poll.Interval = TimeSpan.FromMilliseconds(Math.Max(100, cfg.PollIntervalMs));
            poll.Tick += PollTick;
            poll.Start();
        }

        /// <summary>
        /// Any exception from Config.Load is logged and replaced by built-in defaults; the balloon
        /// can only appear once the tray exists, i.e. on a reload from the tray menu.
        /// </summary>
        void LoadConfigSafe() {
            try {
                cfg = Config.Load(cfgPath);
            } catch (Exception ex) {
                Log(ex);
                cfg = Config.Defaults();
                if (tray != null)
                    tray.ShowBalloonTip(6000, "Zotero 图例条", "colors.json 读取失败，已用内置配色：" + ex.Message,
                        Forms.ToolTipIcon.Warning);
            }
        }

        // ---------------- 窗口构造 ----------------

        void BuildWindow() {
            // The window sizes to its content: the width follows the fixed 340-unit root grid, and
            // the height grows when the bubble or card becomes visible.
            win = new Window();
            win.Title = "ZoteroLegend";
            win.WindowStyle = WindowStyle.None;
            // AllowsTransparency requires WindowStyle.None; with a null background only the dots,
            // bubble and card are painted.
            win.AllowsTransparency = true;
            win.Background = null;
            win.Topmost = true;
            win.ShowInTaskbar = false;
            // Showing the window never takes focus from the app in front; WS_EX_NOACTIVATE added
            // in OnSourceInitialized keeps clicks from doing so either.
            win.ShowActivated = false;
            win.ResizeMode = ResizeMode.NoResize;
            win.SizeToContent = SizeToContent.WidthAndHeight;
            // 初始离屏，首次摆放前不可见，避免白窗
            win.Left = -20000;
            win.Top = -20000;
            // SourceInitialized fires during the first Show, once the HWND exists.
            win.SourceInitialized += OnSourceInitialized;

            rootGrid = new Grid();
            rootGrid.Width = NominalWidth;
            win.Content = rootGrid;

            stack = new StackPanel();
            stack.HorizontalAlignment = HorizontalAlignment.Center;
            stack.VerticalAlignment = VerticalAlignment.Top;
            rootGrid.Children.Add(stack);

            dotsPanel = new StackPanel();
            dotsPanel.Orientation = Orientation.Horizontal;
            dotsPanel.HorizontalAlignment = HorizontalAlignment.Center;
            dotsPanel.Margin = new Thickness(0, 0, 0, 0);
            dotsPanel.Background = null;
            stack.Children.Add(dotsPanel);

            // 泡泡
            bubbleText = new TextBlock();
            bubbleText.Foreground = Brushes.White;
            bubbleText.FontFamily = UiFont();
            bubbleText.FontSize = 12;

            bubble = new Border();
            bubble.Background = BrushFrom("#E6242424");
            bubble.CornerRadius = new CornerRadius(6);
            bubble.Padding = new Thickness(9, 3, 9, 4);
            bubble.Margin = new Thickness(0, 7, 0, 0);
            bubble.HorizontalAlignment = HorizontalAlignment.Center;
            // Collapsed until a dot is hovered, so it adds no height to the window.
            bubble.Visibility = Visibility.Collapsed;
            bubble.Child = bubbleText;
            stack.Children.Add(bubble);

            // 落卡（点击后出现，再点收起）
            cardDot = new Ellipse();
            cardDot.Width = 10;
            cardDot.Height = 10;
            cardDot.Margin = new Thickness(0, 0, 7, 0);
            cardDot.VerticalAlignment = VerticalAlignment.Center;
            cardTitle = new TextBlock();
            cardTitle.Foreground = Brushes.White;
            cardTitle.FontFamily = UiFont();
            cardTitle.FontSize = 15;
            cardTitle.FontWeight = FontWeights.Bold;

            var titleRow = new StackPanel();
            titleRow.Orientation = Orientation.Horizontal;
            titleRow.Children.Add(cardDot);
            titleRow.Children.Add(cardTitle);

            cardQuestion = new TextBlock();
            cardQuestion.Foreground = BrushFrom("#DEDEDE");
            cardQuestion.FontFamily = UiFont();
            cardQuestion.FontSize = 12.5;
            cardQuestion.TextWrapping = TextWrapping.Wrap;
            cardQuestion.Margin = new Thickness(0, 5, 0, 0);

            cardSection = new TextBlock();
            cardSection.Foreground = BrushFrom("#9A9A9A");
            cardSection.FontFamily = UiFont();
            cardSection.FontSize = 11.5;
            cardSection.TextWrapping = TextWrapping.Wrap;
            cardSection.Margin = new Thickness(0, 6, 0, 0);

            var cardStack = new StackPanel();
            cardStack.Children.Add(titleRow);
            cardStack.Children.Add(cardQuestion);
            cardStack.Children.Add(cardSection);

            card = new Border();
            card.Background = BrushFrom("#F01E1E1E");
            card.CornerRadius = new CornerRadius(8);
            card.Padding = new Thickness(13, 10, 13, 11);
            card.Margin = new Thickness(0, 8, 0, 0);
            card.HorizontalAlignment = HorizontalAlignment.Center;
            // Narrower than NominalWidth, so a long question wraps instead of widening the window
            // beyond the root grid.
            card.MaxWidth = 320;
            card.Visibility = Visibility.Collapsed;
            card.Child = cardStack;
            stack.Children.Add(card);

            win.LayoutUpdated += OnLayoutUpdated;

            BuildDots();
        }

        /// <summary>
        /// Rebuilds from scratch so ReloadConfig can call it again; the old ellipses and their
        /// handlers are dropped with the panel's children.
        /// </summary>
        void BuildDots() {
            dotsPanel.Children.Clear();
            dots.Clear();

            double d = cfg.DotDiameter;
            double g = cfg.DotGap;

            foreach (ColorDef cd in cfg.Colors) {
                var el = new Ellipse();
                el.Width = d;
                el.Height = d;
                // Half the gap on each side gives g between neighbours and g/2 at the outer ends;
                // with d=14 and g=14 the dots sit 28 units apart, centre to centre.
                el.Margin = new Thickness(g / 2, 0, g / 2, 0);   // 间隙 ~ 点径(g≈d)
                // The centre origin makes the hover scale grow the dot around its middle; a
                // RenderTransform does not affect layout, so the neighbours don't shift.
                el.RenderTransformOrigin = new Point(0.5, 0.5);
                el.RenderTransform = new ScaleTransform(1.0, 1.0);
                el.Cursor = Cursors.Hand;
                // Tag carries the ColorDef to the mouse handlers and ToggleCard.
                el.Tag = cd;

                // ParseColor returns opaque grey for empty input, an unsupported length or a
                // non-hex digit.
                Color c = ParseColor(cd.Hex);
                if (cd.Disabled) {
                    // 停用色：描边 + 浅底
                    var fill = new SolidColorBrush(Color.FromArgb(46, c.R, c.G, c.B));
                    fill.Freeze();
                    el.Fill = fill;
                    var stroke = new SolidColorBrush(c);
                    stroke.Freeze();
                    el.Stroke = stroke;
                    el.StrokeThickness = 1.4;
                    el.StrokeDashArray = new DoubleCollection(new double[] { 2.2, 2.2 });
                    el.Opacity = 0.9;
                } else {
                    var fill = new SolidColorBrush(c);
                    fill.Freeze();
                    el.Fill = fill;
                }

                // Only the dots have mouse handlers, so a drag or click can start only on a dot.
                el.MouseEnter += DotEnter;
                el.MouseLeave += DotLeave;
                el.MouseLeftButtonDown += DotDown;
                el.MouseMove += DotMove;
                el.MouseLeftButtonUp += DotUp;

                dotsPanel.Children.Add(el);
                dots.Add(el);
            }
        }

        void OnLayoutUpdated(object sender, EventArgs e) {
            // 不在 LayoutUpdated 里改布局，避免重入放大；几何在 PollTick/SetVisible 里确定性读取
        }

        /// <summary>
        /// ORs WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE into the existing extended style, keeping the
        /// bits WPF already set; a tool window stays out of Alt+Tab, and a no-activate window takes
        /// no focus when clicked.
        /// </summary>
        void OnSourceInitialized(object sender, EventArgs e) {
            hwnd = new WindowInteropHelper(win).Handle;
            IntPtr ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
            long old = ex.ToInt64();
            long bits = Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE;
            Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, new IntPtr(old | bits));
        }

        // ---------------- 交互 ----------------

        void DotEnter(object sender, MouseEventArgs e) {
            // With HoverScale 1.3, a 14-unit dot is drawn at about 18 units; the bubble then shows
            // ShortText, and the window grows to fit it.
            var el = (Ellipse)sender;
            var cd = (ColorDef)el.Tag;
            var st = el.RenderTransform as ScaleTransform;
            if (st != null) { st.ScaleX = cfg.HoverScale; st.ScaleY = cfg.HoverScale; }
            bubbleText.Text = cd.ShortText;
            bubble.Visibility = Visibility.Visible;
        }

        void DotLeave(object sender, MouseEventArgs e) {
            var el = (Ellipse)sender;
            var st = el.RenderTransform as ScaleTransform;
            if (st != null) { st.ScaleX = 1.0; st.ScaleY = 1.0; }
            // Leaving during a drag keeps the bubble open; CloseWhenCursorOutside, which PollTick
            // skips while dragging, collapses it later.
            if (!dragging) bubble.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clicking the dot whose card is already open collapses the card; any other dot fills the
        /// same card with its own values.
        /// </summary>
        void ToggleCard(Ellipse el) {
            var cd = (ColorDef)el.Tag;
            if (card.Visibility == Visibility.Visible && ReferenceEquals(cardColor, cd)) {
                card.Visibility = Visibility.Collapsed;
                cardColor = null;
                return;
            }
            cardColor = cd;
            // Reuses the dot's frozen brush, so a disabled color keeps its pale fill on the card
            // as well.
            cardDot.Fill = el.Fill;
            cardTitle.Text = cd.ShortText;
            cardQuestion.Text = cd.Question;
            // Disabled colors show a fixed note instead of their CardSection.
            cardSection.Text = cd.Disabled ? "停用色：只在下划线通道使用" : "落卡：" + cd.CardSection;
            card.Visibility = Visibility.Visible;
        }

        void HideCard() {
            card.Visibility = Visibility.Collapsed;
            cardColor = null;
        }

        void HideBubble() {
            bubble.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Records the start state and captures the mouse so Move and Up keep arriving on this dot
        /// after the cursor leaves it; Handled stops the press from routing further.
        /// </summary>
        void DotDown(object sender, MouseButtonEventArgs e) {
            if (hwnd == IntPtr.Zero) return;
            var el = (Ellipse)sender;
            dragging = true;
            moved = false;
            dragSource = el;
            // Screen pixels from Win32 avoid converting WPF units when the monitors have different
            // DPI.
            Native.GetCursorPos(out startCursor);
            Native.GetWindowRect(hwnd, out startRect);
            el.CaptureMouse();
            e.Handled = true;
        }

        void DotMove(object sender, MouseEventArgs e) {
            if (!dragging) return;
            POINT pos;
            Native.GetCursorPos(out pos);
            int dx = pos.X - startCursor.X;
            int dy = pos.Y - startCursor.Y;
            // A 4-pixel dead zone: a press that wanders up to 4 px in each axis still counts as a
            // click.
            if (!moved && (Math.Abs(dx) > 4 || Math.Abs(dy) > 4)) moved = true;
            if (moved) {
                // Positions from the start rect plus the total delta, not step by step; SWP_NOSIZE
                // keeps the current size, so the zero width and height are ignored.
                Native.SetWindowPos(hwnd, Native.HWND_TOPMOST,
                    startRect.Left + dx, startRect.Top + dy, 0, 0,
                    Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
            }
        }

        /// <summary>
        /// Always releases capture; a press that moved saves the position, and one that didn't
        /// toggles the card.
        /// </summary>
        void DotUp(object sender, MouseButtonEventArgs e) {
            if (!dragging) return;
            dragging = false;
            var el = (Ellipse)sender;
            el.ReleaseMouseCapture();
            if (moved) {
                SavePosition();
            } else {
                ToggleCard(el);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Stores the offset from the monitor's top-left, divided by its scale, so it can be
        /// reapplied at another DPI: window left 2400 on a monitor starting at 1920 with scale 1.5
        /// saves x=320. The key is the monitor of zoteroHwnd, or of this window while that is zero.
        /// </summary>
        void SavePosition() {
            PosInfo pi = MonitorOf(zoteroHwnd);
            RECT rc;
            Native.GetWindowRect(hwnd, out rc);
            PointD p = new PointD();
            p.x = Math.Round((rc.Left - pi.rc.Left) / pi.scale);
            p.y = Math.Round((rc.Top - pi.rc.Top) / pi.scale);
            cfg.Positions[pi.device] = p;
            SaveConfig();
        }

        void SaveConfig() {
            try {
                // Rewrites the whole file as UTF-8 with a byte order mark; a failed write is only
                // logged, and the in-memory position still applies until exit.
                File.WriteAllText(cfgPath, cfg.ToJson(), new UTF8Encoding(true));
            } catch (Exception ex) { Log(ex); }
        }

        // ---------------- 轮询 ----------------

        void PollTick(object sender, EventArgs e) {
            try {
                // lastPidRefresh starts at MinValue, so the first tick always refreshes.
                if ((DateTime.Now - lastPidRefresh).TotalSeconds >= 2) RefreshZotero();

                IntPtr fg = Native.GetForegroundWindow();
                uint fgPid;
                Native.GetWindowThreadProcessId(fg, out fgPid);

                bool zot = zoteroPids.Contains(fgPid);
                // True when the foreground is this process, e.g. while the tray menu or the strip
                // itself has focus.
                bool ours = (fgPid == myPid) || (fg == hwnd);
                // Only a foreground window of the watched process replaces zoteroHwnd.
                if (zot && fg != IntPtr.Zero) zoteroHwnd = fg;

                // When the option is on, the strip shows if the watched app is in front, stays
                // shown while this process holds the foreground, and --always bypasses the check;
                // when it is off, the strip always shows.
                bool show = cfg.OnlyWhenZoteroForeground
                    ? (alwaysVisible || zot || (ours && visible))
                    : true;
                if (forceHidden) show = false;

                if (show != visible) {
                    LogMsg("visible=" + show + " fgpid=" + fgPid + " zot=" + zot + " ours=" + ours);
                    SetVisible(show);
                }
                // While hidden, the geometry work below is skipped.
                if (!visible) return;

                // 屏幕切换：换屏后应用该屏默认位置（按其 DPI 重算），不残留旧屏尺寸
                PosInfo pi = MonitorOf(zoteroHwnd);
                if (pi.device != currentDevice) {
                    currentDevice = pi.device;
                    if (!dragging) PlaceWindow(pi, false);
                }

                // Re-asserts HWND_TOPMOST every TopmostRefreshMs without moving, sizing or
                // activating.
                if ((DateTime.Now - lastTopmost).TotalMilliseconds > cfg.TopmostRefreshMs) {
                    Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
                        Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
                    lastTopmost = DateTime.Now;
                }

                if (!dragging) CloseWhenCursorOutside();

                // 防回归：拍扁窗口迟滞收敛（get=拍扁）或几何偏离目标（get=右移）时立即重摆
                if (!dragging && visible) {
                    RECT wr;
                    if (Native.GetWindowRect(hwnd, out wr)) {
                        int gw = wr.Right - wr.Left;
                        // More than 1 px off in left, top or width triggers a placement with the
                        // saved position; e.g. a target left of 960 and an actual 963 re-places.
                        if (Math.Abs(wr.Left - targetX) > 1 || Math.Abs(wr.Top - targetY) > 1
                                || Math.Abs(gw - expectedW) > 1) {
                            PlaceWindow(MonitorOf(zoteroHwnd), true);
                        }
                        // 未揭幕且宽度已收敛（或超时）则揭幕
                        if (!revealed) {
                            double age = (DateTime.Now - shownAt).TotalMilliseconds;
                            // Reveals when the width is within 2 px of settledW (510 expected at
                            // scale 1.5, 509 measured), or after 700 ms so the strip shows even if
                            // the width never matches.
                            if (Math.Abs(gw - settledW) <= 2 || age > 700) {
                                revealed = true;
                                win.Opacity = 1.0;
                                LogMsg("revealed w=" + gw + " settled=" + settledW + " age=" + (int)age);
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Log(ex);
            }
        }

        // 鼠标离开浮层就收起泡泡与落卡。
        // 按全局光标相对浮层矩形判定。
        void CloseWhenCursorOutside() {
            if (card.Visibility != Visibility.Visible &&
                bubble.Visibility != Visibility.Visible) return;
            POINT pt;
            if (!Native.GetCursorPos(out pt)) return;
            RECT rc;
            if (!Native.GetWindowRect(hwnd, out rc)) return;
            // 左右上给 2px 容差，下方多留 60px
            bool inside = pt.X >= rc.Left - 2 && pt.X <= rc.Right + 2
                && pt.Y >= rc.Top - 2 && pt.Y <= rc.Bottom + 60;
            if (!inside) {
                HideBubble();
                HideCard();
            }
        }

        /// <summary>
        /// Every process with this name counts, and the last one with a main window supplies
        /// zoteroHwnd; when none has one, the previous handle is kept. An enumeration failure is
        /// logged and may leave the pid list partial or empty.
        /// </summary>
        void RefreshZotero() {
            lastPidRefresh = DateTime.Now;
            zoteroPids.Clear();
            IntPtr best = IntPtr.Zero;
            try {
                foreach (Process p in Process.GetProcessesByName("zotero")) {
                    zoteroPids.Add((uint)p.Id);
                    if (p.MainWindowHandle != IntPtr.Zero) best = p.MainWindowHandle;
                    p.Dispose();
                }
            } catch (Exception ex) { Log(ex); }
            if (best != IntPtr.Zero) zoteroHwnd = best;
        }

        /// <summary>
        /// A repeated value returns at once. Showing collapses the popups, sets Opacity 0 until the
        /// first reveal, measures the content, and places at the saved position; a one-shot 90 ms
        /// timer places it again once layout has settled.
        /// </summary>
        void SetVisible(bool v) {
            if (v == visible) return;
            visible = v;
            if (v) {
                HideBubble();
                HideCard();
                if (!revealed) {
                    win.Opacity = 0.0;        // 离屏透明显示：先量尺寸，别白一闪
                    shownAt = DateTime.Now;
                }
                win.Show();
                // Forces measure and arrange so GetWindowRect in PlaceWindow sees the content
                // size.
                win.UpdateLayout();
                if (firstShow) {
                    firstShow = false;
                    win.Left = -20000;
                    win.Top = -20000;
                }
                PosInfo pi = MonitorOf(zoteroHwnd);
                currentDevice = pi.device;
                PlaceWindow(pi, true);
                lastTopmost = DateTime.Now;
                // 布局收敛后再摆一次
                if (settle == null) {
                    settle = new DispatcherTimer(DispatcherPriority.Background);
                    settle.Interval = TimeSpan.FromMilliseconds(90);
                    settle.Tick += delegate {
                        settle.Stop();
                        if (visible && !dragging) PlaceWindow(MonitorOf(zoteroHwnd), true);
                    };
                }
                settle.Start();
            } else {
                HideBubble();
                HideCard();
                // Hide keeps the HWND, so hwnd stays valid for later shows.
                win.Hide();
            }
        }

        // 复位 LayoutTransform 后量实际宽度，与 340 标称之比偏离监视器 DPI 时记日志
        void ApplyDpiScale(PosInfo pi) {
            rootGrid.LayoutTransform = Transform.Identity;   // 测自然尺寸
            win.UpdateLayout();
            RECT wr;
            if (!Native.GetWindowRect(hwnd, out wr)) return;
            double w = wr.Right - wr.Left;
            double ratio = w / NominalWidth;
            // A measured width of 340 px on a monitor with scale 1.5 gives a ratio of 1.0, off by
            // 0.5, and is logged; 510 px gives 1.5 and logs nothing.
            if (Math.Abs(ratio - pi.scale) > 0.05)
                LogMsg("dpi mismatch dev=" + pi.device + " monitor=" + pi.scale + " wpf=" + ratio + " w=" + w);
        }

        // 摆放：useSaved=true 优先读本机存档（按显示器名）
        void PlaceWindow(PosInfo pi, bool useSaved) {
            if (hwnd == IntPtr.Zero) return;
            ApplyDpiScale(pi);
            win.UpdateLayout();

            RECT rc;
            Native.GetWindowRect(hwnd, out rc);
            int w = rc.Right - rc.Left;
            int h = rc.Bottom - rc.Top;
            int mw = pi.rc.Right - pi.rc.Left;

            int x = 0, y = 0;
            bool posOk = false;
            PointD saved;
            if (useSaved && cfg.Positions.TryGetValue(pi.device, out saved)) {
                // A saved x of 320 at scale 1.5 on a monitor whose left is 1920 gives 1920 + 480 =
                // 2400.
                x = pi.rc.Left + (int)Math.Round(saved.x * pi.scale);
                y = pi.rc.Top + (int)Math.Round(saved.y * pi.scale);
                // 防坑：存档位置按当前 DPI 换算后会溢出屏幕 -> 走默认位
                if (x >= pi.rc.Left && x + w <= pi.rc.Right && y >= pi.rc.Top && y + h <= pi.rc.Bottom)
                    posOk = true;
            }
            if (!posOk) {
                // Default: a monitor spanning 0..1920 and a window width of 510 give x = (1920 -
                // 510) / 2 = 705; OffsetTop 12 at scale 1.5 gives 18 px below the top.
                x = pi.rc.Left + (mw - w) / 2;
                y = pi.rc.Top + (int)Math.Round(cfg.OffsetTop * pi.scale);
            }

            // PollTick compares the live rect against these targets to detect drift.
            targetX = x; targetY = y; expectedW = w;
            settledW = (int)Math.Round(NominalWidth * pi.scale);
            expectedH = h;
            // Only moves; the size always comes from WPF layout.
            Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, x, y, 0, 0,
                Native.SWP_NOACTIVATE | Native.SWP_NOSIZE);
            RECT got;
            Native.GetWindowRect(hwnd, out got);
            LogMsg("place dev=" + pi.device + " mon=" + pi.rc.Left + "," + pi.rc.Top + "," + pi.rc.Right + "," + pi.rc.Bottom
                + " scale=" + pi.scale + " size=" + w + "x" + h + " want=" + x + "," + y
                + " got=" + got.Left + "," + got.Top + "," + got.Right + "," + got.Bottom);
        }

        /// <summary>
        /// Takes the monitor nearest to target, or to this window while target is zero. A failed
        /// GetMonitorInfo falls back to a 1920x1080 rect at the origin and a fixed device name. The
        /// scale is the effective DPI over 96 (144 gives 1.5), or 1.0 if that call fails; a failure
        /// is logged again only when it occurs on a different device from the last one logged.
        /// </summary>
        PosInfo MonitorOf(IntPtr target) {
            PosInfo pi = new PosInfo();
            IntPtr h = Native.MonitorFromWindow(target == IntPtr.Zero ? hwnd : target, Native.MONITOR_DEFAULTTONEAREST);
            MONITORINFOEX mi = new MONITORINFOEX();
            // cbSize must hold the size of the extended struct, or GetMonitorInfo won't fill in
            // szDevice.
            mi.cbSize = Marshal.SizeOf(typeof(MONITORINFOEX));
            if (!Native.GetMonitorInfo(h, ref mi)) {
                mi.rcMonitor.Left = 0; mi.rcMonitor.Top = 0; mi.rcMonitor.Right = 1920; mi.rcMonitor.Bottom = 1080;
                mi.szDevice = "\\\\.\\DISPLAY1";
            }
            pi.rc = mi.rcMonitor;
            // This device name is the key into cfg.Positions.
            pi.device = mi.szDevice ?? "";
            uint dx, dy;
            int hr = Native.GetDpiForMonitor(h, Native.MDT_EFFECTIVE_DPI, out dx, out dy);
            pi.scale = (hr == 0 && dx > 0) ? (dx / 96.0) : 1.0;   // 失败回退 100%
            if (hr != 0 && pi.device != loggedDpiDevice) {
                loggedDpiDevice = pi.device;
                LogMsg("GetDpiForMonitor FAILED hr=" + hr + " dev=" + pi.device + " fallback scale=" + pi.scale);
            }
            return pi;
        }

        // ---------------- 托盘 ----------------

        void BuildTray() {
            try {
                tray = new Forms.NotifyIcon();
                tray.Icon = CreateTrayIcon();
                tray.Text = "Zotero 高亮图例条";
                tray.Visible = true;

                var menu = new Forms.ContextMenuStrip();
                menu.Items.Add("显示图例", null, delegate { forceHidden = false; });
                menu.Items.Add("隐藏图例", null, delegate { forceHidden = true; SetVisible(false); });
                menu.Items.Add(new Forms.ToolStripSeparator());
                menu.Items.Add("重新载入配置", null, delegate { ReloadConfig(); });
                menu.Items.Add("打开配置文件夹", null, delegate { OpenConfigFolder(); });
                menu.Items.Add(new Forms.ToolStripSeparator());
                menu.Items.Add("退出", null, delegate { Shutdown(); });
                tray.ContextMenuStrip = menu;
                tray.DoubleClick += delegate {
                    forceHidden = !forceHidden;
                    if (forceHidden) SetVisible(false);
                };
            } catch (Exception ex) { Log(ex); }
        }

        void OpenConfigFolder() {
            try {
                // /select opens Explorer with colors.json already selected.
                Process.Start("explorer.exe", "/select,\"" + cfgPath + "\"");
            } catch (Exception ex) { Log(ex); }
        }

        /// <summary>
        /// Reloads from disk, rebuilds the dots for the new colors and, if the strip is shown,
        /// places it again at the saved position; the poll interval set in Start is left as it was.
        /// </summary>
        void ReloadConfig() {
            LoadConfigSafe();
            HideBubble();
            HideCard();
            BuildDots();
            if (visible) { win.UpdateLayout(); PlaceWindow(MonitorOf(zoteroHwnd), true); }
        }

        /// <summary>
        /// Draws a light 16x16 disc with eight 5-px dots in two rows of four; e.g. i=5 gives cx = 2
        /// + 1·3 = 5 and cy = 3 + 1·7 = 10. The colors are fixed and don't depend on colors.json.
        /// </summary>
        System.Drawing.Icon CreateTrayIcon() {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(16, 16);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp)) {
                g.Clear(System.Drawing.Color.Transparent);
                System.Drawing.Color[] cs = new System.Drawing.Color[] {
                    System.Drawing.Color.FromArgb(255, 255, 212, 0),
                    System.Drawing.Color.FromArgb(255, 255, 102, 102),
                    System.Drawing.Color.FromArgb(255, 95, 178, 54),
                    System.Drawing.Color.FromArgb(255, 46, 168, 229),
                    System.Drawing.Color.FromArgb(255, 162, 138, 229),
                    System.Drawing.Color.FromArgb(255, 229, 110, 238),
                    System.Drawing.Color.FromArgb(255, 241, 152, 55),
                    System.Drawing.Color.FromArgb(255, 170, 170, 170)
                };
                using (System.Drawing.Brush bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 250, 250, 250)))
                    g.FillEllipse(bg, 0, 0, 16, 16);
                for (int i = 0; i < 8; i++) {
                    int cx = 2 + (i % 4) * 3;
                    int cy = 3 + (i / 4) * 7;
                    using (System.Drawing.Brush b = new System.Drawing.SolidBrush(cs[i]))
                        g.FillEllipse(b, cx, cy, 5, 5);
                }
            }
            IntPtr hIcon = bmp.GetHicon();
            bmp.Dispose();
            return System.Drawing.Icon.FromHandle(hIcon);
        }

        /// <summary>
        /// Each step has its own try, so a failing stop, dispose or close still reaches the
        /// application shutdown; the icon is hidden before disposal so it leaves the notification
        /// area.
        /// </summary>
        void Shutdown() {
            try { poll.Stop(); } catch { }
            try { if (tray != null) { tray.Visible = false; Native.DestroyIcon(tray.Icon.Handle); tray.Dispose(); tray = null; } } catch { }
            try { win.Close(); } catch { }
            Application.Current.Shutdown();
        }

        // ---------------- 工具 ----------------

        static FontFamily UiFont() {
            // A comma-separated family list; WPF tries the families in order for each character.
            return new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
        }

        static SolidColorBrush BrushFrom(string hex) {
            var b = new SolidColorBrush(ParseColor(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Accepts an optional '#' and 3, 4, 6 or 8 hex digits, with alpha first in the 4- and
        /// 8-digit forms; "#F80" expands to FF8800 and gives opaque 255,136,0. Empty input, any
        /// other length or a non-hex digit gives opaque grey 128.
        /// </summary>
        static Color ParseColor(string hex) {
            if (string.IsNullOrEmpty(hex)) return Color.FromArgb(255, 128, 128, 128);
            string s = hex.Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            if (s.Length == 3) s = "" + s[0] + s[0] + s[1] + s[1] + s[2] + s[2];
            if (s.Length == 4) s = "" + s[0] + s[0] + s[1] + s[1] + s[2] + s[2] + s[3] + s[3];
            if (s.Length != 6 && s.Length != 8) return Color.FromArgb(255, 128, 128, 128);
            foreach (char ch in s) if (!Uri.IsHexDigit(ch)) return Color.FromArgb(255, 128, 128, 128);
            byte a = 255; int off = 0;
            if (s.Length == 8) { a = Convert.ToByte(s.Substring(0, 2), 16); off = 2; }
            byte r = Convert.ToByte(s.Substring(off, 2), 16);
            byte g = Convert.ToByte(s.Substring(off + 2, 2), 16);
            byte b = Convert.ToByte(s.Substring(off + 4, 2), 16);
            return Color.FromArgb(a, r, g, b);
        }

        static void Log(Exception ex) {
            LogMsg("EX " + ex.ToString());
        }

        /// <summary>
        /// Appends a timestamped line to ZoteroLegend.log in the temp folder; every I/O error is
        /// swallowed, so logging never throws into the caller.
        /// </summary>
        static void LogMsg(string m) {
            try {
                string p = Path.Combine(Path.GetTempPath(), "ZoteroLegend.log");
                File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + m + Environment.NewLine, Encoding.UTF8);
            } catch { }
        }
    }
}
