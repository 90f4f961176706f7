/*
 * Drives the calculator's main window. On load it restores or places the window and fits it to the
 * monitor. A window-procedure hook keeps the design aspect ratio while the window is resized and
 * blocks moves while it is pinned. On a normal close it saves the bounds, the pin state and a
 * start counter. Presses on the four input grids are captured and their path is recorded in track;
 * on release they become a gesture that the view model's command mapper acts on, and a two-second
 * timer handles long presses. A Mode value picks the overlay shown (the macro button grid, the
 * Yes/No message panel, or neither), clipboard MathML text goes to the view model, and the formula
 * list and function selector windows slide out from the main window's left edge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.VisualBasic.FileIO;
using System.Security.Cryptography;
using System.Management;
using System.Windows.Shapes;
using System.Linq;

namespace SikiRaku
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Same layout as the Win32 RECT: four ints in sequential order. This lets WndHookProc read
        /// and write the sizing rectangle that lParam points to with Marshal.
        /// </summary>
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
        /// <summary>
        /// Has the (object, EventArgs) shape of Storyboard.Completed, so AnimationNextFormula_1 can
        /// attach a caller's handler through ptr.Invoke.
        /// </summary>
        public delegate void CompletedEvent(object sender, EventArgs e);
        /// <summary>
        /// ModeChaged shows the macro grid for Macro, the message panel for Message and neither
        /// overlay for Calc; the mouse-up handlers switch Macro back to Calc.
        /// </summary>
        public enum Mode
        {
            Macro,
            Calc,
            Message
        }
 
        MainWindow_vm _vm;
        FormulaList _fl;
        FunctionSelector _funcSel;
        /// <summary>
        /// Window size as laid out in XAML, taken before saved bounds are applied. Its width/height
        /// ratio drives resizing and height fitting, its extent bounds where a press counts, and
        /// its height is the base of the selector's RenderScale.
        /// </summary>
        private Size _mwOrgSize;
        /// <summary>
        /// Rows read from Unit.csv, each an ArrayList of strings with the button label in column 0
        /// and the inserted text in column 1. Null until Macro mode is first entered.
        /// </summary>
        ArrayList macros;
        /// <summary>
        /// True only when the last press fell inside the design extent; _MouseLeftButtonUp ignores
        /// a release whose press was not accepted.
        /// </summary>
        bool isIn;
        /// <summary>
        /// Callback stored by SetMessage and called with Yes or No when the message panel is
        /// tapped.
        /// </summary>
        MainWindow_vm.AftMsg _aftMsg;
        /// <summary>
        /// Points recorded by BaseGrid_MouseMove between a press and its release, passed with the
        /// start and end points to the gesture reader.
        /// </summary>
        List<Point> track;
        bool isDraging;
        /// <summary>
        /// A new timer is made for each accepted press; it fires LongPressEvent after two seconds
        /// unless the release stops it first.
        /// </summary>
        DispatcherTimer longPressTimer;
        UIElement uieLongPressed;
        /// <summary>
        /// Union of the back counter and its label (and of the forward counter and its label) in
        /// BaseGrid coordinates, refreshed by GetKeyPos when DisplayGrid is long-pressed.
        /// </summary>
        public Rect rect_BackFormula;
        public Rect rect_ForwardFormula;
        /// <summary>
        /// Vertical offsets for the formula slide, set together by AnimationNextFormula_1: a1ToPos
        /// is where the old formula slides out to, a2ToPos where the next one slides in from.
        /// </summary>
        private int a1ToPos;
        private int a2ToPos;
        //-------------------------------------------------------------------

        const int WM_SIZING = 0x0214;
        /// <summary>
        /// WMSZ_ codes arrive in wParam of WM_SIZING and tell which edge or corner is being
        /// dragged.
        /// </summary>
        const int WMSZ_LEFT = 1; // 左
        const int WMSZ_RIGHT = 2; // 右
        const int WMSZ_TOP = 3; // 上
        const int WMSZ_TOPLEFT = 4; // 左上
        const int WMSZ_TOPRIGHT = 5; // 右上
        const int WMSZ_BOTTOM = 6; // 下
        const int WMSZ_BOTTOMLEFT = 7; // 左下
        const int WMSZ_BOTTOMRIGHT = 8; // 右下

        /// <summary>
        /// WndHookProc swallows WM_SYSCOMMAND with SC_MOVE while pinned. The low four bits of
        /// wParam are used by the system, so SC_MASK clears them before the compare.
        /// </summary>
        const int WM_SYSCOMMAND = 0x112;
        const int SC_MOVE = 0xF010;
        const int SC_MASK = 0xFFF0;
        //-------------------------------------------------------------------

        public MainWindow()
        {
            InitializeComponent();

            _vm = new MainWindow_vm(this);

            // Each change in undo or redo availability recolors the undo and redo controls through
            // UiChageByUndoBuf.
            _vm.undoBuf.CanUndoChange += (sender, e) => UiChageByUndoBuf();
            _vm.undoBuf.CanRedoChange += (sender, e) => UiChageByUndoBuf();

            // Captured before Window_Loaded replaces Width and Height with saved bounds, so this
            // stays the XAML design size.
            _mwOrgSize.Height = this.Height;
            _mwOrgSize.Width = this.Width;
            _vm.orgTitle = TextBlock_Title.Text;
        }
        //-------------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
       {
            // Keys are read when loading finishes, so they must be held down while the program
            // starts.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
            {
                _vm.licTest = true; //ライセンスが残り０になってもテスト運転可能
            }
            _vm.LoadSettings_vm();

            // Left Ctrl at start, or a Counter still at zero (Window_Closing increments it on each
            // normal close), gives the default top-right placement and an unpinned window instead
            // of the saved bounds.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Properties.Settings.Default.Counter == 0)
            {
                System.Drawing.Rectangle rc = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea; 
                int scW = rc.Width;
                // M11 is device pixels per DIP horizontally, so dividing the work-area pixel width
                // gives DIPs. At 150% scaling a 1920-pixel area is 1280 DIPs, and a 360-wide
                // window gets Left = 1280 - 360 - 10 = 910, with Top at 12.
                Matrix matrix = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
                double dx = matrix.M11;
                Top = 12;
                Left = scW / dx - Width - 10;
                _vm.startWithCtrl = true;
                _vm.Pined = false;
            }
            else
            {
                // Bounds is a struct kept in settings; each read gives the Top, Left, Width and
                // Height saved at the last normal close.
                System.Drawing.Rectangle b = Properties.Settings.Default.Bounds;
                Top = b.Top;
                b = Properties.Settings.Default.Bounds;
                Left = b.Left;
                b = Properties.Settings.Default.Bounds;
                Width = b.Width;
                b = Properties.Settings.Default.Bounds;
                Height = b.Height;

                _vm.Pined = Properties.Settings.Default.pined;
            }

            // The height check uses the monitor nearest the placed window, not the primary screen.
            IntPtr monitor = NativeMethods.MonitorFromWindow(new WindowInteropHelper(this).Handle, NativeMethods.MonitorOptions.MONITOR_DEFAULTTONEAREST);

            uint dpiX;
            uint dpiY;
            NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MonitorDpiType.MDT_EFFECTIVE_DPI, out dpiX, out dpiY);

            // 96 DPI is the 100% baseline, so oldYScale turns DIPs into physical pixels; for
            // example, 144 DPI gives 1.5.
            double oldYScale = dpiY / 96.0;

            int height = (int)Math.Round(Height * oldYScale);

            MONITORINFO mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            NativeMethods.GetMonitorInfo(monitor, ref mi);

            // rcWork.bottom is the bottom coordinate of the monitor's work area in pixels. It is
            // compared with the window height converted to pixels.
            int workAreaOfScreenBottom = mi.rcWork.bottom;

            // A window too tall for the work area shrinks to fit while keeping the design ratio
            // and its right edge. With scale 1.5, bottom 1040 and design 360x640: Height_S = 1040
            // / 1.5 - 12 ≈ 681.3, Width_S ≈ 383.3, and Left moves right by the width lost.
            if ( height > workAreaOfScreenBottom)
            {
                double ratio = _mwOrgSize.Width / _mwOrgSize.Height;
                double Height_S = workAreaOfScreenBottom / oldYScale - 12;
                double Width_S = Height_S * ratio;
                double Left_S = Left + (Width - Width_S);
                Height = Height_S;
                Width = Width_S;
                Left = Left_S;
            }

            // ソースを取得
            _vm.source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);

            // ソースからフックを登録
            _vm.source.AddHook(new HwndSourceHook(WndProc));

            // クリップボードビューアに登録する
            NativeMethods.AddClipboardFormatListener(_vm.source.Handle);

            _vm.mode = Mode.Calc;
           
            // The formula list and function selector are separate windows created here; the switch
            // methods below show, hide and place these same instances.
            _fl = new FormulaList(this, _vm, _vm.startWithCtrl);
            _fl.ShowInTaskbar = false;
            _funcSel = new FunctionSelector(this, _vm);
            _funcSel.ShowInTaskbar = false;

            // 長押しイベントを制御する
            Stylus.SetIsPressAndHoldEnabled(du, false);
            // du is initialized and cleared before MvvmLinkAfterLoad hands it, with both tool
            // windows, to the view model.
            du.InitializeDU(this, _vm);
            du.Clear();
            _vm.MvvmLinkAfterLoad(_fl, du, _funcSel);
        }
        //-------------------------------------------------------------------

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Uses the same handle that Window_Loaded registered, ending clipboard notifications
            // for this window.
            NativeMethods.RemoveClipboardFormatListener(_vm.source.Handle);
            // Owned windows close with this one in every state, so the program ends.
            _fl.Owner = this;
            _funcSel.Owner = this;
            // Nothing is saved when closing while minimized or maximized, and the start counter is
            // not advanced then either.
            if (this.WindowState == WindowState.Normal)
            {
                // Negative coordinates are clamped to 0, so the next start is not placed above or
                // left of the screen origin.
                if (Top < 0)
                {
                    Top = 0;
                }

                if (Left < 0)
                {
                    Left = 0;
                }
                Properties.Settings.Default.Bounds = new System.Drawing.Rectangle((int)Left, (int)Top, (int)this.Width, (int)this.Height);


                Properties.Settings.Default.pined = _vm.Pined;
                // List bounds are kept only while the list is shown and not minimized; otherwise
                // the bounds saved earlier stay.
                if (_fl.Visibility == Visibility.Visible && _fl.WindowState == WindowState.Normal)
                {
                    Properties.Settings.Default.fListBounds = new System.Drawing.Rectangle((int)_fl.Left, (int)_fl.Top, (int)_fl.Width, (int)_fl.Height);
                }
                // The counts exist only once the selector has been shown and loaded them.
                if (_funcSel.FrequencyOfFunctions != null)
                {
                    Properties.Settings.Default.FrequencyOfFunctions = _funcSel.FrequencyOfFunctions;
                }

                // Counter counts normal closes; Window_Loaded treats zero as a first start.
                int cnt = Properties.Settings.Default.Counter;
                cnt++;
                Properties.Settings.Default.Counter = cnt;
                Properties.Settings.Default.Save();
            }

        }
        //-------------------------------------------------------------------

        public void PinedChaged()
        {
            // Pinned drops the resize border by allowing only minimize, and WndHookProc blocks
            // moves while Pined is true; the button is dimmed when unpinned.
            if (_vm.Pined)
            {
                Btn_Pined.Opacity = 1.0;
                this.ResizeMode = ResizeMode.CanMinimize;
            }
            else
            {
                Btn_Pined.Opacity = 0.5;
                this.ResizeMode = ResizeMode.CanResize;
            }
        }
        //-------------------------------------------------------------------
        private void Btn_Pined_Click(object sender, RoutedEventArgs e)
        {
            // Only the flag is flipped here; the button look and resize mode are applied in
            // PinedChaged.
            _vm.Pined = !_vm.Pined;
        }
        //-------------------------------------------------------------------
        private void TitleGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no title bar; DragMove sends SC_MOVE, which WndHookProc holds back
            // while the window is pinned.
            this.DragMove();
        }
        //-------------------------------------------------------------------
        private void Btn_Minimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;

        }
        //-------------------------------------------------------------------
        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        //-------------------------------------------------------------------
        public void ModeChaged()
        {
            // Three separate checks, of which exactly one matches because mode holds one value.
            if (_vm.mode == Mode.Macro)
            {
                // Macro buttons are built on the first entry to Macro mode and reused afterwards.
                if (this.macros == null)
                {
                    LayoutMacro();
                }
                this.MacroGrid.Visibility = Visibility.Visible;
                this.MacroRect.Visibility = Visibility.Visible;
                this.MsgGrid.Visibility = Visibility.Hidden;

                //スライドアップ                
                var margin = MacroGrid.Margin;
                // The grid and its backing rectangle slide up from a top margin equal to the
                // window height to their laid-out margins over 0.22 s, in one storyboard so they
                // move together.
                var from = new Thickness(margin.Left, this.ActualHeight, margin.Right, margin.Bottom);
                var to = margin;
                var sb = new Storyboard();
                var ta = new ThicknessAnimation();
                Storyboard.SetTarget(ta, MacroGrid);
                Storyboard.SetTargetProperty(ta, new PropertyPath("Margin"));
                ta.From = from;
                ta.To = to;
                ta.Duration = TimeSpan.FromSeconds(0.22);
                sb.Children.Add(ta);

                var marginR = MacroRect.Margin;
                var fromR = new Thickness(marginR.Left, this.ActualHeight, marginR.Right, marginR.Bottom);
                var toR = marginR;
                var taR = new ThicknessAnimation();
                Storyboard.SetTarget(taR, MacroRect);
                Storyboard.SetTargetProperty(taR, new PropertyPath("Margin"));
                taR.From = fromR;
                taR.To = toR;
                taR.Duration = TimeSpan.FromSeconds(0.22);
                sb.Children.Add(taR);

                sb.Begin();
            }
            if  (_vm.mode == Mode.Calc)
            {
                this.MacroGrid.Visibility = Visibility.Hidden;
                this.MacroRect.Visibility = Visibility.Hidden;
                this.MsgGrid.Visibility = Visibility.Hidden;
            }
            if (_vm.mode == Mode.Message)
            {
                this.MacroGrid.Visibility = Visibility.Hidden;
                this.MacroRect.Visibility = Visibility.Hidden;
                this.MsgGrid.Visibility = Visibility.Visible;
            }
        }
        //-------------------------------------------------------------------

        private void LayoutMacro()
        {
            // Count is taken as a double, so the division below is not integer division.
            this.macros = _vm.LoadCSV_vm("Unit.csv");

            double cnt = this.macros.Count;
            MacroGrid.Columns = 3;
            double doubleResult = cnt / MacroGrid.Columns;
            // Rows round up so a partial last row still gets space: 7 macros over 3 columns gives
            // 2.33, so 3 rows with one button in the last row.
            MacroGrid.Rows = (int)Math.Ceiling(doubleResult);

            for (int i = 0; i < cnt; i++)
            {
                // Buttons get no click handler; MacroGrid_PreviewMouseLeftButtonUp finds the
                // pressed cell from the pointer position.
                var btn = new Button();
                var values = (string[])((ArrayList)macros[i]).ToArray(typeof(string));
                btn.Content = values[0];
                btn.Foreground = System.Windows.Media.Brushes.White;
                btn.FontSize = 22;
                // Button size is the grid's set Width and Height, less 12 and 24 units, divided by
                // columns and rows.
                btn.Width = (MacroGrid.Width - 12.0) / MacroGrid.Columns;
                btn.Height = (MacroGrid.Height - 24.0) / MacroGrid.Rows;
                btn.Background = new SolidColorBrush(Color.FromArgb(255, 79, 79, 79));
                MacroGrid.Children.Add(btn);
            }
        }
        //-------------------------------------------------------------------
        private void Preview_TopGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the tunnelling preview event handled stops it from reaching TopGrid's
            // children, so this window alone handles presses there.
            e.Handled = true;
            // Only events whose device type name is the Win32 mouse device are processed; a press
            // from anything else is swallowed with no effect.
            if (e.Device.ToString() == "System.Windows.Input.Win32MouseDevice")
            {
                Point point = e.GetPosition(this.BaseGrid);
                // Every grid reports positions in BaseGrid coordinates, so GetKeyPos and the
                // gesture reader share one coordinate space.
                this._MouseLeftButtonDown(point, TopGrid);
            }
        }

        private void Preview_TopGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Outside Calc mode a release only drops the capture and, in Macro mode, closes the
            // macro overlay; in Message mode the answer comes only from
            // MsgGrid_PreviewMouseLeftButtonUp.
            if (_vm.mode != Mode.Calc)
            {
                Mouse.Capture(null);
                if (_vm.mode == Mode.Macro)
                {
                    this._vm.mode = Mode.Calc;
                }
            }
            else
            {
                if (e.Device.ToString() == "System.Windows.Input.Win32MouseDevice")
                {
                    Point point = e.GetPosition(this.BaseGrid);
                    this._MouseLeftButtonUp(point, TopGrid);
                }
            }
        }
        //-------------------------------------------------------------------

        private void DisplayGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same press handling as TopGrid; the grid passed on decides how GetKeyPos reads the
            // row.
            e.Handled = true;
            if (e.Device.ToString() == "System.Windows.Input.Win32MouseDevice")
            {
                Point point = e.GetPosition(this.BaseGrid);
                this._MouseLeftButtonDown(point, DisplayGrid);
            }
        }

        private void DisplayGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Same release rules as Preview_TopGrid_MouseLeftButtonUp, with DisplayGrid passed to
            // the command mapper.
            if (_vm.mode != Mode.Calc)
            {
                Mouse.Capture(null);
                if (_vm.mode == Mode.Macro)
                {
                    this._vm.mode = Mode.Calc;
                }
            }
            else
            {
                if (e.Device.ToString() == "System.Windows.Input.Win32MouseDevice")
                {
                    Point point = e.GetPosition(this.BaseGrid);
                    this._MouseLeftButtonUp(point, DisplayGrid);
                }
            }
        }
        //-------------------------------------------------------------------

        private void Preview_TenKeyGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same press handling, with TenKeyGrid as the pressed grid.
            e.Handled = true;
            if (e.Device.ToString() == "System.Windows.Input.Win32MouseDevice")
            {
                Point point = e.GetPosition(this.BaseGrid);
                this._MouseLeftButtonDown(point, TenKeyGrid);
            }
        }

        private void Preview_TenKeyGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Same release rules, with TenKeyGrid passed to the command mapper.
            if (_vm.mode != Mode.Calc)
            {
                Mouse.Capture(null);
                if (_vm.mode == Mode.Macro)
                {
                    this._vm.mode = Mode.Calc;
                }
            }
            else
            {
                if (e.Device.ToString() == "System.Windows.Input.Win32MouseDevice")
                {
                    Point point = e.GetPosition(this.BaseGrid);
                    this._MouseLeftButtonUp(point, TenKeyGrid);
                }
            }
        }
        //-------------------------------------------------------------------

        private void Preview_BottomGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same press handling, with BottomGrid as the pressed grid.
            e.Handled = true;
            if (e.Device.ToString() == "System.Windows.Input.Win32MouseDevice")
            {
                Point point = e.GetPosition(this.BaseGrid);
                this._MouseLeftButtonDown(point, BottomGrid);
            }
        }

        private void Preview_BottomGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Same release rules, with BottomGrid passed to the command mapper.
            if (_vm.mode != Mode.Calc)
            {
                Mouse.Capture(null);
                if (_vm.mode == Mode.Macro)
                {
                    this._vm.mode = Mode.Calc;
                }
            }
            else
            {
                if (e.Device.ToString() == "System.Windows.Input.Win32MouseDevice")
                {
                    Point point = e.GetPosition(this.BaseGrid);
                    this._MouseLeftButtonUp(point, BottomGrid);
                }
            }
        }
        //-------------------------------------------------------------------

        private void MacroGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (e.Device.ToString() == "System.Windows.Input.Win32MouseDevice")
            {
                // The cell index is column plus row times Columns, from the grid's actual cell
                // size. A 330x300 grid with 3x3 cells of 110x100 and a point at (250, 130) gives
                // column 2, row 1, nth = 5.
                Point point = e.GetPosition(this.MacroGrid);

                int x1 = (int)(point.X / (this.MacroGrid.ActualWidth / this.MacroGrid.Columns));
                int y1 = (int)(point.Y / (this.MacroGrid.ActualHeight / this.MacroGrid.Rows));
                int nth = x1 + y1 * this.MacroGrid.Columns;
                // A release over an empty cell in the last row does nothing and leaves Macro mode
                // on.
                if (nth > this.macros.Count - 1)
                {
                    return;
                }
                // Column 1 of the chosen row is the text handed to InputFromMacro.
                var value = ((string[])((ArrayList)macros[nth]).ToArray(typeof(string)))[1];
                
                _vm.cm.InputFromMacro(value);
                this._vm.mode = Mode.Calc;

            }
        }
        //-------------------------------------------------------------------

        private void MsgGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (e.Device.ToString() == "System.Windows.Input.Win32MouseDevice")
            {
                // Taps in the top 120 units of MsgBackground (the text area) are ignored.
                Point point = e.GetPosition(this.MsgBackground);

                if (point.Y <= 120.0) return;

                MessageBoxResult r;
                // The left half answers Yes and the right half No. SetMessage must have run first
                // so that _aftMsg holds a callback; afterwards the panel closes by returning to
                // Calc.
                if (point.X < this.MsgBackground.Width / 2.0)
                {
                    r = MessageBoxResult.Yes;
                    _aftMsg(r);
                }
                else
                {
                    r = MessageBoxResult.No;
                    _aftMsg(r);
                }
                this._vm.mode = Mode.Calc;
            }
        }
        //-------------------------------------------------------------------

        public void SetMessage(List<MessageContnt>  contents, MainWindow_vm.AftMsg aftMsg, string strYes, string strNo)
        {
            // Each call replaces any earlier message in TextGrid.
            this.TextGrid.Children.Clear();
            StackPanel sp = new StackPanel()
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Width = 244.0 + 20.0,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0)
            };

            foreach (var content in contents)
            {
                // One borderless, read-only TextBox per line. Its Height is the content's
                // LineSpacing, so line spacing comes from the content, not from measuring the
                // text.
                TextBox text = new TextBox
                {
                    Height = content.LineSpacing,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 67, 71, 79)),
                    Background = null,
                    BorderBrush = null,
                    IsReadOnly = true,
                    Text = content.Text,
                    FontSize = content.FontSize,
                    HorizontalContentAlignment = content.TextAlignment,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                sp.Children.Add(text);
            }
            this.TextGrid.Children.Add(sp);
            this._aftMsg = aftMsg;
            TextYes.Text = strYes;
            TextNo.Text = strNo;
        }
        //-------------------------------------------------------------------

        private void BaseGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // isDraging is set by an accepted press and cleared at each release, so points are
            // recorded for one stroke only.
            if (isDraging == true)
            {
                Point point = e.GetPosition(BaseGrid);
                track.Add(point);
            }
        }
        //-------------------------------------------------------------------

        private void _MouseLeftButtonDown(Point p, UIElement uie)
        {
            // A press counts only strictly inside the design extent. Otherwise capture is released
            // and isIn cleared, so the matching release is ignored.
            if (0 < p.X && p.X < this._mwOrgSize.Width && 0 < p.Y && p.Y < this._mwOrgSize.Height)
            {
                // Capturing makes the release come back to this grid even if the pointer has left
                // it.
                uie.CaptureMouse();
                longPressTimer = new DispatcherTimer(DispatcherPriority.Normal);
                longPressTimer.Interval = new System.TimeSpan(0, 0, 2);
                longPressTimer.Tick += new System.EventHandler(LongPressEvent);
                longPressTimer.Start();
                uieLongPressed = uie;

                isIn = true;
                // The start point goes to the view model's line and track starts empty for this
                // stroke.
                _vm.dLine.SP = p;
                track = new List<Point>();
                isDraging = true;
            }else { 
                uie.ReleaseMouseCapture();
                isIn = false;
            }
        }
        //-------------------------------------------------------------------

        private void _MouseLeftButtonUp(Point p, Grid g)
        {
            // Cleared before the isIn check, so recording stops even after a press that was not
            // accepted.
            isDraging = false;
            if (!isIn) return;
            Mouse.Capture(null);
            _vm.dLine.EP = p;
            // Stopping the timer here keeps a release before two seconds from also firing
            // LongPressEvent. A release after it has fired still maps a command.
            longPressTimer.Stop();
            longPressTimer.Interval = new System.TimeSpan(0, 0, 0);
            // The gesture is read from start, end and recorded track; CommandMapping receives it
            // with the start point and the pressed grid.
            string gesture = _vm.gst.GetGesture(_vm.dLine.SP, _vm.dLine.EP, track);
            _vm.cm.CommandMapping(_vm.dLine.SP, gesture, g);
        }
        //-------------------------------------------------------------------

        private void LongPressEvent(object sender, EventArgs e)
        {
            // Stopped at once so a long press fires a single time per press.
            longPressTimer.Stop();
            longPressTimer.Interval = new System.TimeSpan(0, 0, 0);

            // The returned position is unused here; for DisplayGrid the call refreshes
            // rect_BackFormula and rect_ForwardFormula. The cast holds because every press handler
            // passes a Grid.
            GetKeyPos(_vm.dLine.SP, (Grid)uieLongPressed);
        }
        //-------------------------------------------------------------------

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            _vm.cm.Window_KeyUp(e);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            _vm.cm.Window_PreviewKeyDown(e);
        }
        //-------------------------------------------------------------------

        public int[] GetKeyPos(Point p, Grid g)
        {
            // 横方向
            int x = (int)((p.X) / (BaseGrid.ActualWidth / 4));

            int y;
            // x is one of four equal columns across BaseGrid: with a width of 360, each column is
            // 90, so X = 200 gives 2. y is numbered per grid, so rows of different grids never
            // share a value.
            if (g.Name == "TopGrid")
            {
                y = 0;
            }
            else if (g.Name == "DisplayGrid")
            {
                // DisplayGrid reports a fixed column 0 and row 100 wherever it was pressed.
                x = 0;
                y = 100;

                rect_BackFormula = getBoundingBox(CntBack, Label_Back);
                rect_ForwardFormula = getBoundingBox(CntForward, Label_Forward);
            }
            else if (g.Name == "TenKeyGrid")
            {
                // The grid's top within BaseGrid is subtracted and its height split into 5 rows
                // numbered 1 to 5. With top 150, height 250 and p.Y 260: (260 - 150) / 50 = 2.2,
                // truncated to 2, giving row 3.
                double ownDepY = g.TranslatePoint(new Point(0, 0), BaseGrid).Y;
                y = (int)((p.Y - ownDepY) / (TenKeyGrid.ActualHeight / 5)) + 1;
            }
            else if (g.Name == "BottomGrid")
            {
                // BottomGrid is split the same way into 3 rows numbered 6 to 8, continuing after
                // the ten-key rows.
                double ownDepY = g.TranslatePoint(new Point(0, 0), BaseGrid).Y;
                y = (int)((p.Y - ownDepY) / (BottomGrid.ActualHeight / 3)) + 6;
            }
            else
            {
                // Any other grid gets row 999.
                y = 999;
            }

            return (new int[] { x, y });
        }
        //-------------------------------------------------------------------

        private Rect getBoundingBox(UIElement ui1, UIElement ui2)
        {
            // Smallest rectangle holding both elements in BaseGrid coordinates: the nearer origin
            // on each axis and the farther far edge. Elements at (10,20) sized 30x10 and at
            // (50,15) sized 20x20 give (10,15) sized 60x20.
            Rect br = new Rect();

            var sz_1 = ui1.RenderSize;
            var p_1 = ui1.TranslatePoint(new Point(0, 0), BaseGrid);
            var sz_2 = ui2.RenderSize;
            var p_2 = ui2.TranslatePoint(new Point(0, 0), BaseGrid);

            br.Location = new Point(getSmaller(p_1.X, p_2.X), getSmaller(p_1.Y, p_2.Y));
            br.Size = new Size(getLarger(p_1.X + sz_1.Width - br.X, p_2.X + sz_2.Width - br.X), getLarger(p_1.Y + sz_1.Height - br.Y, p_2.Y + sz_2.Height - br.Y));
            return br;
        }
        //-------------------------------------------------------------------

        private double getSmaller(double a, double b)
        {
            if (a < b) return a;
            else return b;
        }
        //-------------------------------------------------------------------

        private double getLarger(double a, double b)
        {
            if (a > b) return a;
            else return b;
        }
        //-------------------------------------------------------------------

        private void UiChageByUndoBuf()
        {

            // Undo is white when available and dim otherwise; the redo label uses the same blue as
            // the active formula labels below.
            if (_vm.undoBuf.CanUndo == true)
            {
                this.Btn_Undo.Foreground = Brushes.White;
            }
            else
            {
                this.Btn_Undo.Foreground = new SolidColorBrush(Color.FromArgb(220, 60, 60, 60));
            }

            if (_vm.undoBuf.CanRedo == true)
            {
                this.Label_Redo.Foreground = new SolidColorBrush(Color.FromArgb(255, 127, 167, 238));
            }
            else
            {
                this.Label_Redo.Foreground = new SolidColorBrush(Color.FromArgb(220, 60, 60, 60));
            }
        }
        //-------------------------------------------------------------------

        public void UiChageByFormulaChange()
        {
            // back counts formulas before the active index, forward those after it: 5 formulas
            // with index 1 give back 1 and forward 3.
            int back = _vm.ActiveFormula;
            int forward = _vm.formulas.Count - _vm.ActiveFormula - 1;

            // With nothing behind, the count is blanked and the back and insert labels dim
            // together; Label_Insert always follows the back state.
            if (back > 0)
            {
                CntBack.Content = back;
                Label_Back.Foreground = new SolidColorBrush(Color.FromArgb(255, 127, 167, 238));
                Label_Insert.Foreground = new SolidColorBrush(Color.FromArgb(255, 127, 167, 238));
            }
            else
            {
                CntBack.Content = "";
                Label_Back.Foreground = new SolidColorBrush(Color.FromArgb(60, 60, 60, 60));
                Label_Insert.Foreground = new SolidColorBrush(Color.FromArgb(120, 60, 60, 60));
            }

            // The forward count and label follow the same rule for formulas after the active one.
            if (forward > 0)
            {
                CntForward.Content = forward;
                Label_Forward.Foreground = new SolidColorBrush(Color.FromArgb(255, 127, 167, 238));
            }
            else
            {
                CntForward.Content = "";
                Label_Forward.Foreground = new SolidColorBrush(Color.FromArgb(60, 60, 60, 60));
            }
        }
        //-------------------------------------------------------------------

        private IntPtr WndHookProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // lParam points to the proposed window rectangle in screen pixels, and whatever is
            // written back there is the size the system uses.
            if (msg == WM_SIZING)
            {
                MainWindow.RECT r = (MainWindow.RECT)Marshal.PtrToStructure(lParam, typeof(MainWindow.RECT));

                //現在のウィンドウ幅と高さ
                int width = r.right - r.left; //width
                int height = r.bottom - r.top; //height

                // The design ratio is enforced, so the window can scale but never change shape.
                double ratio = _mwOrgSize.Width / _mwOrgSize.Height;

                int h;
                int w;
                // h is the width the current height needs minus the current width, and w the
                // height the current width needs minus the current height, each rounded. With
                // ratio 0.5625 and 360x700: h = 394 - 360 = 34, w = 640 - 700 = -60.
                h = (int)((height * ratio) + 0.5) - width;
                w = (int)((width / ratio) + 0.5) - height;
                switch (wParam.ToInt32())
                {
                    // Dragging the top or bottom edge keeps the height and moves the right edge by
                    // h, so 360x700 becomes 394x700.
                    case WMSZ_TOP:    //上
                    case WMSZ_BOTTOM: //下
                        r.right += h;
                        break;
                    // Dragging the left or right edge keeps the width and moves the bottom edge by
                    // w.
                    case WMSZ_LEFT:  //左
                    case WMSZ_RIGHT: //右
                        r.bottom += w;
                        break;
                    // At a corner, h > 0 means the window is too narrow for its height, so the
                    // width changes on the dragged side; otherwise the height changes by w. With
                    // 400x640: h = -40, w = 71, so a bottom-right drag gives 400x711.
                    case WMSZ_TOPLEFT: //左上
                        if (h > 0)
                        {
                            r.left -= h;
                        }
                        else
                        {
                            r.top -= w;
                        }
                        break;
                    case WMSZ_TOPRIGHT: //右上
                        if (h > 0)
                        {
                            r.right += h;
                        }
                        else
                        {
                            r.top -= w;
                        }
                        break;
                    case WMSZ_BOTTOMLEFT: //左下
                        if (h > 0)
                        {
                            r.left -= h;
                        }
                        else
                        {
                            r.bottom += w;
                        }
                        break;
                    case WMSZ_BOTTOMRIGHT: //右下
                        if (h > 0)
                        {
                            r.right += h;
                        }
                        else
                        {
                            r.bottom += w;
                        }
                        break;
                }
                // Writes the adjusted rectangle back into the message's memory; false because RECT
                // holds nothing to free first.
                System.Runtime.InteropServices.Marshal.StructureToPtr(r, lParam, false);
            }
            // While pinned, both DragMove and the system move are swallowed by marking the message
            // handled.
            if (_vm.Pined && msg== WM_SYSCOMMAND && (wParam.ToInt32() & SC_MASK)== SC_MOVE)
            {
                handled = true;
            }
            // Always returns zero; only handled decides whether WPF passes the message on.
            return IntPtr.Zero;
        }

        public void AnimationNextFormula_1(bool next, CompletedEvent ptr)
        {
            // For next, the old formula slides up 50 and fades while the new one comes in from 50
            // below; for previous, the directions are mirrored.
            if (next)
            {
                this.a1ToPos = -50;
                this.a2ToPos = 50;
            }
            else
            {
                this.a1ToPos = 50;
                this.a2ToPos = -50;
            }

            var sb = new Storyboard();
            var ta = new ThicknessAnimation();
            // No From is set, so the slide starts from the current margin.
            Storyboard.SetTarget(ta, this.du.f);
            Storyboard.SetTargetProperty(ta, new PropertyPath("Margin"));
            ta.To = new Thickness(0, this.a1ToPos, 0, 0);
            ta.Duration = TimeSpan.FromSeconds(0.15);
            sb.Children.Add(ta);

            var da = new DoubleAnimation();
            Storyboard.SetTarget(da, du.f);
            Storyboard.SetTargetProperty(da, new PropertyPath("Opacity"));
            da.To = 0;
            da.Duration = TimeSpan.FromSeconds(0.15);
            sb.Children.Add(da);
            // ptr runs when the fade-out ends. NextFormulaByFormulaIndex,
            // PrevFormulaByFormulaIndex and NextFormulaIsCopy have this signature and end by
            // calling AnimationNextFormula_2.
            sb.Completed += ptr.Invoke;
            sb.Begin();
        }

        private void AnimationNextFormula_2()
        {
            // Second half of the slide: from a2ToPos set by the last AnimationNextFormula_1 back
            // to margin 0 and full opacity over 0.15 s.
            var sb = new Storyboard();
            var ta = new ThicknessAnimation();
            Storyboard.SetTarget(ta, this.du.f);
            Storyboard.SetTargetProperty(ta, new PropertyPath("Margin"));
            ta.From = new Thickness(0, this.a2ToPos, 0, 0);
            ta.To = new Thickness(0, 0, 0, 0);
            ta.Duration = TimeSpan.FromSeconds(0.15);
            sb.Children.Add(ta);

            var da = new DoubleAnimation();
            Storyboard.SetTarget(da, du.f);
            Storyboard.SetTargetProperty(da, new PropertyPath("Opacity"));
            da.To = 1;
            da.Duration = TimeSpan.FromSeconds(0.15);
            sb.Children.Add(da);

            sb.Begin();
        }
        //-------------------------------------------------------------------

        public void NextFormulaByFormulaIndex(Object sender, EventArgs e)
        {
            // An empty formula is removed; the one that followed it takes its index and is shown.
            _vm.undoBuf.Clear();
            // After RemoveAt, ActiveFormula indexes the formula that followed the empty one; F
            // takes a clone of it and the list window is redrawn.
            if (_vm.formulas[_vm.ActiveFormula].Summary == "")
            {              
                _vm.formulas.RemoveAt(_vm.ActiveFormula);              
                _vm.F = _vm.formulas[_vm.ActiveFormula].Clone();
                _fl.DispFormulaList();
            }
            else
                this._fl.ActiveFormulaIndex++;
            // Both branches end with the slide-in from a2ToPos.
            AnimationNextFormula_2();
        }
        //-------------------------------------------------------------------

        public void PrevFormulaByFormulaIndex(Object sender, EventArgs e)
        {
            // The undo history is cleared on every switch, as when moving forward.
            _vm.undoBuf.Clear();
            _fl.ActiveFormulaIndex--;
            AnimationNextFormula_2();
        }

        public void NextFormulaIsNew(Object sender, EventArgs e)
        {
            // Only asks the view model for a new formula; no slide-in is started here.
            _vm.NewFormula();
        }

        public void NextFormulaIsCopy(Object sender, EventArgs e)
        {
            // Margin is set back to 0 before the copy and the list redraw; the slide-in then
            // animates from a2ToPos to 0.
            du.f.Margin = new Thickness(0, 0, 0, 0);
            _vm.CopyFormula();
            _fl.DispFormulaList();
            AnimationNextFormula_2();
        }
        
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimize and restore carry over to both tool windows, so they leave and return with
            // the main window.
            _fl.WindowState = this.WindowState;
            _funcSel.WindowState = this.WindowState;
        }
        //-------------------------------------------------------------------

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Runs once the HWND exists, before Loaded, so sizing and move handling apply from the
            // first resize. WndProc is added separately in Window_Loaded, and the two hooks handle
            // different messages.
            var src = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            if (src != null)
            {
                src.AddHook(new HwndSourceHook(this.WndHookProc));
            }
        }
        //-------------------------------------------------------------------


        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only the clipboard update is handled; every other message passes on with handled
            // untouched.
            switch ((NativeMethods.WM)msg)
            {
                case NativeMethods.WM.CLIPBOARDUPDATE:
                    {
                        // While another program still holds the clipboard open, reading it throws
                        // COMException; that update is passed over.
                        try
                        {
                            IDataObject iData = Clipboard.GetDataObject();
                            // テキストが貼り付け可能
                            if (iData.GetDataPresent(System.Windows.DataFormats.Text))
                            {
                                // Presence is checked with the Text format while the string is
                                // read as Unicode text.
                                string cData = (string)iData.GetData(System.Windows.DataFormats.UnicodeText);
                                // コピー内容はMathMl
                                if (cData.IndexOf(@"<mml:math") > -1)
                                {
                                    // The MathML text goes to DispMathMlString, and isEdited is
                                    // set only when it reports success.
                                    if (_vm.DispMathMlString(cData))
                                    {
                                        _vm.isEdited = true;
                                    }
                                }
                            }
                        }
                        catch (COMException)
                        {
                        }
                    }
                    break;
            }
            return IntPtr.Zero;
        }
        //-------------------------------------------------------------------

        public void FormulaListVisiblitySwitch()
        {
            // A visible list lying under the function selector is raised by the first switch; a
            // switch while it is on top hides it.
            if (_fl.IsVisible)
            {
                if (IsFormuraListOverFS() == false)
                {
                    _fl.Activate();
                    return;
                }
                _fl.Visibility = Visibility.Hidden;
            }
            else
            {
                // The main window is reactivated right after Show so it keeps focus; the list
                // takes the main window's top, height and width.
                _fl.Show();
                this.Activate();
                _fl.Top = this.Top;
                _fl.Height = this.ActualHeight;
                _fl.Width = this.ActualWidth;

                // The list slides from behind the main window to the left, ending at Left - width
                // + 1 so one unit overlaps. A main Left of 900 with width 360 ends at 541.
                var sb = new Storyboard();
                var da = new DoubleAnimation();
                Storyboard.SetTarget(da, _fl);
                Storyboard.SetTargetProperty(da, new PropertyPath("Left"));
                da.From = this.Left;
                da.To = this.Left - this._fl.ActualWidth + 1;
                da.Duration = TimeSpan.FromSeconds(0.3);
                sb.Children.Add(da);

                sb.Begin();
            }
        }
        //-------------------------------------------------------------------
        public bool IsFormuraListOverFS()
        {
            // Walks the z-order from the foreground window down with GW_HWNDNEXT (2), skipping
            // hidden windows. The first tool window met decides: true for the formula list, false
            // for the selector or when neither is found.
            var h = NativeMethods.GetForegroundWindow(); // hウィンドウハンドル
            // 最前面から依次走査
            for (; h != IntPtr.Zero; h = NativeMethods.GetWindow(h, 2))//GW_HWNDNEXT)
            {
                if (NativeMethods.IsWindowVisible(h) == false) continue; // ウィンドウが非表示なら無視
                if (h == new WindowInteropHelper(this._funcSel).Handle) return false;
                if (h == new WindowInteropHelper(this._fl).Handle) return true;
            }
            return false;
        }
        //-------------------------------------------------------------------

        public void FunctionSelectorVisiblitySwitch()
        {
            // RenderScale is how far the main window is scaled from its design height: 960 / 640 =
            // 1.5.
            this._funcSel.RenderScale = this.ActualHeight / this._mwOrgSize.Height;
            if (_funcSel.IsVisible)
            {
                // Mirror of the list switch: when the list covers the selector, the selector is
                // raised and its content refilled instead of hidden.
                if (IsFormuraListOverFS() == true)
                {
                    _funcSel.ClearFunctions();
                    _funcSel.Activate();
                    if (_funcSel.Mode == FunctionSelector.fsMode.Recent) _funcSel.DispReacentFunctions();
                    else if (_funcSel.Mode == FunctionSelector.fsMode.Directory) _funcSel.DispFunctions();
                    return;
                }
                _funcSel.Visibility = Visibility.Hidden;
            }
            else
            {
                // The slide target is taken from Width before the window is shown. The selector
                // starts at the main window's Left, centered vertically: a main Height of 640 and
                // a selector Height of 400 give Top + 120.
                var pre_Left = this.Left - _funcSel.Width + 1;
                _funcSel.Left = this.Left;
                _funcSel.Top = this.Top + (this.Height - _funcSel.Height) / 2;
                _funcSel.Show();
                this.Activate();
                _funcSel.ClearFunctions();

                var sb = new Storyboard();
                var da = new DoubleAnimation();
                Storyboard.SetTarget(da, _funcSel);
                Storyboard.SetTargetProperty(da, new PropertyPath("Left"));
                da.From = this.Left;
                da.To = pre_Left;
                da.Duration = TimeSpan.FromSeconds(0.15);
                sb.Children.Add(da);
                sb.Begin();

                // After the slide starts, content is filled for Recent or Directory mode; any
                // other mode leaves it cleared.
                if (_funcSel.Mode == FunctionSelector.fsMode.Recent) _funcSel.DispReacentFunctions();
                else if (_funcSel.Mode == FunctionSelector.fsMode.Directory) _funcSel.DispFunctions();
            }
        }
    }
}
