/*
 * Static localised texts. Every property builds a two-element array and returns the entry at
 * LangNo, with Japanese at 0 and English at 1. A LangNo outside 0 to 1 makes any property throw
 * IndexOutOfRangeException, and a new array is created on each read. Adding a language would need
 * a third entry in every array.
 */
namespace SikiRaku
{
    public static class MultiLingual
    {
        /// <summary>
        /// Defaults to 0, so texts are Japanese until LangNo is set.
        /// </summary>
        public static int LangNo { get; set; }                 // 0=のとき日本語


        public static string lblUnit
        {
            get
            {
                return new string[2] { "単位", "Unit" }[LangNo];
            }
        }

        public static string FunctionFile
        {
            get
            {
                return new string[2] { "Function_JP.csv", "Function_EN.csv" }[LangNo];
            }
        }

        public static string HelpFile
        {
            get
            {
                return new string[2] { "index.html", "index_EN.html" }[LangNo];
            }
        }

        public static string RegHelpFile
        {
            get
            {
                return new string[2] { "index_reg.html", "index_reg_EN.html" }[LangNo];
            }
        }

        public static string msg_01
        {
            get
            {
                return new string[2] { "ライセンスキーが認証されました。", "License key has been authenticated ." }[LangNo];
            }
        }

        public static string msg_02
        {
            get
            {
                return new string[2] { "ライセンスキーが不正です。", "License key is invalid ." }[LangNo];
            }
        }

        public static string msg_03
        {
            get
            {
                return new string[2] { "Word を開いて下さい。", "Open Ms Word Window." }[LangNo];
            }
        }

        public static string msg_04
        {
            get
            {
                return new string[2] { "確認", "Confirmation" }[LangNo];
            }
        }

        public static string msg_05
        {
            get
            {
                return new string[2] { "先頭に'＝'を追加しますか？", "Do you want to add = at the beginning ?" }[LangNo];
            }
        }

        public static string msg_06
        {
            get
            {
                return new string[2] { "はい", "Yes" }[LangNo];
            }
        }

        public static string msg_07
        {
            get
            {
                return new string[2] { "いいえ", "No" }[LangNo];
            }
        }

        public static string msg_08
        {
            get
            {
                // msg_08 to msg_11 are the four lines that UrgeRegist shows in this order. msg_09
                // and msg_10 are halves of one sentence, so they must stay adjacent.
                return new string[2] { "このアプリはシェアウェアです。", "This app is shareware ." }[LangNo];
            }
        }

        public static string msg_09
        {
            get
            {
                return new string[2] { "試用期間を過ぎて利用するには、", "To use past the trial period ," }[LangNo];
            }
        }

        public static string msg_10
        {
            get
            {
                return new string[2] { "ライセンスキーの購入と登録をお願いします。", "register and purchase a license key ." }[LangNo];
            }
        }

        public static string msg_11
        {
            get
            {
                return new string[2] { "試用期間は1ヶ月です。", "The trial period is one month ." }[LangNo];
            }
        }

        public static string msg_12
        {
            get
            {
                // msg_12 and msg_13 label the two buttons of the UrgeRegist and AdRegist prompts.
                return new string[2] { "試用を続ける", "Continue trial" }[LangNo];
            }
        }

        public static string msg_13
        {
            get
            {
                return new string[2] { "購入する", "Purchase" }[LangNo];
            }
        }

        public static string msg_14
        {
            get
            {
                // msg_14 to msg_16 are the lines of Reject, again with one sentence split across
                // msg_15 and msg_16. msg_17 and msg_18 are its button labels.
                return new string[2] { "試用期間を過ぎています。", "It has passed the trial period ." }[LangNo];
            }
        }

        public static string msg_15
        {
            get
            {
                return new string[2] { "この機能を利用するには、", "To use this feature ," }[LangNo];
            }
        }

        public static string msg_16
        {
            get
            {
                return new string[2] { "ライセンスの購入と登録をお願いします。", "register and purchase a license ." }[LangNo];
            }
        }

        public static string msg_17
        {
            get
            {
                return new string[2] { "後で", "Later" }[LangNo];
            }
        }

        public static string msg_18
        {
            get
            {
                // Same texts as msg_13, but a separate property, used by Reject.
                return new string[2] { "購入する", "Purchase" }[LangNo];
            }
        }

        public static string msg_19
        {
            get
            {
                return new string[2] { "分子を先に入力", "Numerator First" }[LangNo];
            }
        }

        public static string msg_20
        {
            get
            {
                return new string[2] { "分母を先に入力", "Denominator First" }[LangNo];
            }
        }

        public static string msg_21
        {
            get
            {
                return new string[2] { "保存しますか？", "Save?" }[LangNo];
            }
        }

        public static string msg_22
        {
            get
            {
                // msg_22 to msg_24 are the three AdRegist lines. The English and Japanese entries
                // break the sentence at different points, and each entry is displayed as a
                // separate line.
                return new string[2] { "有償版ではこのメッセージが表示されません。", "This message isn't displayed in paid version." }[LangNo];
            }
        }

        public static string msg_23
        {
            get
            {
                return new string[2] { "この機能をよく使われる方には、有償版の購入を", "If you use this function frequently," }[LangNo];
            }
        }

        public static string msg_24
        {
            get
            {
                return new string[2] { "お勧めします。", "We recommend purchasing paid version ." }[LangNo];
            }
        }
    }
}
