/*
 * Turns pointer gestures on an on-screen key grid, physical keystrokes, macro input and
 * function-selector picks into edits of the focused formula. CommandMapping looks up the grid cell
 * under the pointer and branches on that cell and on a gesture string such as "U", "D", "L", "R",
 * "UR", "S" or the empty string. Most edits are wrapped in UndoReg.AddCmd objects and run through
 * _vm.undoBuf.Do, so each step becomes its own undo entry, and then _vm.isEdited is set.
 * NumberKeyCmd adds gesture-driven prefix and suffix steps around a single key's text.
 * Window_PreviewKeyDown and Window_KeyUp share the doCaretMove flag and must run in that order for
 * each key press.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SikiRaku
{
    /// <summary>
    /// One instance serves one main window and its view model; the display unit and function
    /// selector are attached later through MvvmLinkAfterLoad.
    /// </summary>
    public class CommandMapper
    {
        /// <summary>
        /// Shared view model: it holds the current formula F, the builder bc, the calculator calc
        /// and the undo buffer that every edit command here goes through.
        /// </summary>
        MainWindow_vm _vm;
        MainWindow _mw;
        DisplayUnit _du;
        FunctionSelector _funcSel;
        /// <summary>
        /// Set by Window_PreviewKeyDown when an arrow key is pressed with the caret already at an
        /// edge of the focused text, and read by Window_KeyUp to decide whether to move the caret
        /// to the next formula unit.
        /// </summary>
        bool doCaretMove;
        /// <summary>
        /// Backing value for facingRight, the direction a plain tap on the caret key moves the
        /// caret.
        /// </summary>
        bool _facingRight = true;


        /// <summary>
        /// Stores only the window and view model; _du and _funcSel stay null until
        /// MvvmLinkAfterLoad runs.
        /// </summary>
        public CommandMapper(MainWindow mw, MainWindow_vm vm)
        {
            _mw = mw;

            _vm = vm;
        }

        /// <summary>
        /// CommandMapping dereferences _du on its first line, and the cell at indices (0,8) uses
        /// _funcSel, so this must be called before any gesture is mapped.
        /// </summary>
        public void MvvmLinkAfterLoad(DisplayUnit du, FunctionSelector fs)
        {
            _du = du;
            _funcSel = fs;
        }


        /// <param name="gesture">Gesture</param>
        public void CommandMapping(Point p, string gesture, Grid g)
        {
            // Dispatches one gesture. GetKeyPos gives two indices, with pa[0] from 0 to 3 and
            // pa[1] from 0 to 8 in the branches below, plus 100 for the formula-name strip. Every
            // branch that changes the formula first clears pending selection handles on the
            // display unit.
            _du.ClearHandle();

            // Cell indices for the point p within grid g; the branches compare pa[0] first and
            // then pa[1].
            int[] pa = _mw.GetKeyPos(p, g);

            //==============QuikMenu=================
            if (pa[0] == 0 && pa[1] == 0)
            {
                // Quick-menu cell: the formula is saved before any export, so what is sent matches
                // what was stored. The new sender objects are not kept, so their whole effect
                // comes from construction.
                _vm.SaveFormula();

                if (gesture == "U")
                {
                    new SendByImage(_vm);
                    return;
                }
                if (gesture == "D")
                {
                    // A down flick and a tap both export as MathML and differ only in the boolean
                    // passed to SendByMathML; only the up flick exports as an image, without the
                    // license prompt.
                    _vm.lic.LicenseUrge();
                    new SendByMathML(_vm,true);
                    return;
                }
                _vm.lic.LicenseUrge();
                new SendByMathML(_vm,false);
                return;

            }
            else if (pa[0] == 1 && pa[1] == 0)
            {
                // Up flick redoes the last undone command; any other gesture, including a tap,
                // undoes.
                if (gesture == "U")
                {
                    _vm.undoBuf.Redo();
                    return;
                }
                _vm.undoBuf.Undo();
                return;

            }
            else if (pa[0] == 2 && pa[1] == 0)
            {
                // Up flick opens the settings window modally, centred on screen; any other gesture
                // deletes backwards.
                if (gesture == "U")
                {
                    Settings s = new Settings(_vm);
                    s.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    s.ShowDialog();
                    return;
                }

                //UndoBufferにバッファ登録 
                UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.DelObjects, "BackSpace");
                // Backspace goes through the undo buffer, like every other edit, so it can be
                // reverted.
                _vm.undoBuf.Do(uc);
                _vm.isEdited = true;
                return;


            }
            else if (pa[0] == 3 && pa[1] == 0)
            {
                if (gesture == "U")
                {
                    // Up flick starts a fixed web address with the system's default handler and
                    // does not touch the formula.
                    System.Diagnostics.Process.Start("http://homepage.example/tools/index_200.html");
                    return;
                }
                //UndoBufferにバッファ登録 
                UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.DelObjects, "Del");
                _vm.undoBuf.Do(uc);
                _vm.isEdited = true;
                // After the forward delete, holding both left Ctrl and left Alt also calls
                // HoldOver on _vm.ot; without them the method just falls out of the branch.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftAlt))
                {
                    _vm.ot.HoldOver();
                    return;
                }

            }
            else if (pa[0] == 0 && pa[1] == 100)
            {
                // Formula-name strip: up and down flicks step through formulas, and any other
                // non-empty gesture counts as a drag selection. These checks must stay ahead of
                // the tap handling below, because a tap arrives with an empty gesture.
                if (gesture == "U")
                {
                    _vm.MoveNextFormula();
                    return;
                }
                if (gesture == "D")
                {
                    _vm.MovePrevFormula();
                    return;
                }
                if (gesture != String.Empty)
                {
                    _du.SelectByDrag();
                    return;
                }

                //カーソルが矢印の所にあったら問答無用でここで処理して終える。
                if (_mw.rect_BackFormula.Contains(p))
                {
                    _vm.MovePrevFormula();
                    return;
                }
                if (_mw.rect_ForwardFormula.Contains(p))
                {
                    _vm.MoveNextFormula();
                    return;
                }

                //FormulaNameのフォーカス
                _du.ForcusByClick(p);
                return;

            }
            else if (pa[0] == 0 && pa[1] == 1)
            {
                // Formula-list cell: up saves and animates to a copy of the current formula, left
                // toggles the formula list, down does nothing, and a tap saves and animates to a
                // new formula.
                if (gesture == "U")
                {
                    _vm.SaveFormula();
                    _mw.AnimationNextFormula_1(true, _mw.NextFormulaIsCopy);
                }
                else if (gesture == "D")
                {
                }
                else if (gesture == "L")
                {
                    _vm.lic.LicenseUrge();
                    _mw.FormulaListVisiblitySwitch();
                }
                else
                {
                    _vm.SaveFormula();
                    _mw.AnimationNextFormula_1(true, _mw.NextFormulaIsNew);
                }
                // Runs for every gesture on this cell, including down and left, so undo history
                // never carries across to the formula being switched to.
                _vm.undoBuf.Clear();
                return;

            }
            else if (pa[0] == 1 && pa[1] == 1)
            {
                //============Clear=======
                if (gesture == "U")
                {
                    // Up flick clears the formula through the undo buffer, so the clear can be
                    // undone.
                    UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.Clear, "");
                    _vm.undoBuf.Do(uc);
                    _vm.isEdited = true;
                    return;
                }
                else if (gesture == "D" || gesture == "L" || gesture == "R")
                {

                }
                else
                {
                    // Tap writes "/". The current selection is removed first so the character
                    // replaces it rather than being inserted beside it.
                    _vm.bc.DeleteSelectionBeforeInput();
                    //UndoBufferにバッファ登録 
                    UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "/");
                    _vm.undoBuf.Do(uc);
                    _vm.isEdited = true;
                    return;
                }

			}
			else if (pa[0] == 2 && pa[1] == 1)
			{
				if (gesture == "U")
				{
					// Up flick clears everything without an undo entry, then searches for a
					// formula to focus again.
					_vm.AllClear();
					_vm.ForcusedSF_Search(_vm.F);
					return;
				}
				else if (gesture == "L")
				{
					// Left flick writes the middle dot, and any other gesture writes "*".
					_vm.bc.DeleteSelectionBeforeInput();
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "・");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;

				}
				else
				{
					_vm.bc.DeleteSelectionBeforeInput();
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "*");
					_vm.undoBuf.Do(uc);
					_vm.isEdited = true;
					return;

				}
			}
			else if (pa[0] == 3 && pa[1] == 1)
			{
				// Minus goes through NumberKeyCmd, so it gets the same superscript and fraction
				// modifiers as digits.
				NumberKeyCmd("-", gesture);
				_vm.isEdited = true;
				return;
			}
			else if (pa[0] == 3 && pa[1] == 2)
			{
				// The selection is deleted before the gesture is checked, so even a down flick,
				// which writes nothing, still removes the selected text.
				_vm.bc.DeleteSelectionBeforeInput();
				if (gesture == "U")
				{

					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "±");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
                    return;
				}
				else if (gesture == "D")
				{
				}
                else
                {
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "+");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
                    return;
                }
            }
			else if (pa[0] == 3 && pa[1] == 3)
			{
				// Up gives "±", down sends a Space special key, and any other gesture writes "+".
				_vm.bc.DeleteSelectionBeforeInput();

				if (gesture == "U")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "±");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;

				}
				else if (gesture == "D")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial,Key.Space);
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;

				}
				else
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "+");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;

				}
			}
			else if (pa[0] == 3 && pa[1] == 4)
			{
				if (gesture == "U")
				{
					// Up writes "≠", down writes "≒", and any other gesture sends "=" through
					// NumberKeyCmd with that gesture's modifiers.
					_vm.bc.DeleteSelectionBeforeInput();
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "≠");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;
				}
				else if (gesture == "D")
				{
					_vm.bc.DeleteSelectionBeforeInput();
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "≒");
					_vm.undoBuf.Do(uc);
					_vm.isEdited = true;
					return;
				}
				else
				{
					NumberKeyCmd("=", gesture);
				}
			}
			else if (pa[0] == 3 && pa[1] == 5)
			{
				// The calculator result is applied to the current formula F as one undoable
				// command.
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.calc.DoCalc, _vm.F);
					_vm.undoBuf.Do(uc);
				_vm.isEdited = true;
				return;
			}
			else if (pa[0] == 0 && pa[1] == 2)
			{
				// Digit cells: pa[1] values 2, 3 and 4 carry 7–9, 4–6 and 1–3 across pa[0] values
				// 0 to 2.
				NumberKeyCmd("7", gesture);
				return;
			}
			else if (pa[0] == 1 && pa[1] == 2)
			{
				NumberKeyCmd("8", gesture);
				return;
			}
			else if (pa[0] == 2 && pa[1] == 2)
			{
				NumberKeyCmd("9", gesture);
				return;
			}
			else if (pa[0] == 0 && pa[1] == 3)
			{
				NumberKeyCmd("4", gesture);
				return;
			}
			else if (pa[0] == 1 && pa[1] == 3)
			{
				NumberKeyCmd("5", gesture);
				return;
			}
			else if (pa[0] == 2 && pa[1] == 3)
			{
				NumberKeyCmd("6", gesture);
				return;
			}
			else if (pa[0] == 0 && pa[1] == 4)
			{
				NumberKeyCmd("1", gesture);
				return;
			}
			else if (pa[0] == 1 && pa[1] == 4)
			{
				NumberKeyCmd("2", gesture);
				return;
			}
			else if (pa[0] == 2 && pa[1] == 4)
			{
				NumberKeyCmd("3", gesture);
				return;
			}
			else if (pa[0] == 0 && pa[1] == 5)
			{
				// Both (0,5) and (1,5) produce "0".
				NumberKeyCmd("0", gesture);
				return;
			}
			else if (pa[0] == 1 && pa[1] == 5)
			{
				NumberKeyCmd("0", gesture);
				return;
			}
			else if (pa[0] == 2 && pa[1] == 5)
			{
				// Decimal point is written directly, so flicks on this cell add no superscript or
				// fraction modifiers.
				_vm.bc.DeleteSelectionBeforeInput();
				//UndoBufferにバッファ登録 
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, ".");
				_vm.undoBuf.Do(uc);

				_vm.isEdited = true;
				return;
			}
			else if (pa[0] == 0 && pa[1] == 6)
			{
				// Left flick writes "π"; any other gesture sends "x" through NumberKeyCmd. Cells
				// (1,6) and (2,6) follow the same pattern with "θ"/"y" and "°"/"z".
				_vm.bc.DeleteSelectionBeforeInput();
				if (gesture == "L")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "π");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;

				}
				else
				{
					NumberKeyCmd("x", gesture);
				}
			}
			else if (pa[0] == 1 && pa[1] == 6)
			{
				_vm.bc.DeleteSelectionBeforeInput();
				if (gesture == "L")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "θ");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;
				}
				else
				{
					NumberKeyCmd("y", gesture);
				}
			}
			else if (pa[0] == 2 && pa[1] == 6)
			{
				_vm.bc.DeleteSelectionBeforeInput();
				if (gesture == "L")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "°");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;
				}
				else
				{
					NumberKeyCmd("z", gesture);

				}
			}
			else if (pa[0] == 3 && pa[1] == 6)
			{
				_vm.bc.DeleteSelectionBeforeInput();
				// A plain tap, with an empty gesture, sends a Space special key. Any flick calls
				// NumberKeyCmd with an empty string, so only that gesture's modifier steps, such
				// as F5, superscript or caret move, take effect.
				if (gesture == "")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial,Key.Space);
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;

				}
				else
				{
					NumberKeyCmd("", gesture);
				}
			}
			else if (pa[0] == 0 && pa[1] == 7)
			{
				// Letter cells: left flick gives m, n or d, and any other gesture gives a, b or c,
				// each through NumberKeyCmd.
				_vm.bc.DeleteSelectionBeforeInput();
				if (gesture == "L")
				{
					NumberKeyCmd("m", gesture);

				}
				else
				{
					NumberKeyCmd("a", gesture);
				}
			}
			else if (pa[0] == 1 && pa[1] == 7)
			{
				_vm.bc.DeleteSelectionBeforeInput();
				if (gesture == "L")
				{
					NumberKeyCmd("n", gesture);
				}
				else
				{
					NumberKeyCmd("b", gesture);
				}
			}
			else if (pa[0] == 2 && pa[1] == 7)
			{
				_vm.bc.DeleteSelectionBeforeInput();
				if (gesture == "L")
				{
					NumberKeyCmd("d", gesture);
				}
				else
				{
					NumberKeyCmd("c", gesture);

				}
			}
			else if (pa[0] == 3 && pa[1] == 7)
			{
				_vm.bc.DeleteSelectionBeforeInput();
				// Comparison cell: up "≦", down "≧", left "<", right ">", and a tap ":".
				if (gesture == "U")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "≦");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;

				}
				else if (gesture == "D")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "≧");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;

				}
				else if (gesture == "L")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, "<");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;
				}
				else if (gesture == "R")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, ">");
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
					return;
				}
				else
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, ":");
					_vm.undoBuf.Do(uc);
					_vm.isEdited = true;
					return;
				}

			}
			else if (pa[0] == 0 && pa[1] == 8)
			{
				// Function-selector cell: the flag tells the selector it was opened from the main
				// window. Left, up or "LU" open it on recent functions; every other gesture opens
				// it on the directory view.
				_vm.lic.LicenseUrge();
				_funcSel.OparationFromMainWindow = true;

				if (gesture == "L")
				{
					_funcSel.Mode = FunctionSelector.fsMode.Recent;
					_mw.FunctionSelectorVisiblitySwitch();
					return;
				}
				else if (gesture == "U" || gesture == "LU")
				{
					_funcSel.Mode = FunctionSelector.fsMode.Recent;
					_mw.FunctionSelectorVisiblitySwitch();
					return;
				}
				else
				{
					_funcSel.Mode = FunctionSelector.fsMode.Directory;
					_mw.FunctionSelectorVisiblitySwitch();
					return;
				}
			}
			else if (pa[0] == 1 && pa[1] == 8)
			{
				// The sentinel "SpecialKeyF6" makes BodyNumberKeyCmd send the F6 special key
				// instead of writing text, while NumberKeyCmd still applies the gesture's
				// modifiers.
				_vm.bc.DeleteSelectionBeforeInput();
				NumberKeyCmd("SpecialKeyF6", gesture);
				_vm.isEdited = true;
				return;

			}
			else if (pa[0] == 2 && pa[1] == 8)
			{
				// Bracket cell: left wraps with braces, right with square brackets, and the other
				// branches with round brackets, sometimes after a fraction or superscript step.
				_vm.bc.DeleteSelectionBeforeInput();
				if (gesture == "L")
				{
					//UndoBufferにバッファ登録 
					BracketOption o = new BracketOption();
					o.open = "{";
					o.close = "}";
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Bracket, o);
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;

				}
				else if (gesture == "R")
				{
					//UndoBufferにバッファ登録 
					BracketOption o = new BracketOption();
					o.open = "[";
					o.close = "]";
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Bracket, o);
					_vm.undoBuf.Do(uc);

					_vm.isEdited = true;
				}
				else if (gesture == "U")
				{
					// Up flick in the "NF" gesture type sends F5 before the parentheses; otherwise
					// it makes a superscript first.
					if (_vm.gestureType == "NF")
					{
						//UndoBufferにバッファ登録 

						UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial,Key.F5);
						_vm.undoBuf.Do(uc);
					}
					else
					{
						//UndoBufferにバッファ登録 
						UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Sup, mType.Sup);
						_vm.undoBuf.Do(uc);
					}
					//UndoBufferにバッファ登録 
					BracketOption o = new BracketOption();
					o.open = "(";
					o.close = ")";
					UndoReg.AddCmd ucb = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Bracket, o);
					_vm.undoBuf.Do(ucb);
					_vm.isEdited = true;
				}
				else if (gesture.IndexOf("D") > -1)
				{
					//オブジェクトBOXなら
					if (_vm.gestureType != "NF")
					{
						//UndoBufferにバッファ登録 
						UndoReg.AddCmd ucf5 = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial,Key.F5);
						// Any gesture containing "D" that is not exactly "D"-free reaches here,
						// for example "DR". In the "NF" gesture type nothing is inserted, and only
						// the earlier selection deletion takes effect.
						_vm.undoBuf.Do(ucf5);

						//UndoBufferにバッファ登録 
						BracketOption o = new BracketOption();
						o.open = "(";
						o.close = ")";
						UndoReg.AddCmd ucb = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Bracket, o);
						_vm.undoBuf.Do(ucb);
						_vm.isEdited = true;

					}

				}
				else if (gesture.IndexOf("S") > -1)
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd ucsup = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Sup, mType.Sup);
					// Gestures containing "S" but no "D" open a superscript and then insert
					// parentheses into it.
					_vm.undoBuf.Do(ucsup);

					//UndoBufferにバッファ登録 
					BracketOption o = new BracketOption();
					o.open = "(";
					o.close = ")";
					UndoReg.AddCmd ucb = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Bracket, o);
					_vm.undoBuf.Do(ucb);
					_vm.isEdited = true;
				}
				else
				{
					//UndoBufferにバッファ登録 
					BracketOption o = new BracketOption();
					o.open = "(";
					o.close = ")";
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Bracket, o);
					_vm.undoBuf.Do(uc);
					_vm.isEdited = true;
				}
				_vm.isEdited = true;
				return;

			}
			else if (pa[0] == 3 && pa[1] == 8)
			{
				if (gesture == "U")
				{
					// Up flick switches the view model into macro mode and edits nothing.
					_vm.mode = MainWindow.Mode.Macro;
					return;
				}
				else if (gesture == "D")
				{

				}
				else if (gesture == "L")
				{
                    //UndoBufferにバッファ登録 
                    UndoReg.AddCmd uc2 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, -1);
                    // Left flick moves the caret one step back and then flips facingRight. For
                    // example, facing right, a left flick moves by -1, and the label arrow becomes
                    // "←".
                    _vm.undoBuf.Do(uc2);


                    if (facingRight)
					{
						facingRight = false;
					}
					else
					{
						facingRight = true;
					}
				}
				else if (gesture == "R")
				{
                    //UndoBufferにバッファ登録 
                    UndoReg.AddCmd uc2 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
                    // Right flick moves one step forward and also flips the facing direction,
                    // whatever it was.
                    _vm.undoBuf.Do(uc2);
					if (facingRight)
					{
						facingRight = false;
					}
					else
					{
						facingRight = true;
					}
				}
				else
				{
					// A tap moves one step in the current facing direction: +1 when facingRight,
					// -1 otherwise.
					if (facingRight)
					{
                        //UndoBufferにバッファ登録 
                        UndoReg.AddCmd uc2 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
                        _vm.undoBuf.Do(uc2);
                    }
                    else
					{
                        //UndoBufferにバッファ登録 
                        UndoReg.AddCmd uc2 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, -1);
                        _vm.undoBuf.Do(uc2);
                    }
                }
            }

        }
        /// <summary>
        /// The setter keeps the window's direction indicators in step with the value: lbl_L is
        /// visible with "→" when facing right, and lbl_R is visible with "←" when facing left.
        /// </summary>
        bool facingRight
		{
			get { return _facingRight; }
			set
			{
				_facingRight = value;
				if (_facingRight)
				{
					_mw.lbl_L.Visibility = Visibility.Visible;
					_mw.lbl_R.Visibility = Visibility.Hidden;
					_mw.lbl_Vector.Content = "→";
				}
				else
				{
					_mw.lbl_L.Visibility = Visibility.Hidden;
					_mw.lbl_R.Visibility = Visibility.Visible;
					_mw.lbl_Vector.Content = "←";
				}
			}
		}
		/// <summary>
		/// number key を押した場合のコマンドを出力する。
		/// </summary>
		public void NumberKeyCmd(string n, string gesture)
		{
			// The selection is deleted here even if the caller already did so. The "NF" gesture
			// type and the other type map flicks the opposite way: in "NF" an up flick adds the F5
			// step and "S" adds a superscript, while otherwise down adds F5 and up adds a
			// superscript.
			_vm.bc.DeleteSelectionBeforeInput();
			if (_vm.gestureType == "NF")
			{
				// Example for "NF", n = "7" and gesture "UR": an F5 special key, then "7", then a
				// caret move of +1. That is three separate undo entries.
				if (gesture == "U")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial,Key.F5);
					_vm.undoBuf.Do(uc);

					BodyNumberKeyCmd(n);
				}
				else if (gesture == "UR")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd ucf5 = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial,Key.F5);
					_vm.undoBuf.Do(ucf5);
					BodyNumberKeyCmd(n);
                    UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
                    _vm.undoBuf.Do(uc);

                }
                else if(gesture =="S")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Sup, mType.Sup);
					_vm.undoBuf.Do(uc);
					BodyNumberKeyCmd(n);
				}
				else if(gesture =="SR")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Sup, mType.Sup);
					_vm.undoBuf.Do(uc);
					BodyNumberKeyCmd(n);
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc2 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
					_vm.undoBuf.Do(uc2);
				}
				else if(gesture =="SU")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Sup, mType.Sup);
					_vm.undoBuf.Do(uc);
					BodyNumberKeyCmd(n);
				}
				else if (gesture == "R")
				{
					BodyNumberKeyCmd(n);
                    UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
                    _vm.undoBuf.Do(uc);

                }
                else
				{
					// Unlisted gestures, including the empty tap and "D" in "NF", just emit the
					// key.
					BodyNumberKeyCmd(n);
				}

			}
			else
			{
				// Non-"NF" type: down or "DR" sends F5 first, up or "UR" opens a superscript
				// first, and a trailing "R" adds a caret move of +1 after the key.
				if (gesture == "D")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial,Key.F5);
					_vm.undoBuf.Do(uc);
					BodyNumberKeyCmd(n);
				}
				else if (gesture == "DR")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial,Key.F5);
					_vm.undoBuf.Do(uc);
					BodyNumberKeyCmd(n);
                    UndoReg.AddCmd uc2 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
                    _vm.undoBuf.Do(uc2);

                }
                else if (gesture == "U")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Sup, mType.Sup);
					_vm.undoBuf.Do(uc);
					BodyNumberKeyCmd(n);
				}
				else if (gesture == "UR")
				{
					//UndoBufferにバッファ登録 
					UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Sup, mType.Sup);
					_vm.undoBuf.Do(uc);
					BodyNumberKeyCmd(n);
                    UndoReg.AddCmd uc2 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
                    _vm.undoBuf.Do(uc2);
                }
                else if (gesture == "R")
				{
					BodyNumberKeyCmd(n);
                    UndoReg.AddCmd uc2 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
                    _vm.undoBuf.Do(uc2);

                }
                else
				{
					BodyNumberKeyCmd(n);
				}

			}
			// Set once for every path, after all commands have been queued.
			_vm.isEdited = true;
		}

		private void BodyNumberKeyCmd(string n)
		{
			// The F6 special key is selected by this exact string. Any other value, including the
			// empty string, is written literally.
			if (n == "SpecialKeyF6")
			{
				//UndoBufferにバッファ登録 
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial,Key.F6);
				_vm.undoBuf.Do(uc);

			}
			else
			{
				//UndoBufferにバッファ登録 
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, n);
				_vm.undoBuf.Do(uc);
			}
		}

		/// <summary>
		/// Carriage return triggers the calculation on F, exactly as the calculate grid cell does.
		/// Every other string is typed over the current selection.
		/// </summary>
		public void RealKeyboadInput(string key)
		{
			if (key == "\r")
			{
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.calc.DoCalc, _vm.F);
					_vm.undoBuf.Do(uc);
				_vm.isEdited = true;
				return;
			}
			_vm.bc.DeleteSelectionBeforeInput();
			//UndoBufferにバッファ登録 
			UndoReg.AddCmd uc2 = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.WriteString, key);
			_vm.undoBuf.Do(uc2);
			_vm.isEdited = true;
		}
		public void InputFromMacro(string MathML)
		{
			//UndoBufferにバッファ登録
			UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.AddUnit, MathML);
			// The MathML text is added as a unit through the undo buffer, so one macro insertion
			// undoes as a single step.
			_vm.undoBuf.Do(uc);

		}
		/// <summary>
		/// Applies a function chosen in the function selector. o must be a
		/// FunctionSelector.selectedFunction, or the cast throws.
		/// </summary>
		public void CommandMapper_FunkSel(object o, string gesture)
		{
			_vm.bc.DeleteSelectionBeforeInput();
			FunctionSelector.selectedFunction self = (FunctionSelector.selectedFunction)o;
			// useSelectStr starts true and is set false only for the gestures ending in "R" ("DR",
			// "UR", "R"), which also move the caret +1 after insertion.
			self.useSelectStr = true;
			// Unlike NumberKeyCmd, the mapping here does not depend on gestureType: down always
			// sends F5 first, and up always opens a superscript first.
			if (gesture == "D")
			{
				//UndoBufferにバッファ登録 
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial,Key.F5);
				_vm.undoBuf.Do(uc);
				//UndoBufferにバッファ登録 
				UndoReg.AddCmd ucd = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.AddFunction, self);
				_vm.undoBuf.Do(ucd);
			}
			else if (gesture == "DR")
			{
				self.useSelectStr = false;
				//UndoBufferにバッファ登録 
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.SendKeySpecial, Key.F5);
				_vm.undoBuf.Do(uc);
				UndoReg.AddCmd uc2 = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.AddFunction, self);
				_vm.undoBuf.Do(uc2);
				UndoReg.AddCmd uc3 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
				_vm.undoBuf.Do(uc3);
            }
            else if (gesture == "U")
			{
				//UndoBufferにバッファ登録
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Sup, mType.Sup);
				_vm.undoBuf.Do(uc);
				//UndoBufferにバッファ登録
				UndoReg.AddCmd uc3 = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.AddFunction, self);
				_vm.undoBuf.Do(uc3);
			}
			else if (gesture == "UR")
			{
                self.useSelectStr = false;
                //UndoBufferにバッファ登録 
                UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.Sup, mType.Sup);
				_vm.undoBuf.Do(uc);
				//UndoBufferにバッファ登録 
				UndoReg.AddCmd uc3 = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.AddFunction, self);
				_vm.undoBuf.Do(uc3);
				UndoReg.AddCmd uc4 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
				_vm.undoBuf.Do(uc4);
			}
			else if (gesture == "R")
			{
                self.useSelectStr = false;
                //UndoBufferにバッファ登録 
                UndoReg.AddCmd uc3 = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.AddFunction, self);
				_vm.undoBuf.Do(uc3);
				UndoReg.AddCmd uc4 = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
				_vm.undoBuf.Do(uc4);
			}
			else
			{
                //UndoBufferにバッファ登録
                UndoReg.AddCmd uc3 = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.AddFunction, self);
				_vm.undoBuf.Do(uc3);
            }
            _vm.isEdited = true;
			// Gives focus back to the main window after the selector interaction.
			_mw.Activate();
		}
		/// <summary>
		/// Runs before the text box sees the key. It stops the box's own handling of Back, Delete
		/// and arrow keys that would leave the text, so Window_KeyUp can perform those actions
		/// through the undo buffer.
		/// </summary>
		public void Window_PreviewKeyDown(KeyEventArgs e)
		{
			int start = _vm.FocusedSF.SelectionStart;
			int l = _vm.FocusedSF.Text.Length;
			// Reset for every key so a stale flag from an earlier press cannot trigger a caret
			// move.
			doCaretMove = false;
			Key key;
			if (e.ImeProcessedKey != Key.None)
			{//IMEが立ち上がっていると、e.Key ==
			 //System.Windows.Input.Key.Processになる。のでIME優先で拾う。
				key = e.ImeProcessedKey;
			}
			else
			{

				key = e.Key;

			}
			// Right is captured only at the end of the text. For example, with Text "12" and
			// SelectionStart 2, start equals l, so the event is handled and doCaretMove becomes
			// true; at SelectionStart 1 the box moves the caret itself.
			if (key == Key.Right)
			{
				if (start == l)
				{
					e.Handled = true;
					doCaretMove = true;
				}
			}
			else if (key == Key.Left)
			{
				if (start == 0)
				{
					e.Handled = true;
					doCaretMove = true;
				}
			}
			else if (key == Key.Back)
			{
				// Back and Delete are always suppressed here; the deletion itself happens in
				// Window_KeyUp through the undo buffer.
				e.Handled = true;
			}
			else if (key == Key.Delete)
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Acts on the key name from e.Key.ToString(), after refocusing the current formula with
		/// ForcusedSF_Search.
		/// </summary>
		public void Window_KeyUp(KeyEventArgs e)
		{
			string key = e.Key.ToString();
			_vm.ForcusedSF_Search(_vm.F);
			if (key == "F5")
			{
				// F5 builds a fraction box with an empty formula in the numerator and in the
				// denominator, inserts it, then focuses the numerator in "NF" gesture type or the
				// denominator otherwise.
				oBox o = new oBox(_vm, mType.Frac, _vm.gestureType, null);
				SimpleFormula n = new SimpleFormula(_vm);
				o.numerator.Children.Add(n);
				SimpleFormula d = new SimpleFormula(_vm);
				o.denominator.Children.Add(d);

				_vm.bc.InsertFormula(o, null);

				if (_vm.gestureType == "NF")
				{
					n.Focus();
					_vm.FocusedSF = n;
				}
				else
				{
					d.Focus();
					_vm.FocusedSF = d;
				}
				_vm.isEdited = true;
			}
			else if (key == "F6")
			{
				// F6 builds a square-root box around one empty formula and focuses it.
				oBox o = new oBox(_vm, mType.Sqrt, _vm.gestureType, null);
				SimpleFormula n = new SimpleFormula(_vm);
				o.baseFormula.Children.Add(n);
				_vm.bc.InsertFormula(o, null);
				n.Focus();
				_vm.FocusedSF = n;
				_vm.isEdited = true;
			}
			else if (key == "Up" || key == "Down") { }
			else if (key == "Right")
			{
				// Moves to the next unit only if PreviewKeyDown saw the caret already at the end,
				// so ordinary caret movement inside the text adds no undo entry.
				if (doCaretMove)
				{
                    //UndoBufferにバッファ登録 
                    UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, 1);
                    _vm.undoBuf.Do(uc);
                }
            }
			else if (key == "Left")
			{
				if (doCaretMove)
				{
                    //UndoBufferにバッファ登録 
                    UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _du.CaretMove, -1);
                    _vm.undoBuf.Do(uc);
                }
            }
			else if (key == "Back")
			{
				//UndoBufferにバッファ登録 
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.DelObjects, "BackSpace");
				// Performs the backspace that PreviewKeyDown suppressed, as an undoable command.
				_vm.undoBuf.Do(uc);
				_vm.isEdited = true;
			}
			else if (key == "Delete")
			{
				//UndoBufferにバッファ登録 
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.bc.DelObjects, "Del");
				_vm.undoBuf.Do(uc);
				_vm.isEdited = true;
			}
			else if (key == "Return")
			{
				// Return triggers the same calculation as the calculate grid cell.
				e.Handled = true;
				UndoReg.AddCmd uc = new UndoReg.AddCmd(_vm, _vm.F, _vm.calc.DoCalc, _vm.F);
					_vm.undoBuf.Do(uc);
				 _vm.isEdited = true;
			}
			else if (key == "z" || key == "Z")
			{
				// Undo and redo need the left Ctrl key specifically; the right Ctrl key is not
				// checked.
				var isKeyDown = Keyboard.IsKeyDown(Key.LeftCtrl);
				if (isKeyDown) _vm.undoBuf.Undo();
			}
			else if (key == "y" || key == "Y")
			{
				var isKeyDown = Keyboard.IsKeyDown(Key.LeftCtrl);
				if (isKeyDown) _vm.undoBuf.Redo();
			}
		}
    }
}
