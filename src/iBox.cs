/*
 * A horizontal panel that holds SimpleFormula pieces and nested oBox boxes and serves as one named
 * slot of an oBox. role reports which slot of the owning oBox this panel fills, checking the slots
 * in a fixed order. Summary joins the text of everything inside by walking the children
 * recursively. Clone makes a deep copy, and DrawCopy renders such a copy into a bitmap.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;

namespace SikiRaku {
    public class iBox : StackPanel {
        public iBox() {
            this.Orientation = Orientation.Horizontal;
            this.HorizontalAlignment = HorizontalAlignment.Center;
            this.VerticalAlignment = VerticalAlignment.Center;
            // The negative side margins let two neighboring panels overlap by up to 4 pixels.
            this.Margin = new Thickness(-2, 0, -2, 0);
        }

        /// <summary>
        /// そのオブジェクトの、所属するゾーンで番号
        /// </summary>
        public int index { get; set; }
        /// <summary>
        /// Stays -1 until something assigns it; Clone does not copy it.
        /// </summary>
        int _indexAmongObox = -1;
        /// <summary>
        /// そのオブジェクトの、親Zoneと同じゾーンに所属するオブジェクトに対してふられた番号
        /// </summary>
        public int indexAmongObox {
            get { return _indexAmongObox; }
            set {
                _indexAmongObox = value;
            }
        }

        /// <summary>
        /// The parent must be an oBox, or an iBox whose parent is an oBox; the type names are
        /// compared as strings, so subclasses do not match. The slots are checked in the order
        /// shown and the first one that holds this panel wins; when none does, the result is
        /// "unknown". Reading this property also writes roleMargin.
        /// </summary>
        public string role {
            get {
                DependencyObject par = this.Parent;
                oBox pa;
                if (par.GetType().Name == "oBox") {
                    pa = (oBox)par;
                } else if (par.GetType().Name == "iBox") {
                    pa = (oBox)(((iBox)par).Parent);
                } else {
                    pa = null;//do not come
                }
                // Because the matched slot is this panel, roleMargin always gets this panel's own
                // Margin.
                if (pa.baseFormula == this) {
                    roleMargin = pa.baseFormula.Margin;
                    return "baseFormula";
                }
                if (pa.numerator == this) {
                    roleMargin = pa.numerator.Margin;
                    return "numerator";
                }
                if (pa.denominator == this) {
                    roleMargin = pa.denominator.Margin;
                    return "denominator";
                }
                if (pa.sup == this) {
                    roleMargin = pa.sup.Margin;
                    return "sup";
                }
                if (pa.sub == this) {
                    roleMargin = pa.sub.Margin;
                    return "sub";
                }
                if (pa.over == this) {
                    roleMargin = pa.over.Margin;
                    return "over";
                }
                if (pa.under == this) {
                    roleMargin = pa.under.Margin;
                    return "under";
                }

                if (pa.root == this) {
                    roleMargin = pa.root.Margin;
                    return "root";
                }
                if (pa.cell_Center == this) {
                    roleMargin = pa.cell_Center.Margin;
                    return "cell_Center";
                }
                if (pa.cell_Top == this) {
                    roleMargin = pa.cell_Top.Margin;
                    return "cell_Top";
                }
                if (pa.cell_Bottom == this) {
                    roleMargin = pa.cell_Bottom.Margin;
                    return "cell_Bottom";
                }
                if (pa.cell_Left == this) {
                    roleMargin = pa.cell_Left.Margin;
                    return "cell_Left";
                }
                if (pa.cell_Right == this) {
                    roleMargin = pa.cell_Right.Margin;
                    return "cell_Right";
                }
                return "unknown";
            }
        }

        bool _IsSelected;

        public bool IsSelected {
            get { return _IsSelected; }
            set {
                _IsSelected = value;
                if (_IsSelected == true)
                    this.Background = Brushes.Aqua;
                else
                    this.Background = null;
            }
        }

        string _summry;

        /// <summary>
        /// Rebuilt on every read: the buffer is cleared and then filled by a depth-first walk.
        /// </summary>
        public string Summary {
            get {
                _summry = string.Empty;
                GetSummry(this);
                return _summry;
            }
        }


        /// <summary>
        /// A SimpleFormula adds its Text. An oBox adds its own Summary first and then its
        /// children's, and an iBox adds only its children's. For example, "x" followed by an oBox
        /// with Summary "F" that holds "2" gives "xF2". Exact type checks mean subclasses and other
        /// elements add nothing.
        /// </summary>
        void GetSummry(Object o) {
            if (o.GetType() == typeof(SimpleFormula)) {
                var o1 = (SimpleFormula)o;
                _summry += o1.Text;
                return;
            }
            if (o.GetType() == typeof(oBox)) {
                var o1 = (oBox)o;
                _summry += o1.Summary;
                if (o1.Children.Count > 0)
                    foreach (UIElement child in o1.Children)
                        GetSummry(child);
                return;
            }
            if (o.GetType() == typeof(iBox)) {
                var o1 = (iBox)o;
                if (o1.Children.Count > 0)
                    foreach (UIElement child in o1.Children)
                        GetSummry(child);
                return;
            }
        }



        /// <summary>
        /// Children that are neither oBox nor SimpleFormula are left out of the copy. Margin and
        /// indexAmongObox keep their defaults, and the background follows the copied IsSelected.
        /// </summary>
        public iBox Clone() {
            iBox c = new iBox();
            c.IsSelected = this.IsSelected;
            c.index = this.index;
            c.LatestSize = LatestSize;
            if (this.Children.Count > 0) {
                foreach (UIElement child in this.Children) {
                    if (child.GetType() == typeof(oBox)) {
                        oBox O = (oBox)child;
                        c.Children.Add(O.Clone());
                    } else if (child.GetType() == typeof(SimpleFormula)) {
                        SimpleFormula S = (SimpleFormula)child;
                        c.Children.Add(S.Clone());
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// Draws a copy of this formula on white into a bitmap of its natural size at 96 dpi.
        /// </summary>
        public RenderTargetBitmap DrawCopy() {
            // Drawing a copy leaves the shown panel untouched. The copy has no parent, so it is
            // measured with unlimited space and arranged by hand to get its natural size before
            // rendering. The size is rounded up and held to at least 1 pixel, so 120.3 by 0
            // becomes 121 by 1.
            iBox c = Clone();
            c.Background = Brushes.White;
            c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            c.Arrange(new Rect(c.DesiredSize));
            RenderTargetBitmap bmp = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(c.DesiredSize.Width)),
                Math.Max(1, (int)Math.Ceiling(c.DesiredSize.Height)), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(c);
            return bmp;
        }

        /// <summary>
        /// Written only as a side effect of reading role.
        /// </summary>
        Thickness roleMargin;
        /// <summary>
        /// Copied by Clone; nothing in this class sets it.
        /// </summary>
        public Size LatestSize { get; set; }
    }
}
