/*
 * Hosts the root formula box on a canvas, keeps it scaled and vertically centered, and drives
 * caret movement, click focusing and drag-line selection over its tree of iBox, oBox and
 * SimpleFormula elements. Most methods walk that tree recursively by exact runtime type and share
 * state through the view model: FocusedSF, LatestSF, nearestSF, dist, LR and the drag line dLine
 * with its SP and EP points. A drag selection first runs SelectObjctInDragLine, whose
 * JudgeCrossing calls count hits into CrossObjCnt, and only then DispSelectionHandle draws two
 * draggable handles from that count. InitializeDU must run before any method that touches the
 * window or view model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace SikiRaku
{
	/// <summary>
	/// Children holds the root box _f and, after a drag selection, the two handle polygons, which
	/// ClearHandle finds by their Polygon type.
	/// </summary>
	public class DisplayUnit : Canvas
	{
		/// <summary>
		/// Both stay null until InitializeDU runs; Changed also has no subscriber until then, so
		/// assigning f earlier skips the layout update.
		/// </summary>
		MainWindow _mw;
		MainWindow_vm _vm;

		/// <summary>
		/// 初期化
		/// </summary>
		/// <param name="mw"></param>
		/// <param name="vm"></param>
		public void InitializeDU(MainWindow mw, MainWindow_vm vm)
		{
			_mw = mw;
			_vm = vm;
			// One handler is added per call, so each further InitializeDU call adds another
			// subscriber that runs on every later assignment of f.
			Changed += (sender, e) =>
			{
				// 数式内に変化があった場合Gridレイアウトを修正
				_mw.UiChageByFormulaChange();
			};
		}

		/// <summary>
		/// Assigning a new root replaces every canvas child, handle polygons included, with the
		/// box, focuses its active SimpleFormulas and then raises Changed so the window lays itself
		/// out again.
		/// </summary>
		public iBox f { 
			get { return _f; }
			set
			{
				_f = value;

				// 数式のサイズが変化した場合に使用する
				_f.SizeChanged += (sender, e) => { F_SIizeChanged(); };
				Children.Clear();
				Children.Add(_f);
				ReFocus(_f);
				if ( Changed != null ) Changed(this,EventArgs.Empty);
			}
		}

		/// <summary>
		/// This initial box is never added to the canvas and gets no SizeChanged handler; only
		/// boxes assigned through f get both.
		/// </summary>
		iBox _f = new iBox();

		/// <summary>
		/// Counts, during one selection pass, elements the drag line crosses fully plus
		/// SimpleFormulas given a partial text selection; JudgeCrossing adds to it and callers
		/// reset it to 0 first.
		/// </summary>
		public int CrossObjCnt = 0;
		private event EventHandler Changed;

		/// <summary>
		/// The setter runs ReFocus and Changed while the new box is still empty; the SimpleFormula
		/// is added afterwards and focused directly, leaving an empty formula with a caret.
		/// </summary>
		public void Clear()
		{
			f = new iBox();
			SimpleFormula sf = new SimpleFormula(_vm);
			f.Children.Add(sf);
			sf.Focus();
		}
		/// <summary>
		/// Shrinks the formula uniformly when it overflows the canvas, keeping 10% spare room: for
		/// a 400-wide canvas and a 500-wide formula s1 = 400 / 500 * 0.9 = 0.72, and with the
		/// height fitting s2 = 1, so s = 0.72 because the smaller factor wins. Only the width
		/// factor is floored at CmnValue.MinimumFormulaScale, so a tall formula can still shrink
		/// below that minimum.
		/// </summary>
		public void F_SIizeChanged()
		{
			double s1;

			if (ActualWidth < _f.ActualWidth)
			{
				s1 = ActualWidth / (_f.ActualWidth) * 0.9;
				if (s1 < CmnValue.MinimumFormulaScale) { s1 = CmnValue.MinimumFormulaScale; }
			}
			else
			{
				s1 = 1;
			}

			double s2;
			if (ActualHeight < _f.ActualHeight)
			{
				s2 = ActualHeight / (_f.ActualHeight) * 0.9;
			}
			else
			{
				s2 = 1;
			}

			double s;
			if (s1 < s2) { s = s1; } else { s = s2; }

			// The scale is set whatever s is, so an earlier shrink is undone once the formula fits
			// again.
			_f.LayoutTransform = new ScaleTransform(s, s);

			// DUの高さの半分 - 数式の高さの半分(高さ = 数式の高さ * s)
			var topMargin = this.ActualHeight / 2 - _f.ActualHeight * s / 2;
			// With a 200-high canvas, a 100-high formula and s = 0.72, the top is 100 - 36 = 64.
			_f.SetValue(Canvas.TopProperty, topMargin);
			// 左のマージンを追加
			_f.SetValue(Canvas.LeftProperty, 16.0);

			// LatestSize stores ActualWidth and ActualHeight as read, not multiplied by s.
			_f.LatestSize = new Size(_f.ActualWidth, _f.ActualHeight);

			Trace.WriteLine("Fのサイズ: " + _f.LatestSize.ToString());
		}

		/// <summary>
		/// Only stores the start point; the selection is recomputed once the end point arrives
		/// through SetEPFromSimpleFormula.
		/// </summary>
		public void SetSPFromSimpleFormula(Point p)
		{
			_vm.dLine.SP = p;
		}

		/// <summary>
		/// Each end-point update resets the count, tests every element of the root box against the
		/// new line and redraws the handles, so the handles vanish when nothing is crossed.
		/// </summary>
		public void SetEPFromSimpleFormula(Point p)
		{
			_vm.dLine.EP = p;
			CrossObjCnt = 0;

			SelectObjctInDragLine(_f);

			DispSelectionHandle(CrossObjCnt);
		}

		/// <summary>
		/// Marks each iBox, oBox and SimpleFormula selected only when the drag line crosses both
		/// its left and right edges, and clears the mark otherwise; boxes are descended into
		/// whether selected or not. Types are compared exactly, so other child types and subclasses
		/// are skipped.
		/// </summary>
		public void SelectObjctInDragLine(object o)
		{
			if (o.GetType() == typeof(iBox))
			{
				iBox box = (iBox)o;

				if (JudgeCrossing(o as FrameworkElement))
				{
					box.IsSelected = true;
				}
				else
				{
					box.IsSelected = false;
				}

				if (box.Children.Count > 0)
				{
					foreach (var item in box.Children)
					{
						SelectObjctInDragLine(item);
					}
				}
			}
			else if (o.GetType() == typeof(oBox))
			{
				oBox box = (oBox)o;

				if (JudgeCrossing(o as FrameworkElement))
				{
					box.IsSelected = true;
				}
				else
				{
					box.IsSelected = false;
				}

				if (box.Children.Count > 0)
				{
					foreach (var item in box.Children)
					{
						SelectObjctInDragLine(item);
					}
				}
			}
			else if (o.GetType() == typeof(SimpleFormula))
			{
				
				SimpleFormula sf = o as SimpleFormula;

				if (JudgeCrossing(sf))
				{
					sf.IsSelected = true;
				}
				else
				{
					sf.IsSelected = false;
				}
			}
		}


		/// <summary>
		/// 判定用の線と四角が交差しているか判定する
		/// </summary>
		private bool JudgeCrossing(FrameworkElement o)
		{
			// Corners are taken in BaseGrid coordinates, the same space as the drag line; p12 and
			// p13 are the top and bottom of the left edge, p14 and p15 those of the right edge.
			Point p11 = o.TranslatePoint(new Point(0, 0), _mw.BaseGrid);
			Point p12 = p11;
			Point p13 = new Point(p11.X, p11.Y + o.ActualHeight);
			Point p14 = new Point(p11.X + o.ActualWidth, p11.Y);
			Point p15 = new Point(p11.X + o.ActualWidth, p11.Y + o.ActualHeight);

			bool hit1 = false;
			bool hit2 = false;
			// Segment-intersection test: the left edge's ends must lie strictly on opposite sides
			// of the drag line, and the line's ends strictly on opposite sides of the edge; each
			// product of two cross products is negative only then, so touching a corner or running
			// along the edge does not count.
			if (((_vm.dLine.SPx - _vm.dLine.EPx) * (p12.Y - _vm.dLine.SPy) + (_vm.dLine.SPy - _vm.dLine.EPy) * (_vm.dLine.SPx - p12.X))
			   * ((_vm.dLine.SPx - _vm.dLine.EPx) * (p13.Y - _vm.dLine.SPy) + (_vm.dLine.SPy - _vm.dLine.EPy) * (_vm.dLine.SPx - p13.X)) < 0
			   && ((p12.X - p13.X) * (_vm.dLine.SPy - p12.Y) + (p12.Y - p13.Y) * (p12.X - _vm.dLine.SPx))
			   * ((p12.X - p13.X) * (_vm.dLine.EPy - p12.Y) + (p12.Y - p13.Y) * (p12.X - _vm.dLine.EPx)) < 0)
			{
				hit1 = true;
			}

			// Same test against the right edge. Both hits mean the line passes right through the
			// element; exactly one hit means the line starts or ends inside it.
			if (((_vm.dLine.SPx - _vm.dLine.EPx) * (p14.Y - _vm.dLine.SPy) + (_vm.dLine.SPy - _vm.dLine.EPy) * (_vm.dLine.SPx - p14.X))
			        * ((_vm.dLine.SPx - _vm.dLine.EPx) * (p15.Y - _vm.dLine.SPy) + (_vm.dLine.SPy - _vm.dLine.EPy) * (_vm.dLine.SPx - p15.X)) < 0
					&& ((p14.X - p15.X) * (_vm.dLine.SPy - p14.Y) + (p14.Y - p15.Y) * (p14.X - _vm.dLine.SPx))
			        * ((p14.X - p15.X) * (_vm.dLine.EPy - p14.Y) + (p14.Y - p15.Y) * (p14.X - _vm.dLine.EPx)) < 0)
			{
				hit2 = true;
			}

			if (o.GetType() == typeof(SimpleFormula))
			{
				SimpleFormula sf = o as SimpleFormula;
				// Clearing the selection first makes each pass start from nothing, so an SF the
				// line no longer reaches loses its old highlight.
				sf.SelectionLength = 0;


				// 左右の列だけSimpleFormulaは例外的に選択を行う
				if ((_vm.dLine.SPx < _vm.dLine.EPx && p11.X < _vm.dLine.SPx && _vm.dLine.EPx < p14.X)
				    || (_vm.dLine.EPx < _vm.dLine.SPx && p11.X < _vm.dLine.EPx && _vm.dLine.SPx < p14.X))
				{
					// Reached when both ends of the line lie strictly between the SF's left and
					// right x, and Ly must also fall within its height. Lx and Rx become x offsets
					// from the SF's left edge and are mapped to character indices at mid-height;
					// negative indices become 0, a reversed pair collapses to an empty selection,
					// and an empty selection is not counted.
					if (p12.Y < _vm.dLine.Ly && _vm.dLine.Ly < p13.Y)
					{
						Point lp = new Point(_vm.dLine.Lx - p12.X, sf.ActualHeight / 2);
						Point rp = new Point(_vm.dLine.Rx - p12.X, sf.ActualHeight / 2);
						int ls = sf.GetCharacterIndexFromPointEX(lp, false);
						int rs = sf.GetCharacterIndexFromPointEX(rp, false);

						if (ls < 0)
						{
							ls = 0;
						}
						if (rs < 0)
						{
							rs = 0;
						}
						if (rs < ls)
						{
							ls = rs;
						}

						sf.SelectionStart = ls;
						sf.SelectionLength = rs - ls;
						if (sf.SelectionLength > 0)
						{
							CrossObjCnt += 1;
						}

						// The SF becomes the focused one even when its selection is empty.
						_vm.FocusedSF = sf;
						_vm.FocusedSF.Focus();
					}
				}

				// With hit1 only, the line enters through the left edge, so text from index 0 up
				// to the character at Rx is selected; with hit2 only, it enters through the right
				// edge, so selection runs from the character at Lx onward. Empty text is skipped,
				// and otherwise the SF counts once even if the selection is empty.
				if (hit1 != hit2)
				{
					if (sf.Text.Length > 0)
					{

						if (hit1)
						{
							sf.SelectionStart = 0;
							Point lp = new Point(_vm.dLine.Rx - p12.X, sf.ActualHeight / 2);
							int ls = sf.GetCharacterIndexFromPointEX(lp, false);
							if (ls < 0)
							{
								ls = 0;
							}
							sf.SelectionLength = ls;

							_vm.FocusedSF = sf;
						}
						else
						{
							Point lp = new Point(_vm.dLine.Lx - p12.X, sf.ActualHeight / 2);
							int ls = sf.GetCharacterIndexFromPointEX(lp, false);
							if (ls < 0)
							{
								ls = 0;
							}
							sf.SelectionStart = ls;
							sf.SelectionLength = sf.Text.Length - ls + 1;

							_vm.FocusedSF = sf;
						}

						CrossObjCnt += 1;

						_vm.FocusedSF.Focus();
					}
				}
			}

			// A full crossing counts once for any element type, and the return value becomes
			// IsSelected in the caller.
			if (hit1 && hit2)
			{
				CrossObjCnt += 1;
			}

			return hit1 && hit2;
		}

		/// <summary>
		/// Depth-first search for the SimpleFormula closest to p, clearing every selection mark and
		/// text selection it passes and focusing each SF in turn. The best so far lives in
		/// _vm.dist, _vm.nearestSF and _vm.LR and is replaced only on a strictly smaller distance,
		/// so callers must set dist high first and ties go to the earlier SF in tree order. Types
		/// are matched by exact name.
		/// </summary>
		public void GetNearestTextBox(Point p, object parent)
		{
			UIElementCollection children = null;
			var parentTypeName = parent.GetType().Name;
			if (parentTypeName == "oBox")
			{
				oBox b = (oBox)parent;
				b.IsSelected = false;
				children = b.Children;
			}
			else if (parentTypeName == "iBox")
			{
				iBox b = (iBox)parent;
				b.IsSelected = false;
				children = b.Children;
			}
			else if (parentTypeName == "SimpleFormula")
			{
				SimpleFormula sf = (SimpleFormula)parent;
				sf.IsSelected = false;
				sf.SelectionLength = 0;
				sf.Focus();
				double[] distanceAndLR = GetDistance(p, sf);

				if (_vm.dist > distanceAndLR[0])
				{
					_vm.dist = distanceAndLR[0];
					_vm.nearestSF = sf;
					_vm.LR = (int)distanceAndLR[1];
				}
			}

			if (children != null)
			{
				foreach (var item in children)
				{
					GetNearestTextBox(p, item);
				}
			}
		}

		/// <summary>
		/// Pointとsfの左右端どちらが近いかを判別する為の距離。
		/// </summary>
		private double[] GetDistance(Point p, SimpleFormula sf)
		{
			// Returns {distance, side}: side 0 for the left-edge midpoint, 1 for the right, 3 with
			// distance 0 when p is inside the text extent. For an SF at (100, 50), 80 by 20, a
			// click at (190, 60) is 90 from (100, 60) and 10 from (180, 60), giving {10, 1} unless
			// it is inside the extent.
			Point ps = sf.TranslatePoint(new Point(0, 0), _mw.BaseGrid);
			List<double> distanceList = new List<double>();
			distanceList.Add((new Point(ps.X, ps.Y + sf.ActualHeight / 2) - p).Length);
			distanceList.Add((new Point(ps.X + sf.ActualWidth, ps.Y + sf.ActualHeight / 2) - p).Length);

			// Starting at 1000000 with index -1, an equal distance keeps the left side; the index
			// stays -1 only if both distances are at least 1000000.
			double d1 = 1000000;
			int d1_i = -1;
			for (int i = 0; i < distanceList.Count; i++)
			{
				if (d1 > distanceList[i])
				{
					d1 = distanceList[i];
					d1_i = i;
				}
			}

			// The inside test uses ExtentWidth and ExtentHeight rather than the actual size, with
			// strict bounds, so a point exactly on an edge is outside.
			if ((ps.X < p.X && p.X < ps.X + sf.ExtentWidth) && (ps.Y < p.Y && p.Y < ps.Y + sf.ExtentHeight))
			{
				d1 = 0;
				d1_i = 3;
			}


			double[] result = new double[] { d1, d1_i };

			return result;
		}


		/// <summary>
		/// Moves the caret one element in direction, where "Next" goes forward and any other string
		/// backward, climbing toward the root until a neighbor exists. Inside an iBox, two adjacent
		/// oBoxes get a new empty SimpleFormula between them, and an oBox at either end gets one
		/// appended or prepended, so the caret lands in a SimpleFormula. Inside an oBox, an iBox
		/// steps to a sibling by indexAmongObox. When the parent is neither an iBox nor an oBox,
		/// nothing happens.
		/// </summary>
		public void MoveNext(FrameworkElement thisObj, string direction)
		{
			FrameworkElement thisObjParent = thisObj.Parent as FrameworkElement;
			if (thisObjParent == null) { return; }

			// parentの型を見て処理を分ける。
			if (thisObjParent.GetType() == typeof(iBox))
			{
				iBox parent = (iBox)thisObjParent;
				int thisObjIndex = parent.Children.IndexOf(thisObj);
				var neighbor = GetNeighbor(thisObj, direction);
				if (neighbor != null)
				{
					// obox-oboxの場合は間に空のsfが必要
					if (thisObj.GetType() == typeof(oBox) && neighbor.GetType() == typeof(oBox))
					{
						SimpleFormula s = new SimpleFormula(_vm);

						if (direction == "Next")
						{
							parent.Children.Insert(thisObjIndex + 1, s);
						}
						else
						{
							// Going backward inserts at thisObj's own index, placing the new SF
							// just before it.
							parent.Children.Insert(thisObjIndex, s);
						}

						ForcusXBox(s, direction);
					}
					else
					{
						ForcusXBox(neighbor, direction);
					}
				}
				else
				{
					if (thisObj.GetType() == typeof(SimpleFormula))
					{
						MoveNext(thisObjParent, direction);
					}
					else if (thisObj.GetType() == typeof(iBox))
					{
						var role = parent.role;
						// For a cell role the enclosing box's parent is cast to oBox, so it must
						// be one; climbing continues from that oBox when the enclosing box has no
						// neighbor in this direction, and from the enclosing box otherwise.
						if (role == "cell_Left" || role == "cell_Right" || role == "cell_Center" || role == "cell_Top" || role == "cell_Bottom")
						{
							var oboxParent = (oBox)parent.Parent;
							var oBoxnextNeighbor = GetNeighbor(parent, direction);

							if (oBoxnextNeighbor == null)
							{
								MoveNext(oboxParent, direction);
							}
							else
							{
								MoveNext(parent, direction);
							}
						}
						else
						{
							MoveNext(parent, direction);
						}
					}
					else if (thisObj.GetType() == typeof(oBox))
					{
						SimpleFormula s = new SimpleFormula(_vm);

						if (direction == "Next")
						{
							parent.Children.Add(s);
						}
						else
						{
							parent.Children.Insert(0, s);
						}

						ForcusXBox(s, direction);
					}
				}
			}
			else if (thisObjParent.GetType() == typeof(oBox) && thisObj.GetType() == typeof(iBox))
			{
				iBox obj = (iBox)thisObj;
				FrameworkElement neighbor = GetNeighbor(obj, direction);
				if (neighbor != null)
				{
					GoNeighbor(neighbor, direction);
				}
				else
				{
					MoveNext(thisObjParent, direction);
				}
			}
		}

		/// <summary>
		/// Returns the sibling in direction, or null. An iBox looks for the sibling iBox whose
		/// indexAmongObox is one more for "Next" or one less otherwise, so index 1 finds index 2
		/// going forward, and a negative index finds nothing. Other elements use their position in
		/// the parent's Children and get null at either end.
		/// </summary>
		private FrameworkElement GetNeighbor(FrameworkElement elm, string BN)
		{
			var parent = elm.Parent as FrameworkElement;

			UIElementCollection children = GetChildren(parent);
			if (parent.GetType() == typeof(oBox))
			{
				oBox par = (oBox)parent;
				children = par.Children;
			}
			else if (parent.GetType() == typeof(iBox))
			{
				iBox par = (iBox)parent;
				children = par.Children;
			}

			if (elm.GetType() == typeof(iBox))
			{
				iBox ibox = (iBox)elm;
				if ((ibox.indexAmongObox >= 0) && (children != null))
				{
					int plusOrMinus = -1;
					if (BN == "Next") { plusOrMinus = 1; }
					foreach (var i in children)
					{
						var t = i.GetType();
						if (t == typeof(iBox))
						{
							iBox j = (iBox)i;
							if (j.indexAmongObox == ibox.indexAmongObox + plusOrMinus)
							{
								return j;
							}
						}
					}
				}
			}
			else
			{
				int currentIndex = children.IndexOf(elm);
				if (currentIndex > -1)
				{
					if (BN == "Next" && currentIndex < children.Count - 1)
					{
						return (FrameworkElement)children[currentIndex + 1];
					}
					else if (BN != "Next" && currentIndex > 0)
					{
						return (FrameworkElement)children[currentIndex - 1];
					}
				}
			}
			return null;
		}


		/// <summary>
		/// Children of an exact oBox or iBox, otherwise null.
		/// </summary>
		private UIElementCollection GetChildren(FrameworkElement elm)
		{
			UIElementCollection children = null;
			if (elm.GetType() == typeof(oBox))
			{
				oBox par = (oBox)elm;
				children = par.Children;
			}
			else if (elm.GetType() == typeof(iBox))
			{
				iBox par = (iBox)elm;
				children = par.Children;
			}

			return children;
		}


		/// <summary>
		/// Enters a neighboring box at its first child going forward or its last going backward; an
		/// empty box leaves focus unchanged.
		/// </summary>
		private void GoNeighbor(object neighbor, string direction)
		{
			var elm = (FrameworkElement)neighbor;
			var children = GetChildren(elm);

			if (children.Count > 0)
			{
				int index = 0;
				if (direction != "Next")
				{
					index = children.Count - 1;
				}

				ForcusXBox(children[index], direction);
			}
		}


		/// <summary>
		/// True only for an iBox directly inside an oBox whose mType is Frac while the gesture type
		/// is "NF".
		/// </summary>
		private bool isFracNF(iBox o)
		{
			var parent = o.Parent;
			if ((parent.GetType() == typeof(oBox)) && ((oBox)parent).mType == mType.Frac && _vm.gestureType == "NF")
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// DUのFフォームに表示されている式内でのカットと移動を担当する
		/// FocusedSFから一番近いSFにフォーカスを移す。
		/// </summary>
		public void CaretMove(object o)
		{
			// o must be a boxed int. FocusedSF is refreshed from the tree first, falling back to
			// LatestSF. With text "ab" and the caret at 2, +1 leaves through MoveNext, while at 1
			// it just moves to 2; a delta of 0 never moves.
			int delta = (int)o;
			_vm.ForcusedSF_Search(f);

			// FocusedSFがnullの場合は一番最後に入力されたsfにフォーカスする
			if (_vm.FocusedSF == null)
			{
				_vm.LatestSF.Focus();
				_vm.FocusedSF = _vm.LatestSF;
			}

			int fsIndex = _vm.FocusedSF.SelectionStart;

			if (delta > 0 && fsIndex == _vm.FocusedSF.Text.Length)
			{
				MoveNext(_vm.FocusedSF, "Next");
			}
			else if (delta < 0 && fsIndex == 0)
			{
				MoveNext(_vm.FocusedSF, "Back");
			}
			else
			{
				_vm.FocusedSF.SelectionStart = fsIndex + delta;
			}
		}

		/// <summary>
		/// フォーカスされているSFが変更されていたらフォーカスを調整する
		/// 右クリックして数式を消すとFocusedSFのpointToScreenができなくなった
		/// </summary>
		public void CheckFocusedSF()
		{
			// PointToScreen throws once the element is no longer connected to a presentation
			// source, as after its formula is removed, and a null FocusedSF throws too; either
			// failure lands in the catch, which rebuilds focus.
			try
			{
				var test = _vm.FocusedSF.PointToScreen(new Point(0, 0));
			}
			catch
			{
				_vm.FocusedSF = null;

				// FocusedSFがnullの要素があったときの対応
				// 式に１つもSFが無い場合はSFを挿入
				if (_vm.F.Children.Count == 0)
				{
					SimpleFormula s = new SimpleFormula(_vm);
					_vm.F.Children.Add(s);

					_vm.FocusedSF = s;
					_vm.FocusedSF.Focus();
				}
				else {
					_vm.ForcusedSF_Search(_vm.F);

					if (_vm.FocusedSF == null)
					{
						_vm.dist = 1000000;
						_mw.du.GetNearestTextBox(_vm.dLine.EP, _vm.F);
						_vm.FocusedSF = _vm.nearestSF;
						_vm.FocusedSF.Focus();
						if (_vm.LR < 1)
						{
							_vm.FocusedSF.Select(0, 0);
						}
						else if (_vm.LR == 1)
						{
							_vm.FocusedSF.Select(_vm.nearestSF.Text.Length, 0);
						}
					}
				}
			}
		}

		/// <summary>
		/// Walks the tree depth-first, sets FocusedSF when it finds a focused SimpleFormula but
		/// never clears it, and leaves LatestSF on the last SimpleFormula visited, the last one in
		/// tree order.
		/// </summary>
		public void SearchForcusedSF(object o)
		{
			if (o.GetType() == typeof(iBox))
			{
				iBox box = (iBox)o;

				if (box.Children.Count > 0)
				{
					foreach (var item in box.Children)
					{
						SearchForcusedSF(item);
					}
				}
			}
			else if (o.GetType() == typeof(oBox))
			{
				oBox box = (oBox)o;

				if (box.Children.Count > 0)
				{
					foreach (var item in box.Children)
					{
						SearchForcusedSF(item);
					}
				}
			}
			else if (o.GetType() == typeof(SimpleFormula))
			{
				SimpleFormula sf = (SimpleFormula)o;
				if (sf.IsFocused)
				{
					_vm.FocusedSF = sf;
				}
				
				_vm.LatestSF = sf;
			}
		}

		/// <summary>
		/// ネストを一番深い箇所に入ってFocusを行う
		/// </summary>
		private void ForcusXBox(object o, string BN)
		{
			// Descends into o until it reaches a SimpleFormula, focuses it, makes it FocusedSF and
			// puts the caret at its start going forward or its end going backward. An oBox is
			// entered through the first child of GetTop() or the last child of GetEnd(); an iBox
			// through its first child, or its last under the "NF" gesture when it has several. An
			// iBox must have at least one child; other empty boxes end the descent without moving
			// focus.
			if (o.GetType() == typeof(SimpleFormula))
			{
				SimpleFormula sf = (SimpleFormula)o;
				sf.Focus();
				_vm.FocusedSF = sf;
				if (BN == "Next")
				{
					sf.Select(0, 0);
				}
				else
				{
					sf.Select(sf.Text.Length, 0);
				}
			}
			else if (o.GetType() == typeof(oBox))
			{
				oBox ob = (oBox)o;
				if (BN == "Next")
				{
					var a = ob.GetTop().Children;
					if (a.Count == 0) { return; }
					ForcusXBox(a[0], BN);
				}
				else
				{
					var ibox = ob.GetEnd();
					if ((ibox != null) && (ibox.Children.Count > 0))
					{
						var b = ibox.Children;
						ForcusXBox(b[b.Count - 1], BN);
					}
				}
			}
			else if (o.GetType() == typeof(iBox))
			{
				//thisObjParentのstackpanelStackChildrenの最初の要素が、SimpleFormulaかoBoxであるかを判別する。
				iBox box = (iBox)o;
				// iboxのチルドレンはSimpleFormulaかoBoxのどちらかの型で宣言されるが、
				// 型に決まりはないので以下のようにする
				UIElement elm = box.Children[0];
				if (_vm.gestureType == "NF" && box.Children.Count > 1)
				{
					elm = box.Children[box.Children.Count - 1];
				}

				if (elm.GetType() == typeof(SimpleFormula))
				{
					SimpleFormula sf = (SimpleFormula)elm;
					sf.Focus();
					if (BN == "Next")
					{
						sf.Select(0, 0);
					}
					else
					{
						sf.Select(sf.Text.Length, 0);
					}

					_vm.FocusedSF = sf;
				}
				else if (elm.GetType() == typeof(oBox))
				{
					ForcusXBox(elm, BN);
				}
				else if (elm.GetType() == typeof(iBox))
				{
					var boxChi = ((iBox)elm).Children;
					if (boxChi.Count == 0) { return; }
					if (BN == "Next")
					{
						ForcusXBox(boxChi[0], BN);
					}
					else
					{
						ForcusXBox(boxChi[boxChi.Count - 1], BN);
					}
				}
			}
		}


		/// <summary>
		/// Focuses every active SimpleFormula in tree order; each Focus call moves keyboard focus,
		/// so the last active one visited keeps it.
		/// </summary>
		public void ReFocus(object o)
		{
			if (o.GetType() == typeof(iBox))
			{
				iBox box = (iBox)o;

				if (box.Children.Count > 0)
				{
					foreach (var item in box.Children)
					{
						ReFocus(item);
					}
				}
			}
			else if (o.GetType() == typeof(oBox))
			{
				oBox box = (oBox)o;

				if (box.Children.Count > 0)
				{
					foreach (var item in box.Children)
					{
						ReFocus(item);
					}
				}
			}
			else if (o.GetType() == typeof(SimpleFormula))
			{
				SimpleFormula sf = (SimpleFormula)o;
				// 数式挿入時にsfは均等な距離で配置されるが、それぞれにfocusが当たらない対策
				if (sf.IsActive)
				{ sf.Focus(); }
			}
		}

		/// <summary>
		/// Resets the search state, then puts the caret in the SF closest to the click: at the
		/// start for side 0 or -1, at the end for side 1, and only focus for side 3, a click inside
		/// the text. TokuteiMojiNaraSelect gets the first chance to set the selection, and plain
		/// caret placement runs only when it returns false. Nothing happens if no SimpleFormula was
		/// found.
		/// </summary>
		public void ForcusByClick(Point p)
		{
			_vm.nearestSF = null;
			_vm.dist = 1000000;
			_vm.LR = 0;
			GetNearestTextBox(p, _vm.F);

			if (_vm.nearestSF == null) { return; }

			_vm.FocusedSF = _vm.nearestSF;
			if (_vm.LR < 1)
			{

				_vm.FocusedSF.Focus();
				_vm.FocusedSF.SelectionLength = 0;

				// クリックしたのが特定文字:の場合選択を行う
				if (!_vm.FocusedSF.TokuteiMojiNaraSelect(0, 0))
				{
					_vm.FocusedSF.Select(0, 0);
				}
			}
			else if (_vm.LR == 1)
			{
				_vm.FocusedSF.Focus();
				int nearestSfTextLength = _vm.nearestSF.Text.Length;
				if (!_vm.FocusedSF.TokuteiMojiNaraSelect(nearestSfTextLength, 0))
				{
					_vm.FocusedSF.Select(nearestSfTextLength, 0);
				}
			}
			else
			{
				_vm.FocusedSF.Focus();
			}
		}

		/// <summary>
		/// The same pass as SetEPFromSimpleFormula, but over _vm.F with the line as it stands.
		/// Keyboard focus is cleared and then given back to FocusedSF, which the pass may have
		/// changed, so focus ends there, or nowhere when it is null.
		/// </summary>
		public void SelectByDrag()
		{

			// 選択した（交差した）SFの再帰処理
			CrossObjCnt = 0;

			SelectObjctInDragLine(_vm.F);

			DispSelectionHandle(CrossObjCnt);

			Keyboard.ClearFocus();
			if (_vm.FocusedSF != null)
			{
				_vm.FocusedSF.Focus();
			}
		}
		/// <summary>
		/// Old handles go first, so a zero count leaves none; a positive count adds one right and
		/// one left handle.
		/// </summary>
		public void DispSelectionHandle(int cnt)
		{
			ClearHandle();

			if (cnt > 0)
			{
				var R = new SelectionHandle("R", _mw, _vm);
				Children.Add(R.polygon);
				var L = new SelectionHandle("L", _mw, _vm);
				Children.Add(L.polygon);
			}
		}

		public void ClearHandle()
		{
			// Polygons are gathered first and removed in a second loop, because removing from
			// Children while enumerating it would throw.
			ArrayList list = new ArrayList();
			foreach (var item in Children)
			{
				if (item.GetType() == typeof(System.Windows.Shapes.Polygon))
				{
					list.Add(item);
				}
			}

			foreach (var item in list)
			{
				Children.Remove((System.Windows.Shapes.Polygon)item);
			}
		}

		/// <summary>
		/// A draggable polygon at one end of the selection; "R" marks the right handle and any
		/// other string the left. Dragging slides it sideways, and release shifts the matching line
		/// end point by the drag distance and reruns the selection, which replaces both handles.
		/// </summary>
		class SelectionHandle
		{
			private System.Windows.Shapes.Polygon _handle;
			bool _isDrag;
			Point _sp;
			Point _ep;
			MainWindow _mw;
			MainWindow_vm _vm;
			double _deltaX;
			double _offset;
			DragLine _dLine;
			DisplayUnit _du;

			string _LR = string.Empty;


			public SelectionHandle(string LR, MainWindow mw, MainWindow_vm vm)
			{
				_LR = LR;
				_mw = mw;
				_vm = vm;
				_dLine = _vm.dLine;
				_du = _mw.du;
				_offset = _mw.du.Margin.Left; // DU.MarginLeftは数式編集領域のMargin
				_handle = new System.Windows.Shapes.Polygon();
				_handle.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(MouseDownHandler);
				_handle.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(MouseUpHandler);
				_handle.MouseMove += new System.Windows.Input.MouseEventHandler(MouseMoveHandler);
			}


			void MouseDownHandler(object sender, MouseButtonEventArgs e)
			{

				// Marking the event handled stops the press from bubbling on to parent elements.
				e.Handled = true;
				_isDrag = true;
				_sp = e.GetPosition(_mw.BaseGrid);
			}


			void MouseUpHandler(object sender, MouseButtonEventArgs e)
			{
				e.Handled = true;
				_isDrag = false;
				// The right handle belongs to whichever end point has the larger x: with SP.x 100
				// and EP.x 300, dragging R by 40 moves EP to 340, and if SP is the right end, SP
				// moves instead. The left handle mirrors this.
				if (_LR == "R")
				{
					if (_dLine.SPx < _dLine.EPx)
					{
						_dLine.EP = new Point(_dLine.EPx + _deltaX, _dLine.EPy);
					}
					else
					{
						_dLine.SP = new Point(_dLine.SPx + _deltaX, _dLine.SPy);
					}
				}
				else
				{
					if (_dLine.SPx < _dLine.EPx)
					{
						_dLine.SP = new Point(_dLine.SPx + _deltaX, _dLine.SPy);
					}
					else
					{
						_dLine.EP = new Point(_dLine.EPx + _deltaX, _dLine.EPy);
					}
				}

				_vm.dLine.SP = _dLine.SP;
				// Recomputes the selection for the moved line and redraws the handles, discarding
				// this one.
				_du.SetEPFromSimpleFormula(_dLine.EP);
			}


			void MouseMoveHandler(object sender, MouseEventArgs e)
			{
				e.Handled = true;
				if (_isDrag)
				{
					// _deltaX is measured from the press point, and Canvas.Left offsets the
					// polygon by it because its points already hold its resting position.
					_ep = Mouse.GetPosition(_mw.BaseGrid);

					var element = sender as UIElement;
					_deltaX = _ep.X - _sp.X;

					Canvas.SetLeft(element, _deltaX);
				}
			}

			/// <summary>
			/// Each read rebuilds the fill and points from the current Lx or Rx, so the shape
			/// reflects the line at the time of the call. The right handle spans rx to rx + 50 and
			/// the left lx - 50 to lx, both reaching down to 100, with the top running from 30 on
			/// the inner side down to 60 on the outer side.
			/// </summary>
			public System.Windows.Shapes.Polygon polygon
			{
				get
				{
					_handle.Fill = new SolidColorBrush(Color.FromArgb(120, 127, 167, 238));

					var pc = new PointCollection();
					if (_LR == "R")
					{
						var rx = _dLine.Rx - _offset;
						pc.Add(new Point(rx, 30));
						pc.Add(new Point(rx, 100));
						pc.Add(new Point(rx + 50, 100));
						pc.Add(new Point(rx + 50, 60));
					}
					else
					{
						var lx = _dLine.Lx - _offset;
						pc.Add(new Point(lx - 50, 60));
						pc.Add(new Point(lx - 50, 100));
						pc.Add(new Point(lx, 100));
						pc.Add(new Point(lx, 30));
					}
					
					_handle.Points = pc;
					return _handle;
				}
			}
		}
	}
}
