/*
 * Supports licensing. It reads the C: volume serial number through WMI, encrypts and decrypts
 * strings with a password, and shows registration prompts. LicenseUrge picks the prompt from the
 * view model's license flag, days used and edition. EcString and DcString both get key and IV from
 * GenerateKeyFromPw with the same fixed salt and iteration count, so text encrypted with one
 * password is restored only with that password. Each prompt passes RegLicence to _vm.MessageBox as
 * the handler for the user's choice.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Security.Cryptography;
using System.Management;

namespace SikiRaku
{
    public class License
    {
        private MainWindow_vm _vm;

        public License(MainWindow_vm vm)
        {
            _vm = vm;
        }

        /// <summary>
        /// C:のボリュームシリアル番号を取ってくる
        /// </summary>
        /// <returns></returns>
        public string GetVolumeSerialNumber()
        {
            // Reads the WMI object for drive C: only. Its properties are scanned by name, and ""
            // is returned when VolumeSerialNumber is not among them.
            ManagementObject disk = new ManagementObject("Win32_LogicalDisk.DeviceID=\"C:\"");

            string sse = string.Empty;

            foreach (PropertyData prop in disk.Properties)
            {
                if (prop.Name == "VolumeSerialNumber")
                {
                    sse = prop.Value.ToString();
                    break;
                }
                else
                {
                    sse = string.Empty;
                }
            }
            return sse;

        }

        /// <summary>
        /// 文字のセキュリティ的な暗号
        /// </summary>
        /// <param name="sourceString"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public string EcString(string sourceString, string password)
        {
            // Empty input returns "" at once. In both methods, a null source or password fails
            // inside the try instead and also ends in "".
            if ((sourceString == "") || (password == ""))
            {
                return "";
            }

            try
            {
                // With RijndaelManaged's defaults of a 256-bit key, 128-bit block, CBC and PKCS7
                // padding, GenerateKeyFromPw supplies 32 key bytes and 16 IV bytes.
                RijndaelManaged rijndael = new RijndaelManaged();

                byte[] key, iv;

                GenerateKeyFromPw(password, rijndael.KeySize, out key,
                    rijndael.BlockSize, out iv);
                rijndael.Key = key;
                rijndael.IV = iv;
                byte[] strBytes = System.Text.Encoding.UTF8.GetBytes(sourceString);
                ICryptoTransform encryptor = rijndael.CreateEncryptor();
                // Padding rounds the output up to whole 16-byte blocks, so a 5-byte UTF-8 string
                // encrypts to 16 bytes, which is 24 Base64 characters.
                byte[] encBytes = encryptor.TransformFinalBlock(strBytes, 0, strBytes.Length);
                encryptor.Dispose();

                return System.Convert.ToBase64String(encBytes);
            }
            catch
            {
                return "";
            }
        }

        public string DcString(string sourceString, string password)
        {
            if ((sourceString == "") || (password == ""))
            {
                return "";
            }

            // Bae64で文字列をバイト配列に戻す
            try
            {
                //暗号化されたものをバイト配列に戻す
                byte[] encBytes = Convert.FromBase64String(sourceString);

                //RijndaelManagedオブジェクトの作成
                RijndaelManaged rijndael = new RijndaelManaged();

                byte[] key, iv;

                // The same password yields the same key and IV that EcString used, which
                // decryption requires.
                GenerateKeyFromPw(password, rijndael.KeySize, out key,
                    rijndael.BlockSize, out iv);
                rijndael.Key = key;
                rijndael.IV = iv;

                //暗号化されたデータを取得するためのICryptoTransformオブジェクトの作成
                ICryptoTransform decryptor = rijndael.CreateDecryptor();

                //暗号化されたデータの取得
                byte[] strBytes = decryptor.TransformFinalBlock(encBytes, 0, encBytes.Length);

                decryptor.Dispose();

                return System.Text.Encoding.UTF8.GetString(strBytes);
            }
            catch
            {
                // Invalid Base64 and decryption failures, such as a padding error from a wrong
                // password, return "" instead of throwing.
                return "";
            }
        }

        /// <summary>
        /// Derives the bytes with PBKDF2 through Rfc2898DeriveBytes, a fixed salt and 1000
        /// iterations. Successive GetBytes calls continue the same output stream, so the IV is the
        /// 16 bytes that follow the 32-byte key. The same password therefore always gives the same
        /// key and IV, and equal plaintexts give equal ciphertexts.
        /// </summary>
        private void GenerateKeyFromPw(string password, int keySize, out byte[] key, int blockSize, out byte[] iv)
        {
            //saltを作成
            byte[] salt = System.Text.Encoding.UTF8.GetBytes("saltは必ず8バイト以上");
            //パスワードから鍵と初期化ベクタを作成
            System.Security.Cryptography.Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, salt);
            //反復処理回数の指定
            deriveBytes.IterationCount = 1000;
            //鍵と初期化ベクタを生成
            key = deriveBytes.GetBytes(keySize / 8);
            iv = deriveBytes.GetBytes(blockSize / 8);
        }

        /// <summary>
        /// Builds four 16-point, left-aligned lines from msg_08 to msg_11 and shows them with the
        /// msg_12 and msg_13 button labels. RegLicence then handles the result.
        /// </summary>
        public void UrgeRegist()
        {
            List<MessageContnt> TB = new List<MessageContnt>();

            MessageContnt tmp1 = new MessageContnt();
            tmp1.Text = MultiLingual.msg_08;
            tmp1.FontSize = 16;
            tmp1.TextAlignment = HorizontalAlignment.Left;
            tmp1.LineSpacing = 24;
            TB.Add(tmp1);

            MessageContnt tmp2 = new MessageContnt();
            tmp2.Text = MultiLingual.msg_09;
            tmp2.FontSize = 16;
            tmp2.TextAlignment = HorizontalAlignment.Left;
            tmp2.LineSpacing = 24;
            TB.Add(tmp2);

            MessageContnt tmp3 = new MessageContnt();
            tmp3.Text = MultiLingual.msg_10;
            tmp3.FontSize = 16;
            tmp3.TextAlignment = HorizontalAlignment.Left;
            tmp3.LineSpacing = 24;
            TB.Add(tmp3);

            MessageContnt tmp4 = new MessageContnt();
            tmp4.Text = MultiLingual.msg_11;
            tmp4.FontSize = 16;
            tmp4.TextAlignment = HorizontalAlignment.Left;
            tmp4.LineSpacing = 24;
            TB.Add(tmp4);

            _vm.MessageBox(TB, new MainWindow_vm.AftMsg(RegLicence), MultiLingual.msg_12, MultiLingual.msg_13);
        }

        /// <summary>
        /// Same layout as UrgeRegist but with three 13-point lines, msg_22 to msg_24. LicenseUrge
        /// uses it for the Free edition.
        /// </summary>
        public void AdRegist()
        {
            List<MessageContnt> TB = new List<MessageContnt>();

            MessageContnt tmp1 = new MessageContnt();
            tmp1.Text = MultiLingual.msg_22;
            tmp1.FontSize = 13;
            tmp1.TextAlignment = HorizontalAlignment.Left;
            tmp1.LineSpacing = 24;
            TB.Add(tmp1);
            MessageContnt tmp2 = new MessageContnt();
            tmp2.Text = MultiLingual.msg_23;
            tmp2.FontSize = 13;
            tmp2.TextAlignment = HorizontalAlignment.Left;
            tmp2.LineSpacing = 24;
            TB.Add(tmp2);

            MessageContnt tmp3 = new MessageContnt();
            tmp3.Text = MultiLingual.msg_24;
            tmp3.FontSize = 13;
            tmp3.TextAlignment = HorizontalAlignment.Left;
            tmp3.LineSpacing = 24;
            TB.Add(tmp3);

            _vm.MessageBox(TB, new MainWindow_vm.AftMsg(RegLicence), MultiLingual.msg_12, MultiLingual.msg_13);
        }

        /// <summary>
        /// Shows three lines, msg_14 to msg_16, with the msg_17 and msg_18 labels. LicenseUrge uses
        /// it for non-Free editions from day 60.
        /// </summary>
        public void Reject()
        {
            List<MessageContnt> TB = new List<MessageContnt>();

            MessageContnt tmp1 = new MessageContnt();
            tmp1.Text = MultiLingual.msg_14;
            tmp1.FontSize = 16;
            tmp1.TextAlignment = HorizontalAlignment.Left;
            tmp1.LineSpacing = 24;
            TB.Add(tmp1);

            MessageContnt tmp2 = new MessageContnt();
            tmp2.Text = MultiLingual.msg_15;
            tmp2.FontSize = 16;
            tmp2.TextAlignment = HorizontalAlignment.Left;
            tmp2.LineSpacing = 24;
            TB.Add(tmp2);

            MessageContnt tmp3 = new MessageContnt();
            tmp3.Text = MultiLingual.msg_16;
            tmp3.FontSize = 16;
            tmp3.TextAlignment = HorizontalAlignment.Left;
            tmp3.LineSpacing = 24;
            TB.Add(tmp3);

            _vm.MessageBox(TB, new MainWindow_vm.AftMsg(RegLicence), MultiLingual.msg_17, MultiLingual.msg_18);
        }

        /// <summary>
        /// Only MessageBoxResult.No acts. It opens the registration page in the default browser and
        /// then shows the Settings window modally, centred on screen. Any other result does nothing
        /// here.
        /// </summary>
        private void RegLicence(MessageBoxResult ret)
        {
            if (ret == MessageBoxResult.No)
            {
                System.Diagnostics.Process.Start("http://www.formula-tools.example/PelvaLin/index_reg200.html");
                new Settings(_vm) { WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog();
            }
        }

        /// <summary>
        /// Nothing is shown while the license flag is set or fewer than noMessageDay (30) days have
        /// passed. From day 30 the Free edition always gets AdRegist. Other editions get UrgeRegist
        /// before MessageDay (60) and Reject from then on. For example, a Trial edition sees
        /// UrgeRegist at 45 days and Reject at 75 days, while Free still sees AdRegist at 75 days.
        /// </summary>
        public void LicenseUrge()
        {
            // 有償版ライセンスを持っていない場合。
            if (!(_vm.LicChk) & !(_vm.daysUsed < CmnValue.noMessageDay))
            {
                // 「無償版」30日～60日なら広告メッセージを表示
                if (_vm.daysUsed < CmnValue.MessageDay)
                {
                    if (_vm.edition == CmnValue.Edition.Free)
                    {
                        AdRegist();
                        return;
                    }

                    UrgeRegist();
                    return;
                }
                // 60日経過していたら許可しない
                else if (_vm.edition == CmnValue.Edition.Free)
                {
                    AdRegist();
                    return;
                }
                else
                {
                    Reject();
                    return;
                }
            }
        }

    }
}
