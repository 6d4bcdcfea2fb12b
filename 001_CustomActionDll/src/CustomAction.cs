/*
 * Runs as an installer custom action that the .NET installer framework calls at install, commit
 * and uninstall time. Install reads the targetdir parameter. If that path is too long, it aborts
 * with a message translated for the current thread's culture. Commit first deletes per-user
 * settings files under the user's roaming and local application data folders. It then starts the
 * installed executable from the target directory and removes the saved install-state file there.
 * Uninstall runs the base uninstall, then terminates any running processes with the application's
 * name and waits for each to exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace CustomActionDll
{
    [RunInstaller(true)]
    public class CustomAction : Installer
    {
        /// <summary>
        /// Maximum path length checked in Install. It also replaces the xxx placeholder in every
        /// localized message, so the check and the message stay in step.
        /// </summary>
        private const int CONST_MaxPath = 115;

        public override void Install(IDictionary stateSaver)
        {
            // The base installer runs first, so the length check only happens once the base
            // install has returned without throwing.
            base.Install(stateSaver);

            // パス長をチェック
            string path = this.Context.Parameters["targetdir"];
            // The LCID is turned into a decimal string so the switch can match numeric locale IDs
            // such as 1041 (Japanese) and 1033 (English).
            string LCID = Thread.CurrentThread.CurrentCulture.LCID.ToString();
            // The check subtracts one before comparing, so a 117-character path gives 116 > 115
            // and is rejected, while a 116-character path gives 115 and passes.
            if (path.Length - 1 > CONST_MaxPath)
            {
                var message = "";
                switch (LCID)
                {
                    case "1041":
                        message = "インストール先の完全パスは xxx 文字未満にする必要があります。短いパスを選択してください。";
                        break;

                    // 英語
                    case "1033":
                        message = "The complete path of the install destination must be fewer than xxx characters long. Please select a shorter path.";
                        break;

                    // フランス語
                    case "1036":
                        message = "Le chemin complet de la destination d'installation doit comporter moins de xxx caractères. Veuillez sélectionner un chemin plus court.";
                        break;

                    // ドイツ語
                    case "1031":
                        message = "Der vollständige Pfad des Installationsziels darf höchstens xxx Zeichen enthalten. Bitte wählen Sie einen kürzeren Pfad aus.";
                        break;

                    // イタリア語
                    case "1040":
                        message = "Il percorso di destinazione dell'installazione completo deve contenere meno di xxx caratteri. Selezionare un percorso più breve.";
                        break;

                    // スペイン語
                    case "3082":
                        message = "La ruta completa del destino de instalación debe tener menos de xxx caracteres de longitud. Seleccione un camino más corto.";
                        break;

                    // 中国語(簡体字)
                    case "2052":
                        message = "安装目的地的完整路径必须少于 xxx 个字符。请选择较短的路径。";
                        break;

                    // ロシア語
                    case "1049":
                        message =  "Полный путь к месту установки должен быть не длиннее xxx символов. Выберите более короткий путь.";
                        break;
                    // 韓国
                    case "1042":
                        message = "설치 위치의 전체 경로는 xxx자 미만이어야 합니다. 더 짧은 경로를 선택하십시오.";
                        break;
                    // ポルトガル語
                    case "1046":
                        message = "O caminho completo do destino da instalação deve até xxx caracteres. Selecione um caminho mais curto.";
                        break;

                    // 中国語( 繁体字)
                    case "1028":
                        message = "安裝目的地的完整路徑長度必須少於 xxx 字元。請選擇較短的路徑。";
                        break;
                    // トルコ語
                    case "1055":
                        message = "Yükleme hedefinin tam yolu xxx karakterden kısa olmalıdır. Lütfen daha kısa bir yol seçin.";
                        break;
                    // デンマーク語
                    case "1030":
                        message = "Den komplette sti til installationsdestinationen skal være mindre end xxx tegn. Vælg en kortere sti.";
                        break;
                    // ギリシャ語
                    case "1032":
                        message = "Η πλήρης διαδρομή του προορισμού εγκατάστασης πρέπει να έχει μήκος μικρότερο από xxx χαρακτήρες. Επιλέξτε μικρότερη διαδρομή.";
                        break;
                    // フィンランド語
                    case "1035":
                        message = "Asennuskohteen täydellisen polun on oltava alle xxx merkkiä pitkä. Valitse lyhyempi polku.";
                        break;
                    // オランダ語
                    case "1043":
                        message = "Het volledige pad van de installatiebestemming moet korter zijn dan xxx tekens. Selecteer een korter pad.";
                        break;
                    // ノルウェー語(ブークモール)
                    case "1044":
                        message = "Hele banen til installasjonsdestinasjonen må være på mindre enn xxx tegn. Velg en kortere bane.";
                        break;
                    // スウェーデン語
                    case "1053":
                        message = "Den fullständiga sökvägen till installationens destination får inte innehålla fler än xxx tecken. Välj en kortare sökväg.";
                        break;
                    // タイ語
                    case "1054":
                        message = "เส้นทางทั้งหมดของปลายทางการติดตั้งต้องมีความยาวไม่เกิน xxx ตัวอักษร โปรดเลือกเส้นทางที่สั้นกว่า";
                        break;
                    // ベトナム語
                    case "1066":
                        message = "Đường dẫn hoàn chỉnh của vị trí cài đặt phải ngắn hơn xxx kí tự. Vui lòng chọn đường dẫn ngắn hơn.";
                        break;
                    // ウクライナ語
                    case "1058":
                        message = "Повний шлях до місця інсталяції повинен бути коротшим за xxx символів. Виберіть коротший шлях.";
                        break;



                    // Any culture without its own case, including regional variants not listed
                    // above, gets the same English text as 1033.
                    default:
                        message = "The complete path of the install destination must be fewer than xxx characters long. Please select a shorter path.";
                        break;
                }
                // The placeholder becomes "115", the limit value, so a message reads "fewer than
                // 115 characters".
                message = message.Replace("xxx", CONST_MaxPath.ToString());

                // Throwing an InstallException during Install makes the installer framework stop
                // and report this message instead of finishing.
                throw new InstallException(message);
            }
        }

        /// <summary>
        /// Called only from Commit. Removes one file in roaming application data, then every
        /// user.config found exactly one folder level below the matching local application data
        /// folders.
        /// </summary>
        private void DeleteUserDatas()
        {
            // ユーザー情報を削除する

            // Roaming → SELNEVEL INC → Peltavia Shared → PairingInfo → PairingInfo
            string pairingInfoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                  "SELNEVEL INC", "Peltavia Shared", "PairingInfo", "PairingInfo");
            if (File.Exists(pairingInfoPath))
            {
                File.Delete(pairingInfoPath);
            }

            // Downloader\user.config 削除処理
            // AppData\Local\SELNEVEL_INCディレクトリ直下のPeltavia.exe_で始まるディレクトリ内のuser.config を削除する
            string selnevelDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELNEVEL_INC");
            // When the vendor folder does not exist, getDirectories returns an empty array, so the
            // loop simply does nothing.
            string[] directories = getDirectories(selnevelDir);
            foreach (string dir in directories)
            {
                // Directory.GetDirectories returns full paths under the given folder. Comparing
                // against the combined prefix therefore matches folder names that begin with the
                // executable-name prefix.
                if (dir.StartsWith(Path.Combine(selnevelDir, "Peltavia.exe_")))
                {
                    // Only the direct subfolders of each matching folder are searched for
                    // user.config. Deeper nesting is not visited.
                    string[] subDirectories = getDirectories(dir);
                    foreach (string subDir in subDirectories)
                    {
                        // user.configを削除する
                        var userConfigPath = Path.Combine(subDir, "user.config");
                        if (File.Exists(userConfigPath))
                        {
                            File.Delete(userConfigPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps Directory.GetDirectories so that any exception becomes an empty array. Callers
        /// never receive null and can loop over the result without checks.
        /// </summary>
        private string[] getDirectories(string path)
        {
            string[] ret = null;

            // 指定位置以下のディレクトリを返す
            try
            {
                ret = Directory.GetDirectories(path);
            }
            catch (Exception)
            {
                ret = new string[0];
            }

            return ret;
        }

        /// <summary>
        /// Runs after a successful install. Because the user data cleanup happens before the
        /// launch, the started program does not see the old pairing file or user.config files.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            // The targetdir value used below is joined to file names with plain string
            // concatenation. It must therefore end with a backslash, or the executable and
            // state-file paths will be wrong.
            base.Commit(savedState);

            // ユーザーデータ削除
            DeleteUserDatas();

            // インストール先取得
            string path = this.Context.Parameters["targetdir"];

            // 連続した「\」を1つに置き換える。
            path = path.Replace("\\\\", "\\");

            // Downloaderの起動
            Process.Start(path + "Peltavia.exe");

            // The InstallState file written into the target directory is deleted after the launch,
            // and only if it exists.
            if (File.Exists(path + "CustomActionDll.InstallState"))
            {
                File.Delete(path + "CustomActionDll.InstallState");
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            // Base uninstall runs before the running instances are stopped.
            base.Uninstall(savedState);

            // Downloaderを起動してたら終了して
            var DownloaderProcessList = Process.GetProcessesByName("Peltavia");
            // Every process whose name matches is handled, so several running instances are all
            // stopped.
            foreach (var proc in DownloaderProcessList)
            {
                proc.Kill();
                // Waiting after Kill ensures each process has actually exited before Uninstall
                // returns.
                proc.WaitForExit();
            }
        }
    }
}
