/*
 * Shared constants and static settings: environment and edition enums, the day limits that
 * License.LicenseUrge compares with days used, and numeric limits such as the decimal digits Calc
 * keeps.
 */
using System;

namespace SikiRaku
{
    public class CmnValue
    {
        /// <summary>
        /// 環境タイプの列挙値
        /// </summary>
        /// <remarks></remarks>
        public enum EnvType
        {
            DtpBridge,
            Win32
        }

        /// <summary>
        /// エディションの列挙値
        /// </summary>
        /// <remarks></remarks>
        public enum Edition
        {
            Free,
            Payed,
            Trial
        }

        public const EnvType envType = EnvType.Win32;
        public const Edition edition = Edition.Free;

        public const string hlpUrl = @"http://www.formula-tools.example/PelvaLin/index_200.html";
        public const string regUrl = @"http://www.formula-tools.example/PelvaLin/index_reg200.html";

        // 広告を表示するまでの猶予期間
        public const int noMessageDay = 30;
        // 試用期間の上限
        public const int MessageDay = 60;

        public enum RegStatus
        {
            Tryal,
            Payed
        }

        /// <summary>
        /// Static and writable. Calc reads it on every calculation, so a new value applies from the
        /// next one. Extra digits are cut, not rounded.
        /// </summary>
        public static Int32 DecimalDigits = 8;

        // 数式を表示可能な最小値
        public static int MinimumFourmulaHight = 50;

        // 数式を表示可能な最小倍率
        public static double MinimumFormulaScale = 0.5d;
    }
}
