/*
 * Installs and removes a fan-made translation for a game by writing replacement files into the
 * game's "archive" folder. With "--pack", the program instead reads two source files, serializes
 * them into one buffer and writes it AES-encrypted as payload.dat next to the executable. Without
 * it, a form is shown where the user picks the game folder; installing decrypts payload.dat with
 * the same derived key and IV, backs up each target file and overwrites it. Uninstalling copies
 * the backups back over the targets. Packing and installing must share the record layout and the
 * key and IV derivation, or the installed bytes will not match what was packed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;

namespace Nioh3CZ
{
    /// <summary>
    /// Holds the entry point, the packing routine and the symmetric cipher helpers that both
    /// packing and installing call, so the encrypt and decrypt settings stay in one place.
    /// </summary>
    static class Program
    {
        // ============================================================
        // SIFROVANI
        // ============================================================

        static byte[] GetKey()
        {
            // SHA256 z hesla
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("PAYLOAD-KEY-PLACEHOLDER"));
        }

        /// <summary>
        /// The IV is the MD5 hash of a fixed string, which is 16 bytes and matches the AES block
        /// size; GetKey above uses SHA-256, whose 32 bytes select AES-256. Both are fixed, so every
        /// payload is encrypted with the same key and IV.
        /// </summary>
        static byte[] GetIV()
        {
            // MD5 z hesla
            using (MD5 md5 = MD5.Create())
                return md5.ComputeHash(Encoding.UTF8.GetBytes("PAYLOAD-IV-PLACEHOLDER"));
        }

        /// <summary>
        /// WinForms needs the single-threaded apartment for its dialogs, such as the folder
        /// browser, to work.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Pokud je spusteno s parametrem --pack, vytvori payload
            if (args.Length > 0 && args[0] == "--pack")
            {
                // Only the first argument is checked for the flag; PackMode reads the folder from
                // the second argument itself.
                PackMode(args);
                return;
            }

            Application.Run(new InstallerForm());
        }

        /// <summary>
        /// Builds payload.dat from a folder holding archive_17.bin and load_inf_17.bin, and reports
        /// progress and errors as plain text on the console.
        /// </summary>
        static void PackMode(string[] args)
        {
            if (args.Length < 2) {
                Console.WriteLine("Pouziti: --pack <slozka_s_OUTPUT>");
                Console.WriteLine("Vytvori sifrovany payload.dat vedle exe");
                return;
            }

            string outputFolder = args[1];
            if (!Directory.Exists(outputFolder)) {
                Console.WriteLine("Slozka neexistuje: " + outputFolder);
                return;
            }

            // The two file names are fixed; any other files in the folder are ignored.
            string archiveFile = Path.Combine(outputFolder, "archive_17.bin");
            string loadInfFile = Path.Combine(outputFolder, "load_inf_17.bin");

            if (!File.Exists(archiveFile)) { Console.WriteLine("Soubor nenalezen: " + archiveFile); return; }
            if (!File.Exists(loadInfFile)) { Console.WriteLine("Soubor nenalezen: " + loadInfFile); return; }

            Console.WriteLine("Balim soubory pro distribuci...");

            // Cesta k payloadu vedle exe
            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The payload goes beside the executable, the same place Install looks for it, and an
            // existing payload.dat is overwritten.
            string payloadPath = Path.Combine(exeDir, "payload.dat");

            // The whole payload, both files included, is built in memory before encrypting, so
            // memory use is roughly twice the combined file size.
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Pocet souboru
                w.Write(2);

                // Soubor 1: archive_17.bin
                byte[] data1 = File.ReadAllBytes(archiveFile);
                // Each record is an Int32 name length, the UTF-8 name bytes, an Int32 data length
                // and then the data; BinaryWriter writes the Int32 values little-endian, which is
                // the order BinaryReader expects in Install.
                byte[] name1 = Encoding.UTF8.GetBytes("archive_17.bin");
                w.Write(name1.Length);
                w.Write(name1);
                w.Write(data1.Length);
                w.Write(data1);
                // Integer division rounds down, so a 5,000,000-byte file is reported as 4 MB and
                // anything under 1 MB as 0 MB.
                Console.WriteLine($"  archive_17.bin: {data1.Length / 1024 / 1024} MB");

                // Soubor 2: load_inf_17.bin
                byte[] data2 = File.ReadAllBytes(loadInfFile);
                byte[] name2 = Encoding.UTF8.GetBytes("load_inf_17.bin");
                w.Write(name2.Length);
                w.Write(name2);
                w.Write(data2.Length);
                w.Write(data2);
                Console.WriteLine($"  load_inf_17.bin: {data2.Length / 1024} KB");

                w.Flush();
                // Flush runs first so the writer's buffered bytes are in the stream before ToArray
                // copies it.
                byte[] plain = ms.ToArray();
                Console.WriteLine($"  Celkem data: {plain.Length / 1024 / 1024} MB");

                // Encrypt
                Console.WriteLine("  Sifruji...");
                // The whole buffer is encrypted in one call; nothing is written until encryption
                // succeeds.
                byte[] encrypted = Encrypt(plain);
                File.WriteAllBytes(payloadPath, encrypted);

                Console.WriteLine($"\nPayload vytvoren: {payloadPath}");
                Console.WriteLine($"Velikost: {encrypted.Length / 1024 / 1024} MB");
            }
        }

        /// <summary>
        /// Encrypts the buffer with AES in CBC mode and PKCS7 padding, using the derived key and
        /// IV. Decrypt must use exactly the same settings.
        /// </summary>
        public static byte[] Encrypt(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey();
                aes.IV = GetIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    // PKCS7 always adds padding, so the output is the next multiple of 16 above
                    // the input length: 100 bytes become 112, and 96 bytes also become 112.
                    return enc.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt. A wrong key or damaged data usually makes the padding check fail with
        /// a CryptographicException, which Install catches and reports.
        /// </summary>
        public static byte[] Decrypt(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey();
                aes.IV = GetIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform dec = aes.CreateDecryptor())
                {
                    // The padding is removed here, so the result has exactly the length of the
                    // buffer that was packed.
                    return dec.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }
    }

    /// <summary>
    /// Builds the installer window by hand and runs install and uninstall synchronously on the UI
    /// thread, using Log to keep the window responsive.
    /// </summary>
    class InstallerFormV1 : Form
    {
        TextBox txtGamePath;
        Button btnBrowse;
        Button btnInstall;
        Button btnUninstall;
        RichTextBox txtLog;
        ProgressBar progressBar;

        public InstallerFormV1()
        {
            Text = "Nioh 3 - Cesky Preklad";
            Size = new Size(620, 680);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(25, 25, 30);

            // y is a running vertical cursor; each control is placed at y and then y is advanced
            // by that control's height plus a gap, so inserting a control means shifting every
            // later offset.
            int y = 12;

            // Title
            Controls.Add(new Label {
                Text = "NIOH 3", Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 160, 50), AutoSize = true, Location = new Point(20, y)
            });
            y += 32;

            Controls.Add(new Label {
                Text = "Cesky Preklad", Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.White, AutoSize = true, Location = new Point(22, y)
            });
            y += 24;

            Controls.Add(new Label {
                Text = "Fanouskovska lokalizace | Autor: Eldetor", Font = new Font("Segoe UI", 9),
                ForeColor = Color.Gray, AutoSize = true, Location = new Point(22, y)
            });
            y += 28;

            // Upozorneni panel
            Panel noticePanel = new Panel {
                Location = new Point(20, y), Size = new Size(565, 90),
                BackColor = Color.FromArgb(35, 35, 40), BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(noticePanel);

            noticePanel.Controls.Add(new Label {
                Text = "UPOZORNENI", Font = new Font("Segoe UI", 8, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 160, 50), AutoSize = true, Location = new Point(8, 5)
            });
            noticePanel.Controls.Add(new Label {
                Text = "Toto je neoficialni fanouskovska modifikace poskytovana zdarma.\n" +
                       "Preklad muze obsahovat nepresnosti.\n" +
                       "Tento projekt neni propojen se spolecnosti KOEI TECMO / Team Ninja.\n" +
                       "Nioh 3 a vsechny souvisejici znacky jsou vlastnictvim KOEI TECMO.\n" +
                       "Pouzivani teto modifikace je na vlastni riziko.",
                Font = new Font("Segoe UI", 7.5f), ForeColor = Color.FromArgb(160, 160, 160),
                AutoSize = false, Size = new Size(549, 65), Location = new Point(8, 22)
            });

            // Advances past the 90-pixel notice panel plus a 10-pixel gap.
            y += 100;

            // Game path
            Controls.Add(new Label {
                Text = "Slozka s hrou (obsahuje Nioh3.exe):", ForeColor = Color.White,
                Font = new Font("Segoe UI", 9), AutoSize = true, Location = new Point(20, y)
            });
            y += 23;

            txtGamePath = new TextBox {
                Location = new Point(20, y), Size = new Size(460, 25),
                Font = new Font("Segoe UI", 9), BackColor = Color.FromArgb(45, 45, 50),
                ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(txtGamePath);

            btnBrowse = new Button {
                Text = "...", Location = new Point(488, y - 1), Size = new Size(40, 25),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 55, 60), ForeColor = Color.White
            };
            // Browse only fills the text box; nothing is checked until Install or Uninstall is
            // clicked.
            btnBrowse.Click += BtnBrowse_Click;
            Controls.Add(btnBrowse);

            y += 35;

            // Buttons
            btnInstall = new Button {
                Text = "INSTALOVAT CESTINU", Location = new Point(20, y), Size = new Size(245, 40),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(180, 140, 30),
                ForeColor = Color.Black, Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            btnInstall.Click += BtnInstall_Click;
            Controls.Add(btnInstall);

            btnUninstall = new Button {
                Text = "ODINSTALOVAT", Location = new Point(275, y), Size = new Size(245, 40),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 55, 60),
                ForeColor = Color.White, Font = new Font("Segoe UI", 10)
            };
            btnUninstall.Click += BtnUninstall_Click;
            Controls.Add(btnUninstall);

            y += 50;

            // Progress bar
            progressBar = new ProgressBar {
                Location = new Point(20, y), Size = new Size(565, 20),
                Style = ProgressBarStyle.Continuous
            };
            Controls.Add(progressBar);

            y += 28;

            // Log
            txtLog = new RichTextBox {
                Location = new Point(20, y), Size = new Size(565, 200),
                ReadOnly = true, BackColor = Color.FromArgb(18, 18, 22),
                ForeColor = Color.LightGray, Font = new Font("Consolas", 9), BorderStyle = BorderStyle.None
            };
            Controls.Add(txtLog);

            y += 208;

            Controls.Add(new Label {
                Text = "Po instalaci zvol ve hre ANGLICTINU pro ceske texty.",
                ForeColor = Color.FromArgb(200, 160, 50), Font = new Font("Segoe UI", 8, FontStyle.Bold),
                AutoSize = true, Location = new Point(20, y)
            });
            Controls.Add(new Label {
                Text = "v1.0 | by Eldetor | 2026",
                ForeColor = Color.FromArgb(80, 80, 80), Font = new Font("Segoe UI", 7.5f),
                AutoSize = true, Location = new Point(470, y + 2)
            });

            // Auto-detect
            AutoDetectGamePath();
        }

        /// <summary>
        /// Appends one line in the given color, or light gray if none is given; moving the
        /// selection to the end first makes the color apply only to the new text.
        /// </summary>
        void Log(string msg, Color? color = null)
        {
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionColor = color ?? Color.LightGray;
            txtLog.AppendText(msg + "\n");
            txtLog.ScrollToCaret();
            // The install work runs on the UI thread, so DoEvents lets the log and progress bar
            // repaint between steps; it also processes clicks, which is why the buttons are
            // disabled while work runs.
            Application.DoEvents();
        }

        /// <summary>
        /// Fills the path box with the first folder found that contains Nioh3.exe, checking Steam
        /// library folders before a list of fixed guesses; if nothing matches, the box stays as it
        /// was.
        /// </summary>
        void AutoDetectGamePath()
        {
            string[] steamPaths = GetSteamLibraryPaths();
            foreach (string steam in steamPaths)
            {
                string gamePath = Path.Combine(steam, "steamapps", "common", "Nioh3");
                if (Directory.Exists(gamePath) && File.Exists(Path.Combine(gamePath, "Nioh3.exe")))
                {
                    txtGamePath.Text = gamePath;
                    return;
                }
            }

            // Fallback locations are tried in this order and the first match wins.
            string[] commonPaths = {
                @"C:\Program Files (x86)\Steam\steamapps\common\Nioh3",
                @"D:\SteamLibrary\steamapps\common\Nioh3",
                @"E:\SteamLibrary\steamapps\common\Nioh3",
                @"F:\SteamLibrary\steamapps\common\Nioh3",
                @"C:\SteamLibrary\steamapps\common\Nioh3",
            };
            foreach (string p in commonPaths)
            {
                if (Directory.Exists(p) && File.Exists(Path.Combine(p, "Nioh3.exe")))
                {
                    txtGamePath.Text = p;
                    return;
                }
            }
        }

        /// <summary>
        /// Collects the Steam install folder and every library folder listed in libraryfolders.vdf.
        /// Any exception is swallowed, so the result may be partial or empty, and the install
        /// folder can appear twice because the vdf usually lists it too.
        /// </summary>
        string[] GetSteamLibraryPaths()
        {
            List<string> paths = new List<string>();
            try
            {
                // The 32-bit registry view is tried first, then the native one.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam") ??
                                         Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam"))
                {
                    if (key != null)
                    {
                        string installPath = key.GetValue("InstallPath") as string;
                        if (installPath != null) paths.Add(installPath);

                        // Library folders are listed in the install folder's
                        // steamapps\libraryfolders.vdf.
                        string vdf = Path.Combine(installPath, "steamapps", "libraryfolders.vdf");
                        if (File.Exists(vdf))
                        {
                            string content = File.ReadAllText(vdf);
                            // Captures the quoted value after each "path" key; the vdf escapes
                            // backslashes, so "D:\\SteamLibrary" becomes D:\SteamLibrary after the
                            // replacement.
                            var matches = Regex.Matches(content, @"""path""\s+""([^""]+)""");
                            foreach (Match m in matches)
                                paths.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                        }
                    }
                }
            }
            catch { }
            // The list keeps the order found, which sets the search order in AutoDetectGamePath.
            return paths.ToArray();
        }

        void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Vyber slozku s hrou Nioh 3 (obsahuje Nioh3.exe)";
                if (fbd.ShowDialog() == DialogResult.OK)
                    txtGamePath.Text = fbd.SelectedPath;
            }
        }

        /// <summary>
        /// Checks that the folder has Nioh3.exe and an archive subfolder before installing; the log
        /// is cleared only after these checks pass, so a validation error is appended to the
        /// previous output.
        /// </summary>
        void BtnInstall_Click(object sender, EventArgs e)
        {
            string gamePath = txtGamePath.Text.Trim();
            string archivePath = Path.Combine(gamePath, "archive");

            if (!File.Exists(Path.Combine(gamePath, "Nioh3.exe")))
            {
                Log("[CHYBA] Nioh3.exe nenalezen!", Color.Red);
                Log("Zkontroluj cestu ke hre.", Color.Yellow);
                return;
            }
            if (!Directory.Exists(archivePath))
            {
                Log("[CHYBA] Slozka archive/ nenalezena!", Color.Red);
                return;
            }

            txtLog.Clear();
            // Disabling both buttons stops DoEvents in Log from starting a second install or
            // uninstall in the middle of one.
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;

            // Every exception is turned into a log line, so the buttons below are always
            // re-enabled.
            try { Install(gamePath, archivePath); }
            catch (Exception ex) { Log("[CHYBA] " + ex.Message, Color.Red); }

            btnInstall.Enabled = true;
            btnUninstall.Enabled = true;
        }

        void BtnUninstall_Click(object sender, EventArgs e)
        {
            string gamePath = txtGamePath.Text.Trim();
            string archivePath = Path.Combine(gamePath, "archive");

            if (!Directory.Exists(archivePath))
            {
                Log("[CHYBA] Slozka archive/ nenalezena!", Color.Red);
                return;
            }

            txtLog.Clear();
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;

            try { Uninstall(archivePath); }
            catch (Exception ex) { Log("[CHYBA] " + ex.Message, Color.Red); }

            btnInstall.Enabled = true;
            btnUninstall.Enabled = true;
        }

        /// <summary>
        /// Reads and decrypts payload.dat, then writes each file record into the archive folder and
        /// backs up any original first. Failures after decryption are thrown to the caller and
        /// logged there, leaving any files already written in place.
        /// </summary>
        void Install(string gamePath, string archivePath)
        {
            Log("=== INSTALACE CESKEHO PREKLADU ===", Color.FromArgb(200, 160, 50));
            Log("");

            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string payloadPath = Path.Combine(exeDir, "payload.dat");

            if (!File.Exists(payloadPath))
            {
                Log("[CHYBA] Soubor payload.dat nenalezen!", Color.Red);
                Log("Umisti payload.dat vedle instalatoru.", Color.Yellow);
                return;
            }

            // The bar runs from 0 to 5 and is set to 1, 2, 4 and 5 as stages finish; the log
            // numbers the same stages out of 4.
            progressBar.Maximum = 5;
            progressBar.Value = 0;

            Log("[1/4] Nacitam data...", Color.White);

            // Read and decrypt payload
            byte[] encrypted = File.ReadAllBytes(payloadPath);
            progressBar.Value = 1;

            Log("[2/4] Pripravuji soubory...", Color.White);
            byte[] decrypted;
            try
            {
                // Any decryption error is treated as a corrupt or mismatched payload and
                // installation stops before any game file is touched.
                decrypted = Program.Decrypt(encrypted);
            }
            catch
            {
                Log("[CHYBA] Data jsou poskozena nebo nespravna verze!", Color.Red);
                return;
            }
            progressBar.Value = 2;

            // Parse the payload
            Log("[3/4] Zalohuji originaly...", Color.White);

            using (var ms = new MemoryStream(decrypted))
            using (var r = new BinaryReader(ms))
            {
                // The count and lengths come from the decrypted data; a short stream makes
                // ReadInt32 throw EndOfStreamException, while ReadBytes just returns fewer bytes.
                int fileCount = r.ReadInt32();
                int installed = 0;

                for (int i = 0; i < fileCount; i++)
                {
                    int nameLen = r.ReadInt32();
                    string fileName = Encoding.UTF8.GetString(r.ReadBytes(nameLen));
                    int dataLen = r.ReadInt32();
                    byte[] data = r.ReadBytes(dataLen);

                    string destPath = Path.Combine(archivePath, fileName);
                    // The backup sits beside the target with the suffix .backup_cz, which is the
                    // name Uninstall looks for.
                    string backupPath = destPath + ".backup_cz";

                    // Backup original
                    if (File.Exists(destPath) && !File.Exists(backupPath))
                    {
                        // A backup is made only if none exists yet, so installing twice keeps the
                        // first original rather than saving the translated file over it.
                        File.Copy(destPath, backupPath);
                    }

                    // Write translated file
                    File.WriteAllBytes(destPath, data);
                    // Counts files written, whether or not a backup was made.
                    installed++;
                }
                Log($"  Zalohovano a nainstalovano: {installed} souboru", Color.Green);
            }

            // Stage 3 has no separate marker, so the bar jumps from 2 to 4.
            progressBar.Value = 4;
            Log("[4/4] Hotovo!", Color.White);
            progressBar.Value = 5;

            Log("", Color.White);
            Log("=== INSTALACE DOKONCENA ===", Color.Lime);
            Log("", Color.White);
            Log("Ve hre zvol ANGLICTINU pro ceske texty!", Color.Yellow);
        }

        /// <summary>
        /// Restores originals only for the two fixed file names, not for whatever names the payload
        /// held; a file without a backup is left as it is.
        /// </summary>
        void Uninstall(string archivePath)
        {
            Log("=== ODINSTALACE ===", Color.FromArgb(200, 160, 50));
            Log("");

            string[] files = { "archive_17.bin", "load_inf_17.bin" };
            int restored = 0;

            foreach (string file in files)
            {
                string destPath = Path.Combine(archivePath, file);
                string backupPath = destPath + ".backup_cz";

                if (File.Exists(backupPath))
                {
                    // The backup overwrites the current file and is then deleted, so running
                    // Uninstall a second time finds no backups and reports that nothing was
                    // restored.
                    File.Copy(backupPath, destPath, true);
                    File.Delete(backupPath);
                    restored++;
                }
            }

            Log("");
            if (restored > 0)
            {
                Log($"  Obnoveno {restored} souboru do puvodniho stavu.", Color.Green);
                Log("");
                Log("=== ODINSTALACE DOKONCENA ===", Color.Lime);
                Log("Hra je zpet v originalnim stavu.", Color.White);
            }
            else
            {
                Log("Zadne zalohy nenalezeny - preklad nebyl nainstalovan?", Color.Yellow);
            }
        }
    }
}
