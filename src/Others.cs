/*
 * Loads data and settings for the view model. LoadCSV parses a Shift_JIS CSV embedded in the
 * assembly into an ArrayList of rows, each an ArrayList of string cells. LoadSettings sets
 * edition, first-boot flag, trial start, days used, volume serial, license key, culture and
 * gesture type. It keeps the trial start both in user settings and in the registry, and prefers
 * the registry copy. HoldOver uses _registryKey, which only LoadSettings assigns, so it must run
 * after LoadSettings.
 */
using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Windows;
using System.Text;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Linq;

namespace SikiRaku
{
    public class Others
    {
        private MainWindow_vm _vm;
        /// <summary>
        /// Full registry path starting with the hive name, the form that Registry.GetValue and
        /// SetValue take.
        /// </summary>
        private string _registryKey;

        // ---------------------------------------------
        public Others(MainWindow_vm vm)
        {
            _vm = vm;
        }

        // ---------------------------------------------
        // CSV形式ファイルを読み込むための関数。
        // 全体をcsvList(ArrayList生成物)の1次元目の配列とし、
        // その中身の行をcsvList(ArrayList生成物)の2次元目の配列
        // としている。
        // 例: InpCsvF(0)(1)(2)
        // 0 : 行指定、1 : 列指定(基本0しか使用しない)、2 : カンマ区切りの単語
        // ---------------------------------------------

        public ArrayList LoadCSV(string csvFileName)
        {
            Assembly assemblyFile = Assembly.GetExecutingAssembly();
            Encoding encoding = Encoding.GetEncoding("shift_jis");
            // The resource name is "SikiRaku.Resources." plus the file name. A missing resource
            // gives a null stream, which the StreamReader constructor rejects with an exception.
            StreamReader sr = new StreamReader(assemblyFile.GetManifestResourceStream("SikiRaku.Resources." + csvFileName), encoding);
            string strBuff = sr.ReadToEnd();
            sr.Close();
            // Line breaks at the very start and end are cut, so the text does not end with an
            // empty row. Rows split on '\n' only. A '\r' before it is removed by TrimEnd on
            // unquoted cells, or skipped after a closing quote.
            strBuff = strBuff.Trim(new char[] { '\r', '\n' });

            ArrayList retList = new ArrayList();
            ArrayList line = new ArrayList();
            int strBuffLen = strBuff.Length;
            int i = 0, j;
            while (i < strBuffLen)
            {
                // 最初の空白文字を飛ばします
                while (i < strBuffLen &&
                    (strBuff[i] == ' ' ||
                        strBuff[i] == '\t'))
                {
                    i++;
                }

                string cell;
                if (i < strBuffLen && strBuff[i] == '"')
                {
                    // セルがダブルクォートで囲まれていた場合
                    // 末尾のダブルクォート位置を探します
                    j = i;
                    while (true)
                    {
                        // A doubled quote is an escaped quote, so the scan steps over both and
                        // keeps searching, which lets quoted cells contain commas and newlines.
                        // For "a""b",c the closing quote is found at index 5 and the cell becomes
                        // a"b.
                        j = strBuff.IndexOf('"', j + 1);
                        if (j < 0)
                        {
                            // An unclosed quote throws ApplicationException, which is not caught
                            // here.
                            throw new ApplicationException("\"が不正");
                        }
                        if (j + 1 == strBuffLen)
                        {
                            break;
                        }
                        if (strBuff[j + 1] != '"')
                        {
                            break;
                        }
                        j++;
                    }
                    // セルの値を取り出す
                    cell = strBuff.Substring(i, j - i + 1);
                    cell = cell.Substring(1, cell.Length - 2).Replace("\"\"", "\"");
                    // 次のcellの処理へ移動
                    j++;
                    // Anything between the closing quote and the next comma or newline is
                    // discarded.
                    while (j < strBuffLen &&
                        strBuff[j] != ',' &&
                        strBuff[j] != '\n')
                    {
                        j++;
                    }
                }
                else
                {
                    // セルがダブルクォートで囲まれていないとき
                    // 次のコンマか改行の位置を取得する
                    j = i;
                    while (j < strBuffLen &&
                        strBuff[j] != ',' &&
                        strBuff[j] != '\n')
                    {
                        j++;
                    }
                    // Empty fields give empty strings, so "a,,b" yields three cells with an empty
                    // one in the middle.
                    cell = strBuff.Substring(i, j - i);
                    // セルの最後のスペースを消す
                    cell = cell.TrimEnd();
                }

                // 行に保存
                line.Add(cell);

                // 行の終端ならメインのリストに格納して、
                // 次の行へ移動
                if (j >= strBuffLen || strBuff[j] == '\n')
                {
                    // 行のサイズを調整
                    line.TrimToSize();
                    // リストに追加
                    retList.Add(line);
                    // 次の行はリストの長さは今回と同じように
                    line = new ArrayList(line.Count);

                    if (j >= strBuffLen)
                    {
                        break;
                    }
                }

                // Steps past the comma or newline that ended the cell.
                i = j + 1;
            }

            retList.TrimToSize();
            return retList;
        }

        // ---------------------------------------------
        // 各種設定を読み込みます
        // ---------------------------------------------

        public void LoadSettings()
        {

            // エディション(有効期限チェックを行う)
            _vm.edition = CmnValue.Edition.Free;

            // ApplicationSettingsBase.Upgrade copies user settings from an earlier application
            // version. Once IsUpgrade is saved as true, this block and the IsFirstBoot flag do not
            // run again for this settings store.
            if (Properties.Settings.Default.IsUpgrade == false)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.IsUpgrade = true;
                Properties.Settings.Default.Save();
                _vm.IsFirstBoot = true;
            }

