/*
 * Shows a window of commands laid out on a circular arc and lets the user browse them by group, by
 * use count, or by dragging. The commands are loaded from CSV rows that form a tree. LoadFunctions
 * builds one Function border per row, each with a pre-rendered bitmap; DispFunctions or
 * DispReacentFunctions then decides which items are visible and gives each a slot.
 * AnimationOfFunctionsMove then animates each item's Order from its old slot to its new one, and
 * the Order callback places the item on the arc through SetPosition, using Order plus the shared
 * orderOffset that dragging and the inertia timer shift. ScrollLock switches the input mode: while
 * locked, a click on an item selects it and the recorded pointer track goes to gesture
 * recognition; while unlocked, drags scroll the arc.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace SikiRaku
{
    /// <summary>
    /// Interaction logic for FunctionSelector.xaml
    /// </summary>
    public partial class FunctionSelector : Window
    {
        public fsMode Mode { get; set; }
        private MainWindow _mw = null;
        private MainWindow_vm _vm = null;

        /// <summary>
        /// Window size captured in the constructor; RenderScale always scales from this base, so
        /// repeated scaling does not compound.
        /// </summary>
        Size _fsOrgSize;

        private double _renderScale;


        /// <summary>
        /// Stores the owning window and its view model, which supply CSV loading, command loading,
        /// gesture recognition and command dispatch for the items.
        /// </summary>
        public FunctionSelector(MainWindow mw,MainWindow_vm vm)
        {
            InitializeComponent();

            _mw = mw;
            _vm = vm;

            // Read right after InitializeComponent, so these are the design sizes from the XAML
            // before any RenderScale is applied.
            _fsOrgSize.Height = this.Height;
            _fsOrgSize.Width = this.Width;
        }

        /// <summary>
        /// Centre and radius of the arc in canvas coordinates; SetPosition places items on this
        /// circle, and Scroller_MouseMove measures drag angles about the same centre.
        /// </summary>
        Point c = new Point(479, 306);
        int r = 427;
        /// <summary>
        /// When true, the slide and fade animations start after a delay (0.3 s and 0.1 s); every
        /// click handler in the window sets it to false first, so user actions animate at once.
        /// </summary>
        public  bool OparationFromMainWindow { get;set; }


        public int Level { get; set; }              //現在何層目に居るかを示す
        public int CurrentID { get; set; }
        public int SelectedID { get; set; }
        public int ParentID { get; set; }

        /// <summary>
        /// Use count per function, indexed by function id, and kept apart from the Function objects
        /// so it can be stored in and read from the settings.
        /// </summary>
        public List<double> FrequencyOfFunctions { get; set; }

        public List<Function> ReacentFunction { get; set; }
        public List<Function> Favorite { get; set; }

        /// <summary>
        /// Setting this resizes the window to the original size times the factor; for example, 0.5
        /// on a 960x600 base gives 480x300.
        /// </summary>
        public double RenderScale
        {
            get
            {
                return _renderScale;
            }
            set
            {
                _renderScale = value;
                this.Height = _fsOrgSize.Height * _renderScale;
                this.Width = _fsOrgSize.Width * _renderScale;
            }
        }

        private List<Function> Functions;                //このウィンドウの持ってる機能のすべて
        /// <summary>
        /// One selectable command on the arc: a border holding the item's bitmap, with the tree
        /// fields read from its CSV row and the per-refresh slot bookkeeping used by the animation.
        /// </summary>
        public class Function : Border
        {
            public int id { get; set; }
            public int level { get; set; }
            public int parent { get; set; }
            public string name { get; set; }
            public string selectStr { get; set; }
            public string value { get; set; }
            /// <summary>
            /// isThisTimeVisible and ThisTimePos describe the current layout; isLatestVisible and
            /// latestPos hold the previous layout, so the animation knows where each item starts
            /// from.
            /// </summary>
            public bool isThisTimeVisible { get; set; }
            public bool isLatestVisible { get; set; }
            /// <summary>
            /// Set once the item has been added to the canvas, so later refreshes move it instead
            /// of adding it a second time.
            /// </summary>
            public bool isLayouted { get; set; }
            public int latestPos { get; set; }
            public int ThisTimePos { get; set; }

            public double frequency { get; set; }

            FunctionSelector _fs;
            public Function(FunctionSelector fs)
            {
                this._fs = fs;
                // -3 marks an item as not yet given a slot; a slot this low lies below the fade
                // band in SetPosition, so an item starting there is fully masked.
                this.ThisTimePos = -3;

                this.MouseLeftButtonDown += Function_MouseLeftButtonDown;
                this.MouseLeftButtonUp += Function_MouseLeftButtonUp;
                this.MouseMove += Function_MouseMove;

                // A non-null, almost transparent brush makes the whole border hit-testable, so
                // clicks between drawn pixels still reach the handlers below.
                this.Background = new SolidColorBrush(Color.FromArgb(1, 60, 60, 60));

            }

            private RenderTargetBitmap _bitmap;
            public RenderTargetBitmap bitmap {
                get{
                    return _bitmap;
                }
                // The image is shown at 75% of the bitmap size, and the border is given a minimum
                // size. Example: a 200x40 bitmap gives a 150x30 image and a border 150 wide, with
                // a height of the larger of 30 and CmnValue.MinimumFourmulaHight.
                set{
                    _bitmap=value;
                    Image img = new Image{
                        Stretch = Stretch.Uniform,
                        Source = _bitmap,
                        Width=_bitmap.Width*0.75,
                        Height=_bitmap.Height*0.75
                    };
                    this.Child=img;
                    if (img.Width<60){
                        this.Width=60;
                    }else{
                        this.Width=img.Width;
                    }
                    if (img.Height<CmnValue.MinimumFourmulaHight){
                        this.Height=CmnValue.MinimumFourmulaHight;
                    }else{
                        this.Height=img.Height;
                    }
                }
            }
            
            /// <summary>
            /// Fractional slot position driven by the storyboard; each change, animated or not,
            /// moves the item through OnOrderChanged.
            /// </summary>
            public double Order
            {
                get   { return (double)GetValue(OrderProperty); }
                set   { SetValue(OrderProperty, value); }
            }

            /// <summary>
            /// Default -1, the edge of the lower fade band.
            /// </summary>
            public static readonly DependencyProperty OrderProperty =
                DependencyProperty.Register("Order", typeof(double), typeof(Function), new FrameworkPropertyMetadata((double)-1, new PropertyChangedCallback(OnOrderChanged)));


            private static void OnOrderChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
            {
                Function t = obj as Function;
                if (t != null)
                {
                    t.SetPosition();

                }
            }
            /// <summary>
            /// Turns Order plus the shared offset into an angle on the arc. The angle is AngleSt
            /// plus one slot's share of AngleRange per position. Example with 9 slots: position 0
            /// gives -35°, so x = 479 - 427·cos(-35°) ≈ 129 and y = 306 + 427·sin(35°) ≈ 551, near
            /// the bottom; position 4.5 gives 0°, which is (52, 306); position 9 gives +35°, near
            /// the top.
            /// </summary>
            public void SetPosition()
            {
                double deg = _fs.AngleSt + (_fs.AngleRange / _fs.FuncDispCnt) * (this.Order + _fs.orderOffset);
                double x = _fs.c.X - _fs.r * Math.Cos(deg * (Math.PI / 180));
                double z = _fs.c.Y - _fs.r * Math.Sin(deg * (Math.PI / 180));
                // The item is centred on the computed point, so it depends on Width and Height
                // already being set by the bitmap setter.
                Canvas.SetLeft(this, x - this.Width / 2);
                Canvas.SetTop(this, z - this.Height / 2);

                // Items outside the visible slots are masked by position. At exactly -1 or exactly
                // FuncDispCnt + 1 no branch matches, and the previous mask stays.
                double pos = this.Order+_fs.orderOffset;
                if (pos < -1)
                {
                    this.OpacityMask = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                    return;
                }
                else if (-1 < pos && pos < -0.75)
                {
                    // Fades from 0 at pos -1 to full at pos -0.75 using 255 * (1 + (0.75 + pos) /
                    // 0.25). Example: pos -0.9 gives 255 * 0.4 ≈ 102.
                    byte alpha = (byte)(255 * (1 + (0.75 + pos) / 0.25));
                    this.OpacityMask = new SolidColorBrush(Color.FromArgb(alpha, 0, 0, 0));
                    return;
                }
                else if (-0.75 <= pos && pos <= _fs.FuncDispCnt + 0.5)
                {
                    // Full between the two fade bands, so an item half a slot off either end, as
                    // in the Recent view, is shown.
                    this.OpacityMask = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
                    return;
                }
                else if (_fs.FuncDispCnt + 0.5 < pos && pos < _fs.FuncDispCnt + 1)
                {
                    // Upper fade band, 9.5 to 10 with 9 slots. Example: pos 9.75 gives 255 × (1 -
                    // 0.25) ≈ 191.
                    byte alpha = (byte)(255 * (1 + ((_fs.FuncDispCnt + 0.5) - pos)));
                    this.OpacityMask = new SolidColorBrush(Color.FromArgb(alpha, 0, 0, 0));
                    return;
                }
                else if (_fs.FuncDispCnt + 1 < pos)
                {
                    this.OpacityMask = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                    return;
                }
            }
            /// <summary>
            /// Marked handled so the press stops bubbling. The item captures the mouse and starts a
            /// new gesture track, and the start point is kept for both the click test and the
            /// gesture.
            /// </summary>
            private void Function_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                ((UIElement)sender).CaptureMouse();
                _fs.OparationFromMainWindow = false;

                _fs.BeforMovePos = e.GetPosition(_fs.cv);
                _fs.track = new List<Point>();
                _fs.OnClick = true;
                _fs.v = 0;
            }


            /// <summary>
            /// While locked, the drag is only recorded as a gesture track; while unlocked, it is
            /// passed to the scroll logic, so dragging on an item scrolls the arc.
            /// </summary>
            private void Function_MouseMove(object sender, MouseEventArgs e)
            {
                if (_fs.ScrollLock)
                {
                    if (_fs.OnClick)
                    {
                        var p = e.GetPosition(_fs.cv);
                        _fs.track.Add(p);
                    }
                }
                else
                {
                    _fs.Scroller_MouseMove(sender, e);
                }

            }

            /// <summary>
            /// A release counts as a selection when the view is locked or the pointer moved less
            /// than 10 pixels; otherwise it is treated as the end of a scroll, and inertia may
            /// continue it.
            /// </summary>
            private void Function_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                _fs.OnClick = false;
                Mouse.Capture(null);

                var function = (Function)sender;
                var position = e.GetPosition(_fs.cv);
                var move = position - _fs.BeforMovePos;
                if (_fs.ScrollLock || move.Length < 10)
                {
                    // Tag holds the id set in LoadFunctions.
                    int tag = int.Parse(function.Tag.ToString());
                    // The current parent is shown next to its children, so clicking it goes up one
                    // level, to that parent's parent.
                    if (_fs.Level > 0 && _fs.ParentID== tag){
                        _fs.Level--;
                        // Indexes Functions by id, which matches only while the list is sorted by
                        // id and the ids run 0, 1, 2 … without gaps.
                        _fs.ParentID = _fs.Functions[tag].parent;
                        _fs.DispFunctions();
                    }else if (function.value =="Group"){
                         _fs.Level++;
                        _fs.ParentID = tag;

                        _fs.DispFunctions();
                        // Runs after DispFunctions so that ThisTimePos is the group's new slot;
                        // the arc is then shifted by that slot minus half a slot.
                        _fs.orderOffset = function.ThisTimePos - 0.5;
                    }else{
						// A leaf command: the direction of the gesture, worked out from the start
						// point, the end point and the recorded track, is dispatched together with
						// the command's value and selectStr.
						string gestureDirection = _fs._vm.gst.GetGesture(_fs.BeforMovePos, e.GetPosition(_fs.cv), _fs.track);

                        var returnDecesion = new selectedFunction();
                        returnDecesion.value = function.value;
                        returnDecesion.selectStr = function.selectStr;

                        _fs._vm.cm.CommandMapper_FunkSel(returnDecesion, gestureDirection);
                        this.frequency += 1;

                        //トレースの回数を覚えている
                        _fs.FrequencyOfFunctions[function.id]++;
                    }
                    _fs.v = 0;
                }
                else
                {
                    // Inertia starts only when the last drag speed is below 10000 slots per
                    // millisecond.
                    if (Math.Abs(_fs.v) < 10000)
                    {
                        _fs.MoveByInertia();
                    }
                }

                // (0,0) is the marker for "no previous drag point", so the next drag starts fresh.
                _fs.LatestMousePos = new Point(0, 0);
            }
        }

        /// <summary>
        /// Loads the items, then sets up the use counts. A saved list whose length differs from the
        /// number of functions is discarded and replaced with zeros.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadFunctions();
            FrequencyOfFunctions = Properties.Settings.Default.FrequencyOfFunctions;
            if (FrequencyOfFunctions == null || FrequencyOfFunctions.Count != Functions.Count)
            {
                FrequencyOfFunctions = new List<double>();
                foreach (var f in Functions)
                {
                    FrequencyOfFunctions.Add(0);
                }
            }
            else
            {
                for (int i = 0; i < Functions.Count; i++)
                {
                    // Saved counts are halved on each load, so old use fades. Example: 8 uses
                    // become 4 on the next load and then 2.
                    FrequencyOfFunctions[i] = FrequencyOfFunctions[i] * 0.5;
                    Functions[i].frequency = FrequencyOfFunctions[i];
                }
            }
            Level = 0;
            ParentID = 0;
        }

        /// <summary>
        /// Rebuilds every item, for example after the function file changes. The saved list must
        /// have at least as many entries as the new Functions list.
        /// </summary>
        public void ReLoadFunctions()
        {
            // Removing the old items from the canvas first keeps them from being left on screen;
            // the new Function objects start with isLayouted false, so DispFunctions adds them.
            this.cv.Children.Clear();
            LoadFunctions();
            // The new functions take this run's counts as they stand, so the Recent view keeps them.
            for (int i = 0; i < Functions.Count; i++)
            {
                Functions[i].frequency = FrequencyOfFunctions[i];
            }
            DispFunctions();
        }

        /// <summary>
        /// Reads the function CSV through the view model. Row 0 is skipped, and each later row
        /// gives the columns id, parent ("root" or a parent id), name, selectStr and value.
        /// </summary>
        public void LoadFunctions()
        {
            Functions = new List<Function>();
            ArrayList arrayCsv = _vm.LoadCSV_vm(MultiLingual.FunctionFile);

            for (int i = 1; i < arrayCsv.Count; i++)
            {
                ArrayList row = (ArrayList)arrayCsv[i];
                var f = new Function(this);
                f.id = int.Parse(row[0].ToString());
                f.name = row[2].ToString();
                f.selectStr = row[3].ToString();
                f.value = row[4].ToString();
                f.Tag = f.id;
                if (row[1].ToString() == "root")
                {
                    f.parent = 0;
                    f.level = 0;
                }
                else
                {
                    // The level is found from a parent that appears on an earlier row; if no
                    // earlier row has that id, the level stays 0.
                    f.parent = int.Parse(row[1].ToString());
                    foreach (var p in Functions)
                    {
                        if (p.id == f.parent)
                        {
                            f.level = p.level + 1;
                            break;
                        }
                    }
                }

                // Rendering uses a white foreground and no shadow. Afterwards the foreground is
                // set to black, not to a saved value, and the shadow opacity is put back.
                CommonSettings.ForeColorBrush = new SolidColorBrush(Colors.White);
                double shadowOpacity = CommonSettings.CommonSadow.Opacity;
                CommonSettings.CommonSadow.Opacity = 0;

                oBox ob = new oBox(_vm, mType.Line,_vm.gestureType, null);
                // If the value loads as a command object, its rendered form becomes the bitmap;
                // otherwise the function name is drawn as text.
                if (_vm.ml.LoadFunction(f.value, ob))
                {
                    try
                    {
                        //ロードされたコマンドを描画してビットマップにして保持する。
                        Size ObjSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
                        // Measured with unlimited space so the object takes its natural size, then
                        // arranged and rendered at 96 DPI.
                        ObjSize = ob.MeasureOverrideBody(ob, ObjSize);
                        ob.Arrange(new Rect(ObjSize));

                        RenderTargetBitmap rtBmp = new RenderTargetBitmap((int)ObjSize.Width, (int)ObjSize.Height, 96, 96,
                                                    PixelFormats.Pbgra32);
                        rtBmp.Render(ob);
                        f.bitmap = rtBmp;
                    }
                    catch
                    {
                        // On any failure during measuring or rendering, the item gets a blank
                        // 30x30 bitmap.
                        RenderTargetBitmap rtBmp = new RenderTargetBitmap(30, 30, 96, 96, PixelFormats.Pbgra32);
                        f.bitmap = rtBmp;
                    }
                }
                else
                {
                    //機能名を描画してビットマップにして保持する。
                    FormattedText title = new FormattedText(f.name
                        , new System.Globalization.CultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, new FontStretch())
                        , 24, new SolidColorBrush(Colors.Gainsboro));
                    DrawingVisual dv = new DrawingVisual();
                    DrawingContext dc = dv.RenderOpen();
                    dc.DrawText(title, new Point(2, 2));
                    dc.Close();

                    // The bitmap is 4 pixels wider and 2 taller than the text, which allows for
                    // the (2,2) draw offset.
                    RenderTargetBitmap rtBmp = new RenderTargetBitmap((int)title.Width + 4, (int)title.Height + 2, 96, 96, PixelFormats.Pbgra32);
                    rtBmp.Render(dv);
                    f.bitmap = rtBmp;
                }

                CommonSettings.ForeColorBrush = new SolidColorBrush(Colors.Black);
                CommonSettings.CommonSadow.Opacity = shadowOpacity;

                Functions.Add(f);
            }
        }

        /// <summary>
        /// For a non-empty list, sets navigation back to the top level with no scroll offset; it
        /// does not redraw.
        /// </summary>
        public void ClearFunctions()
        {
            foreach (var f in Functions)
            {
                Level = 0;
                ParentID = 0;
                orderOffset = 0;
            }
        }

        /// <summary>
        /// Directory view. It keeps the previous layout for the animation and marks every item as
        /// unplaced. It then shows the current parent and its children at the current Level, and
        /// gives the shown items consecutive slots in id order.
        /// </summary>
        public void DispFunctions()
        {
            VisibleFuncs = 0;
            // Sorting by id restores the directory order after the Recent view has sorted by
            // frequency, and the id-based indexing below relies on it.
            Functions.Sort((a, b) => a.id - b.id);

            foreach (var f in Functions)
            {
                f.isLatestVisible = f.isThisTimeVisible;
                f.latestPos = f.ThisTimePos;
                f.ThisTimePos = -3;
            }

            foreach (var f in Functions)
            {
                if (f.id == ParentID)
                {
                    f.isThisTimeVisible = true;
                    VisibleFuncs++;
                }
                else
                {
                    if (f.level == Level)
                    {
                        if (f.parent == ParentID)
                        {
                            f.isThisTimeVisible = true;
                            VisibleFuncs++;
                        }
                        else
                        {
                            f.isThisTimeVisible = false;
                        }

                    }
                    else
                    {
                        f.isThisTimeVisible = false;
                    }
                }
            }

            int pos = 0;
            foreach (var f in Functions)
            {
                if (f.isThisTimeVisible)
                {
                    f.ThisTimePos = pos;
                    if (!f.isLayouted)
                    {
                        f.Order = f.latestPos;
                        // Newly shown items start from latestPos, which is -3 on their first
                        // display, so they slide up from the masked region into their slot.
                        cv.Children.Add(f);
                        f.isLayouted = true;
                    }
                    int i = f.id;
                    Functions[i].ThisTimePos = pos;
                    pos++;
                }
            }


            // Hidden items take their parent's slot as a target, so they move into and out of the
            // group they belong to.
            foreach (var f in Functions)
            {
                if (f.ThisTimePos == -3)
                {
                    f.ThisTimePos = Functions[f.parent].ThisTimePos;
                }
            }

            AnimationOfFunctionsMove();
        }
        public enum fsMode
        {
            Directory = 0,
            Favorite = 1,
            Recent   = 2,
        }

        /// <summary>
        /// Recent view: shows only the functions used at least once, placing the most used in slot
        /// 0 and the others below in descending order of use.
        /// </summary>
        public void DispReacentFunctions()
        {
            VisibleFuncs = 0;
            Functions.Sort(CompareByFrequency);

            int pos = 0;

            foreach (var f in Functions)
            {
                // As in DispFunctions, the previous visibility and slot are kept for the animation.
                f.isLatestVisible = f.isThisTimeVisible;
                f.latestPos = f.ThisTimePos;
                if (f.frequency > 0)
                {
                    if (!f.isLayouted)
                    {
                        // A newly added item starts at Order 0, the first slot.
                        f.Order = 0;
                        cv.Children.Add(f);
                        f.isLayouted = true;
                    }
                    f.isThisTimeVisible = true;
                    f.Visibility = Visibility.Visible;
                    f.ThisTimePos = pos++;
                    VisibleFuncs++;
                }
                else
                {
                    f.isThisTimeVisible = false;
                }
            }

            // Moves every slot half a slot lower on the arc.
            orderOffset = -0.5;
            AnimationOfFunctionsMove();
        }

        /// <summary>
        /// Orders by descending frequency, so List.Sort puts the highest count first. Example:
        /// counts 3, 0.5 and 2 give the order 3, 2, 0.5.
        /// </summary>
        private static int CompareByFrequency(Function a, Function b)
        {
            if ((a.frequency - b.frequency) > 0)
            {
                return -1;
            }
            else if ((a.frequency - b.frequency) < 0)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        double _orderOffset;
        /// <summary>
        /// Shared scroll offset, in slots, added to every item's Order. Setting it repositions
        /// every Function on the canvas at once.
        /// </summary>
        public double orderOffset
        {
            set
            {
                _orderOffset = value;
                foreach (var f in cv.Children)
                {
                    if (f is Function)
                    {
                        ((Function)f).SetPosition();
                    }
                }
            }
            get
            {
                return _orderOffset;
            }
        }

        /// <summary>
        /// Builds a single storyboard for the refresh: Order goes from the old slot to the new one,
        /// shown items fade in to 1, and items that were shown but are now hidden fade from 1 to 0.
        /// </summary>
        private void AnimationOfFunctionsMove()
        {
            var sb = new Storyboard();
            foreach (var f in Functions)
            {
                if (f.ThisTimePos == -3)
                {
                    // An item still at the -3 marker takes its parent's id as its target slot.
                    f.ThisTimePos = f.parent;
                }

                if (!f.isLatestVisible)
                {
                    // Items that were hidden before start fully transparent, so their fade-in
                    // begins from nothing.
                    f.Opacity = 0;
                }

                if (f.isThisTimeVisible || f.isLatestVisible)
                {
                    f.Visibility = Visibility.Visible;
                    DoubleAnimation kf = new DoubleAnimation();
                    Storyboard.SetTarget(kf, f);
                    Storyboard.SetTargetProperty(kf, new PropertyPath("Order"));
                    kf.From = f.latestPos;
                    kf.To = f.ThisTimePos;
                    if (OparationFromMainWindow)
                    {
                        kf.BeginTime = TimeSpan.FromSeconds(0.3);
                    }
                    kf.Duration = TimeSpan.FromSeconds(0.2);

                    sb.Children.Add(kf);
                }

                if (f.isThisTimeVisible)
                {
                    DoubleAnimation kf = new DoubleAnimation();
                    Storyboard.SetTarget(kf, f);
                    Storyboard.SetTargetProperty(kf, new PropertyPath("Opacity"));
                    kf.To = 1;
                    if (OparationFromMainWindow)
                    {
                        kf.BeginTime = TimeSpan.FromSeconds(0.1);
                    }
                    kf.Duration = TimeSpan.FromSeconds(0.2);

                    sb.Children.Add(kf);

                }

                if ((!f.isThisTimeVisible) && (f.isLatestVisible))
                {
                    DoubleAnimation kf = new DoubleAnimation();
                    Storyboard.SetTarget(kf, f);
                    Storyboard.SetTargetProperty(kf, new PropertyPath("Opacity"));
                    kf.From = 1;
                    kf.To = 0;
                    if (OparationFromMainWindow)
                    {
                        kf.BeginTime = TimeSpan.FromSeconds(0.1);
                    }
                    kf.Duration = TimeSpan.FromSeconds(0.2);

                    sb.Children.Add(kf);
                }
            }

            sb.Completed += AnimationComplete;
            // Scrolling is unlocked while the animation runs; AnimationComplete locks it again.
            this.ScrollLock = false;
            sb.Begin();

            return;
        }

        /// <summary>
        /// Collapses hidden items only after their fade-out has ended, then locks scrolling so
        /// clicks select items again.
        /// </summary>
        private void AnimationComplete(object sender, EventArgs e)
        {
            foreach (var f in Functions)
            {
                if (!f.isThisTimeVisible)
                {
                    f.Visibility = Visibility.Collapsed;
                }
            }
            this.ScrollLock = true;
        }



        private void Btn_TopDir_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OparationFromMainWindow = false;
            ResetFunctions();
        }


        

        private void Label_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OparationFromMainWindow = false;
            ResetFunctions();
        }

        /// <summary>
        /// Returns to the top-level directory. The offset is reset after DispFunctions so the new
        /// layout starts unshifted.
        /// </summary>
        private void ResetFunctions()
        {
            Level = 0;
            ParentID = 0;
            DispFunctions();
            orderOffset = 0;
        }

        private void Label_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            OparationFromMainWindow = false;
            DispReacentFunctions();
        }

        private void Btn_Frequency_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OparationFromMainWindow = false;
            DispReacentFunctions();
        }

        bool _scrollLock;
        /// <summary>
        /// Locked means click-to-select with gesture tracking, and the Scroller handlers return
        /// early; unlocked means drag-to-scroll. Each change recolours the arc and slides the bolt.
        /// </summary>
        public bool ScrollLock
        {
            set
            {
                _scrollLock = value;
                if (_scrollLock)
                {
                    Arc.Fill = Btn_TopDir.Fill;
                }
                else
                {
                    Arc.Fill = new  SolidColorBrush(Color.FromArgb(255, 86, 86, 86));
                }
                AnimationLockBolt();
            }
            get
            {
                return _scrollLock;
            }
        }
        /// <summary>
        /// Slides the bolt's left margin from 25 to 5 when locking and from 5 to 25 when unlocking,
        /// over 50 ms, leaving the other margins unchanged.
        /// </summary>
        private void AnimationLockBolt()
        {
            var sb = new Storyboard();
            ThicknessAnimation kf = new ThicknessAnimation();
            Storyboard.SetTarget(kf, LockBolt);
            Storyboard.SetTargetProperty(kf, new PropertyPath("Margin"));
            var thickness = LockBolt.Margin;
            if (ScrollLock)
            {
                kf.From = new Thickness(25, thickness.Top, thickness.Right, thickness.Bottom);
                kf.To = new Thickness(5, thickness.Top, thickness.Right, thickness.Bottom);
            }
            else
            {
                kf.From = new Thickness(5, thickness.Top, thickness.Right, thickness.Bottom);
                kf.To = new Thickness(25, thickness.Top, thickness.Right, thickness.Bottom);
            }
            kf.Duration = TimeSpan.FromSeconds(0.05);
            sb.Children.Add(kf);
            sb.Begin();

        }
        /// <summary>
        /// Scroll speed in slots per millisecond, set from the last drag step and then decayed by
        /// the inertia timer.
        /// </summary>
        private double v;
        private List<Point> track;
        private bool OnClick;
        private Point LatestMousePos;
        private DateTime LatestTime;
        private Point BeforMovePos;

        /// <summary>
        /// Turns the pointer's angular change about the arc centre into slots. Example: a swing of
        /// about 15.6° is 2 slots when one slot is 70/9 ≈ 7.8°.
        /// </summary>
        private void Scroller_MouseMove(object sender, MouseEventArgs e)
        {
            if (ScrollLock)
            {
                return;
            }

            if (OnClick)
            {

                var mousePos = e.GetPosition(cv);                           //現在の位置
                if (LatestMousePos != new Point(0, 0))                   //始点でないなら増分を反映する
                {

                    var v1 = LatestMousePos - c;                         //中心から止まっているところに向かうベクトル
                    var v2 = mousePos - c;                               //中心から現在止まっているところに向かうベクトル
                    double difAngle = Vector.AngleBetween(v1, v2) / (AngleRange / FuncDispCnt);//ベクトルのなす角
                    orderOffset = orderOffset + difAngle;
                    var nowTime = DateTime.Now;
                    var dTime = nowTime - LatestTime;
                    // Ticks are 100 ns, so dividing by Ticks and multiplying by 10000 gives slots
                    // per millisecond. Example: 0.5 slot in 50 ms (500000 ticks) gives 0.01. Steps
                    // more than a second apart keep the previous speed.
                    if (Math.Abs(difAngle) > 0 && dTime.Ticks < 10000000)
                    {
                        v = difAngle / dTime.Ticks * 10000;
                    }
                    LatestTime = nowTime;
                }

                LatestMousePos = mousePos;
            }
        }

        /// <summary>
        /// FuncDispCnt is the number of slot widths spread across AngleRange; the fade bands and
        /// the bounce limits are worked out from it.
        /// </summary>
        int VisibleFuncs;       //今表示されている機能の数
        int FuncDispCnt = 9;
        private DispatcherTimer dispatcherTimer;

        double AngleSt = -35;           //表示の開始角度
        double AngleRange = 70;         //機能がまとめて表示される角度


        private void Scroller_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ScrollLock)
            {
                return;
            }

            this.BeforMovePos = e.GetPosition(cv);
            OparationFromMainWindow = false;
            OnClick = true;
            ((UIElement)sender).CaptureMouse();
            v = 0;
        }


        /// <summary>
        /// Ends a drag on the scroller itself and hands any remaining speed to the inertia timer.
        /// </summary>
        private void Scroller_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ScrollLock)
            {
                return;
            }

            OnClick = false;
            Mouse.Capture(null);

            LatestMousePos = new Point(0, 0);

            if (Math.Abs(v) < 10000)
            {
                MoveByInertia();
            }

            return;
        }

        //慣性付きスクロール
        private void MoveByInertia()
        {
            if (dispatcherTimer != null)
            {
                dispatcherTimer.Stop();
            }
            dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 20);
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Each tick advances the offset by v × 20 (20 ms at slots per ms) and loses 2% of the
        /// speed.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            orderOffset = orderOffset + v*20;
            v = v - v * 0.02;
            // The speed reverses past the limits. With 5 visible items and 9 slots, it bounces
            // below -2 and above (9+2) - 5 + 1 = 7; with 12 visible, it bounces below 9 - 12 - 1 =
            // -4 and above 2.
            if (VisibleFuncs < FuncDispCnt)
            {
                if (v < 0 && orderOffset < -2)
                {
                    v = v * -1;
                }
                else if (v > 0 && orderOffset > (FuncDispCnt + 2) - VisibleFuncs + 1)
                {
                    v = v * -1;
                }
            }
            else
            {
                if (v < 0 && orderOffset < FuncDispCnt - VisibleFuncs - 1)
                {
                    v = v * -1;
                }
                else if (v > 0 && orderOffset > 2)
                {
                    v = v * -1;
                }
            }

            // Stops once the speed falls under 0.0003 slots per ms, or at once if the view has
            // been locked.
            if (Math.Abs(v) < 0.0003)
            {
                dispatcherTimer.Stop();
            }

            if (ScrollLock)
            {
                dispatcherTimer.Stop();
            }
        }

        private void SwitchScrollLock()
        {
            if (ScrollLock)
            {
                ScrollLock = false;
            }
            else
            {
                ScrollLock = true;
            }
        }

        private void SwitchScrollLock(object sender, MouseButtonEventArgs e)
        {
            SwitchScrollLock();
        }

        /// <summary>
        /// Passed to CommandMapper_FunkSel together with the gesture direction; value and selectStr
        /// are copied from the selected Function.
        /// </summary>
        public class selectedFunction
        {
            public bool useSelectStr { get; set; }
            public string value { get; set; }
            public string selectStr { get; set; }
        }


    }
}
