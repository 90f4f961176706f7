/*
 * Turns a drag stroke into a direction code such as "R" or "RU". GetGesture ignores strokes whose
 * end lies 30 pixels or less from the start. Otherwise it scans the track forward for the first
 * point more than 30 pixels from the start, and backward for the last point more than 30 pixels
 * before the end. Each offset is classified as U, D, L, R or one of two diagonals. The diagonals
 * are then mapped according to the view model's gestureType, and the two codes are joined unless
 * they are equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SikiRaku
{
    public class Gesture
    {
        /// <summary>
        /// Read only for gestureType, which decides how diagonal codes are reported.
        /// </summary>
        MainWindow_vm _vm;
        public Gesture(MainWindow_vm vm)
        {
            _vm = vm;
        }

        ///<summary>
        /// Mouse ドラッグ先を特徴付ける
        ///</summary>
        ///<param name="sp">ドラッグを始めた点</param>
        ///<param name="ep">ジェスチャーの終点</param>
        ///<returns>ジェスチャーに名前を付けて返す</returns>
        /// <remarks></remarks>

        public string GetGesture(Point sp, Point ep, List<Point> _track)
        {
            // リストがないときは判定しない
            if (_track == null)
            {
                // A null or empty track gives an empty code, as does a short stroke below.
                return "";
            }
            // 点が一つもないならここも判定しない
            if (_track.Count == 0)
            {
                return "";
            }

            double x = ep.X - sp.X;     // X方向の移動距離
            // Screen Y grows downward, which is why the angles below are negated.
            double y = ep.Y - sp.Y;     // Y方向の移動距離(下にずらすと+)
            string gestureStr = string.Empty;

            // ス～～ッと直線だけ書いて描ける形に限定する
            // ここではs1とs2を考慮する
            if (x * x + y * y > 900)  // 30*30 絶対値30ピクセル以上を検知する 
            {
                // リストを最初からスキャンして、初めて判定できたものを
                // 開始方向として記録する
                string stdCrv = string.Empty;
                // Each scan breaks at its first classified point, so only one point per scan
                // decides each code.
                string folCrv = string.Empty;

                foreach (Point p in _track)
                {
                    // 開始位置と各座標の差をとって、その向きを
                    // そのまま移動方向にする
                    Vector v = p - sp;
                    // 開始位置から30ピクセル以下の場合は、方向を割り当てようがないので判定しない
                    if (v.Length > 30)
                    {
                        // The slope is computed with up as positive. For example, a vector 30
                        // right and 40 up gives 40/30, about 1.33. On the right half, a value
                        // above 2 (steeper than about 63 degrees) is U, 1 to 2 is S1, 0.5 to 1 is
                        // S2, -1 to 0.5 is R, and anything lower is D. So 1.33 gives S1.
                        double angle = -1 * v.Y / v.X;

                        // When v.X is 0, the division yields +∞ for a straight upward move, which
                        // the first test turns into U. A straight downward move yields -∞, which
                        // falls through to D.
                        if (v.X >= 0)
                        {
                            if (angle > 2)
                            {
                                stdCrv = "U";
                                break;
                            }
                            else if (angle > 1)
                            {
                                stdCrv = "S1";
                                break;
                            }
                            else if (angle > 0.5)
                            {
                                stdCrv = "S2";
                                break;
                            }
                            else if (angle > -1)
                            {
                                stdCrv = "R";
                                break;
                            }
                            else if (angle.ToString() == "∞")
                            {
                                stdCrv = "U";
                                break;
                            }
                            else
                            {
                                stdCrv = "D";
                                break;
                            }
                        }
                        else
                        {
                            // On the left half the signs flip. The vector (-10, -30), up and left,
                            // gives -3 and so U. (-30, 5) gives about 0.17 and so L. Steeper
                            // downward moves give D. No diagonal codes exist on this side.
                            if (angle < -1)
                            {
                                stdCrv = "U";
                                break;
                            }
                            else if (angle < 1)
                            {
                                stdCrv = "L";
                                break;
                            }
                            else if (angle.ToString() == "∞")
                            {
                                stdCrv = "U";
                                break;
                            }
                            else
                            {
                                stdCrv = "D";
                                break;
                            }
                        }
                    }
                }

                // 終点から逆向きに着手終了までストロークをたどっていき、
                // はじめて判定できたものを返す。最低限どちらかの条件を満たしているはず
                _track.Reverse();
                // List.Reverse works in place, so the caller's list is left in reverse order after
                // this call. Here v runs from the track point to the end point, which gives the
                // direction of the stroke's final part.
                foreach (Point p in _track)
                {
                    Vector v = ep - p;
                    if (v.Length > 30)
                    {
                        double angle = -1 * v.Y / v.X;

                        // v.X == 0 goes to the right branch, as in the starting scan.
                        if (v.X >= 0)
                        {
                            if (angle > 2)
                            {
                                folCrv = "U";
                                break;
                            }
                            else if (angle > 1)
                            {
                                folCrv = "S1";
                                break;
                            }
                            else if (angle > 0.5)
                            {
                                folCrv = "S2";
                                break;
                            }
                            else if (angle > -1)
                            {
                                folCrv = "R";
                                break;
                            }
                            else if (angle.ToString() == "∞")
                            {
                                folCrv = "U";
                                break;
                            }
                            else
                            {
                                folCrv = "D";
                                break;
                            }
                        }
                        else
                        {
                            if (angle < -1)
                            {
                                folCrv = "U";
                                break;
                            }
                            else if (angle < 1)
                            {
                                folCrv = "L";
                                break;
                            }
                            else if (angle.ToString() == "∞")
                            {
                                folCrv = "U";
                                break;
                            }
                            else
                            {
                                folCrv = "D";
                                break;
                            }
                        }
                    }
                }

                // 斜め方向(S1,S2)をジェスチャータイプに応じて変換
                if (_vm.gestureType == "NF")
                {
                    // For "NF", both diagonal codes become "S". Any other gestureType, such as the
                    // "DF" that LoadSettings picks for ja-JP, folds S1 into U and S2 into R. This
                    // splits the up-right quadrant at 45 degrees.
                    if (stdCrv == "S1")
                    {
                        stdCrv = "S";
                    }
                    if (stdCrv == "S2")
                    {
                        stdCrv = "S";
                    }
                    if (folCrv == "S1")
                    {
                        folCrv = "S";
                    }
                    if (folCrv == "S2")
                    {
                        folCrv = "S";
                    }
                }
                else
                {
                    if (stdCrv == "S1")
                    {
                        stdCrv = "U";
                    }
                    if (stdCrv == "S2")
                    {
                        stdCrv = "R";
                    }
                    if (folCrv == "S1")
                    {
                        folCrv = "U";
                    }
                    if (folCrv == "S2")
                    {
                        folCrv = "R";
                    }
                }

                // 始点と終点の方向が同じなら一方のみ、異なれば両方を返す
                if (stdCrv == folCrv)
                {
                    // Equal codes collapse, so a straight rightward stroke gives "R", while one
                    // that starts right and ends up gives "RU". An empty code from either scan
                    // adds nothing.
                    gestureStr = stdCrv;
                }
                else
                {
                    gestureStr = stdCrv + folCrv;
                }
            }
            // Stays empty when the end is within 30 pixels of the start.
            return gestureStr;
        }

    }
}