            // レジストリ書き込み変数を計算　HKEY_CURRENT_USER\SOFTWARE\PelvaLin\SikiRaku
            _registryKey = "HK";
            // The path is assembled piece by piece. Registry.GetValue and SetValue need the hive
            // name at its start.
            _registryKey += "EY_CUR";
            _registryKey += "RENT_US";
            _registryKey += "ER\\SOF";
            _registryKey += "TWA";
            _registryKey += "RE\\PelvaLin\\SikiRaku";

            // レジストリが持つ日付
            string regVal = (string)Registry.GetValue(_registryKey, "std", "default");

            // Settingファイルが持つ日付
            string setVal = Properties.Settings.Default.std;

            long regLo;         // レジストリが持つ日付
            long setLo;         // Settingファイルが持つ日付
            long stdTicks;

            // The trial start is stored as DateTime ticks in text. Registry.GetValue returns null
            // when the key is missing and "default" when the value is missing. Neither parses, so
            // the settings copy is tried next.
            if (long.TryParse(regVal, out regLo))
            {
                System.Diagnostics.Trace.WriteLine("regVal : " + regVal + " , regLo : " + new DateTime(regLo));

                // レジストリのVALUEが見つかった時の処理

                // Settingファイルの値と異なっていたらリセットし、
                // std変数をレジストリの値で置き換える
                if (regVal != setVal)
                {
                    // A registry value that differs from the settings copy wins: it replaces std
                    // and resets Counter to 0.
                    Properties.Settings.Default.Counter = 0;
                    Properties.Settings.Default.std = regVal;
                }

                stdTicks = regLo;
            }
            else if (long.TryParse(setVal, out setLo))
            {
                // レジストリのVALUEが無い時や無効な値の時で、Settingの値が有効で
                // あれば、レジストリに再登録する

                System.Diagnostics.Trace.WriteLine("setVal : " + setVal + " , regLo : " + new DateTime(setLo));

                // Only the settings copy is valid, so the registry value is restored from it.
                Registry.SetValue(_registryKey, "std", setVal);
                stdTicks = setLo;
            }
            else
            {
                // 両方参照不能な場合は、現在日時を基準日として登録する
                stdTicks = DateTime.Now.Ticks;
                // With neither copy usable, the trial starts now in both stores.
                string ss = stdTicks.ToString();
                Properties.Settings.Default.std = ss;
                Registry.SetValue(_registryKey, "std", ss);
            }

            // 経過時間を日数に換算
            TimeSpan dd = new TimeSpan(DateTime.Now.Ticks - stdTicks);
            // Gives fractional days: a start 45 days and 12 hours ago gives 45.5, which
            // License.LicenseUrge compares with 30 and 60.
            _vm.daysUsed = dd.TotalDays;

            if (_vm.licTest)
            {
                var result1 = System.Windows.Forms.MessageBox.Show("Free版なら「はい」、有償版なら「いいえ」", "テスト用にエディションを変更",
                                                             System.Windows.Forms.MessageBoxButtons.YesNoCancel,
                                                             System.Windows.Forms.MessageBoxIcon.Warning,
                                                             System.Windows.Forms.MessageBoxDefaultButton.Button3);
                // Yes forces Free, No forces Payed, and Cancel keeps the edition set above.
                if (result1 == System.Windows.Forms.DialogResult.Yes)
                {
                    _vm.edition = CmnValue.Edition.Free;
                }
                else if (result1 == System.Windows.Forms.DialogResult.No)
                {
                    _vm.edition = CmnValue.Edition.Payed;
                }

                var result2 = Microsoft.VisualBasic.Interaction.InputBox("インストール日からの経過日数: " + _vm.daysUsed.ToString() + " を強制変更。", "", "", -1, -1);
                double res;
                // An empty or non-numeric answer, including a cancelled input box, leaves daysUsed
                // unchanged.
                if (double.TryParse(result2, out res))
                {
                    _vm.daysUsed = res;
                    System.Diagnostics.Trace.WriteLine("_vm.daysUsed : " + _vm.daysUsed.ToString());
                }
            }

            // ライセンスの処理を行う
            _vm.vsNum = _vm.lic.GetVolumeSerialNumber();

            _vm.licKey = Properties.Settings.Default.licKey;
            // デフォルトカルチャーがセットアップ時に記録されていないなら、ここで取得する

            if (Properties.Settings.Default.culture == "")
            {
                // Without a stored culture, the UI culture name, such as "ja-JP", is used.
                _vm.culture = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            }
            else
            {
                _vm.culture = Properties.Settings.Default.culture;
            }

            if (Properties.Settings.Default.gestureType == "")
            {
                // Gesture.GetGesture merges diagonals into "S" only for "NF". "DF", the default
                // for ja-JP, splits them into U and R.
                if (_vm.culture == "ja-JP")
                {
                    _vm.gestureType = "DF";
                }
                else
                {
                    _vm.gestureType = "NF";
                }
            }
            else
            {
                _vm.gestureType = Properties.Settings.Default.gestureType;
            }
        }

        // ---------------------------------------------
        // テスト用の残量解除
        // ---------------------------------------------
        public void HoldOver()
        {
            // Both stores receive the same ticks text, in the form that LoadSettings parses back,
            // and daysUsed restarts at 0.
            long stdTicks = DateTime.Now.Ticks;
            string ss = stdTicks.ToString();
            Properties.Settings.Default.std = ss;
            Registry.SetValue(_registryKey, "std", ss);
            _vm.daysUsed = 0;
        }

    }
}
