/*
 * A borderless text box that shows one run of formula text in Cambria Math with the shared shadow
 * and brush, and passes most user actions on to the view model it is built with. Mouse press and
 * release write start and end points into the view model's dLine, and the press also records this
 * box as FocusedSF. Digits, the four operators, the point and Enter typed on the keyboard are kept
 * out of the box and sent to _vm.cm.RealKeyboadInput instead. Each selection change shifts the
 * left margin of _vm.F so the caret stays inside the display width, and GetOBox walks up the
 * parents to the owning oBox.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace SikiRaku {
    public class SimpleFormula : TextBox {

        bool _IsSelected;
        public bool IsSelected {
            get { return _IsSelected; }
            set {
                _IsSelected = value;
                if (_IsSelected == true) {
                    this.Background = Brushes.Aqua;
                } else {
                    this.Background = null;
                }
            }
        }
        /// <summary>
        /// Marks the piece that had focus when a copy was made; only Clone sets it here.
        /// </summary>
        public bool IsActive {
            get; set; }

        MainWindow_vm _vm;

        public SimpleFormula(MainWindow_vm vm) {
            _vm = vm;
            this.FontFamily = new FontFamily("Cambria Math");
            this.FontSize = 26;
            this.Foreground = CommonSettings.ForeColorBrush;
            this.BorderThickness = new Thickness(0, 0, 0, 0);
            this.HorizontalAlignment = HorizontalAlignment.Center;
            this.VerticalAlignment = VerticalAlignment.Center;
            this.Background = Brushes.Transparent;
            this.IsInactiveSelectionHighlightEnabled = true;
            this.Effect = CommonSettings.CommonSadow;

            // Preview events are used so the handlers run before the text box's own mouse and text
            // handling.
            this.SelectionChanged += LetSimpleFormulaIn;
            this.PreviewMouseLeftButtonDown += MouseDownHandler;
            this.PreviewMouseLeftButtonUp += MouseUpHandler;
            this.PreviewTextInput += TextInput;
        }

        /// <summary>
        /// Finds a character index near p that is on the nearest character boundary, by probing j
        /// pixels right and then left for j from 1 to 19 until the index changes. A right probe
        /// that finds the other index is returned as it is, and a left probe that finds another
        /// index returns s0. For example, if p is inside character 3 and 2 pixels to the right
        /// already gives 4, the result is 4. A probe that hits no character gives Text.Length + 1
        /// on the right or 0 on the left, and if nothing changes within 19 pixels, s0 is returned.
        /// </summary>
        public int GetCharacterIndexFromPointEX(Point p, bool sw) {
            var s0 = GetCharacterIndexFromPoint(p, sw);
            for (var j = 1; j < 20; ++j) {
                var p1 = new Point(p.X + j, p.Y);
                var s1 = GetCharacterIndexFromPoint(p1, sw);
                if (s1 == -1) return Text.Length + 1;
                if (s0 != s1) return s1;
                var p2 = new Point(p.X - j, p.Y);
                var s2 = GetCharacterIndexFromPoint(p2, sw);
                if (s2 == -1) return 0;
                if (s0 != s2) return s0;
            }
            return s0;
        }

        void MouseDownHandler(object sender, MouseButtonEventArgs e) {
            // The device is compared by its type name, so events from any device other than the
            // Win32 mouse do nothing here.
            if (e.Device.ToString() != "System.Windows.Input.Win32MouseDevice") return;
            _vm.dLine.SP = _vm.GetPosFromBaseGrid(e);
            _vm.FocusedSF = this;
        }

        void MouseUpHandler(object sender, MouseButtonEventArgs e) {
            if (e.Device.ToString() != "System.Windows.Input.Win32MouseDevice") return;
            _vm.dLine.EP = _vm.GetPosFromBaseGrid(e);
            // The result is not used here; the call only puts a selection on the marked character
            // when the release is next to it.
            TokuteiMojiNaraSelect(SelectionStart, this.SelectionLength);
        }

        /// <summary>
        /// Returns true at once when something is already selected. Otherwise only the first "?" is
        /// looked at, or the first "θ" when there is no "?", and it is selected when the caret is
        /// just before or just after it. For example, with Text "2θ+1" and the caret at 2, d is 1
        /// and θ is selected, while a caret at 3 gives d = 2 and false.
        /// </summary>
        public bool TokuteiMojiNaraSelect(int selSt, int selLen) {
            if (selLen > 0) return true;
            var cIndex = Text.IndexOf("?");
            if (cIndex == -1)
                cIndex = Text.IndexOf("θ");
            if (cIndex > -1) {
                var d = selSt - cIndex;
                if (-1 < d && d < 2) {
                    Select(cIndex, 1);
                    return true;
                }
            }
            return false;
        }

        void TextInput(object sender, TextCompositionEventArgs e) {
            // Only the listed characters get Handled = true; any other text, or text from another
            // device, goes into the box as usual.
            if (e.Device.ToString() == "System.Windows.Input.Win32KeyboardDevice") {
                var s = e.Text;
                //基本数字
                if (s == "0" || s == "1" || s == "2" || s == "3" || s == "4" || s == "5" || s == "6" || s == "7" || s == "8" || s == "9") {
                    e.Handled = true;
                    _vm.cm.RealKeyboadInput(s);
                }
                //二項演算
                else if (s == "+" || s == "-" || s == "*" || s == "/"||s=="."){
                    e.Handled = true;
                    _vm.cm.RealKeyboadInput(s);
                }
                else if (s == "\r") {
                    e.Handled = true;
                    _vm.cm.RealKeyboadInput(s);
                }
            }
        }

        /// <summary>
        /// Does nothing while the box is not in a window, or when the translation to the base grid
        /// throws.
        /// </summary>
        void LetSimpleFormulaIn(object sender, RoutedEventArgs e) {
            if (System.Windows.Window.GetWindow(this) == null) return;

            SimpleFormula sf = (SimpleFormula)sender;

            Point sfTRansPos;
            try {
                sfTRansPos = _vm.GetTranslatePointFormBaseGrid(this, new Point(0, 0));
            } catch {
                return;
            }

            // The caret x against the base grid is sfTRansPos.X + caretDist. When the parent of F
            // is not a DisplayUnit, the usable width counts as 0.
            double caretDist = GetCaretDist(sf);
            double displayUnitrevision = 0;
            DependencyObject par = _vm.F.Parent;
            if (par.GetType() == typeof(DisplayUnit)) {
                displayUnitrevision = ((DisplayUnit)par).ActualWidth;
            }
            // For example, with a width of 500, the box at X 450 and the caret 60 in, the delta is
            // 500 - 510 - 24 = -34. F's left margin then drops by 34, which leaves the caret 24
            // from the right edge.
            double sfDeltaRightSide = displayUnitrevision - (sfTRansPos.X + caretDist) - 24;
            var fleftmarg = _vm.F.Margin;
            if (sfDeltaRightSide < 0) {
                _vm.F.Margin = new Thickness(fleftmarg.Left + sfDeltaRightSide, fleftmarg.Top,fleftmarg.Right,fleftmarg.Bottom);
            } else {
                // This side moves the caret to x = 10. For example, a box at X -20 with the caret
                // 5 in gives 20 - 5 + 10 = 25, and F's left margin grows by 25.
                double sfDeltaLeftSide = -sfTRansPos.X - caretDist + 10;
                if (sfDeltaLeftSide > 0){
                    _vm.F.Margin = new Thickness(fleftmarg.Left + sfDeltaLeftSide,fleftmarg.Top,fleftmarg.Right,fleftmarg.Bottom);
                }
            }
        }

        /// <summary>
        /// Estimates the caret's pixel offset by measuring the text on each side of it at size 22
        /// and scaling the left share to ActualWidth. For example, 20 and 60 units on each side
        /// with a width of 100 gives 25. With empty text both widths are 0, the result is NaN, and
        /// neither margin branch in LetSimpleFormulaIn fires.
        /// </summary>
        double GetCaretDist(SimpleFormula sf) {
            var caret = sf.SelectionStart;
            var leftD = MeasureString(sf.Text.Substring(0, caret), 22, "Cambria Math").Width;
            var rightD = MeasureString(sf.Text.Substring(caret, sf.Text.Length - caret), 22, "Cambria Math").Width;
            return sf.ActualWidth * leftD / (leftD + rightD);
        }

        /// <summary>
        /// Only width and height are read, so the brush has no effect on the result.
        /// </summary>
        Size MeasureString(string text, double fontSize, string typeFace) {
            var typeface = new Typeface(typeFace);
            var formattedText = new FormattedText(text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                Brushes.White);
            return new Size(formattedText.Width, formattedText.Height);
        }

        public SimpleFormula Clone() {
            SimpleFormula sf = new SimpleFormula(_vm) {
                Text = this.Text,
                FontSize = this.FontSize,
                IsSelected = this.IsSelected,
            };
            // The copy marks the piece that has the focus now. A piece that is not shown, such as
            // one of a kept copy, hands its own mark on, so a copy of a copy keeps it.
            sf.IsActive = this.IsFocused || (this.IsActive && !this.IsLoaded);
            // The selection is copied after Text is set, so the indices refer to the copied text.
            sf.SelectionStart = this.SelectionStart;
            sf.SelectionLength = this.SelectionLength;
            return sf;
        }

        /// <summary>
        /// Returns an oBox only when this box sits in an iBox whose parent is an oBox, or in an
        /// iBox inside an iBox inside an oBox. A box placed directly in an oBox, or at any other
        /// depth, gets null.
        /// </summary>
        public oBox GetOBox() {
            DependencyObject oOrI = this.Parent;
            //iBoxの場合
            if (oOrI != null) {
                if (oOrI.GetType() == typeof(iBox)) {
                    DependencyObject prnt = ((iBox)oOrI).Parent;
                    if (prnt != null && prnt.GetType() == typeof(oBox)) {
                        return (oBox)prnt;
                    } else if (prnt != null && prnt.GetType() == typeof(iBox)) {//分数の上段下段などの場合
                        var gpa = ((iBox)prnt).Parent;
                        if (gpa != null && gpa.GetType() == typeof(oBox)) {
                            return (oBox)gpa;
                        }
                    }
                }

            }
            return null;
        }

    }
}
