/*
 * Runs a Windows Forms installer that writes translated text files and, when both font resources
 * are embedded, patched font data into a Steam game folder, and can restore the originals
 * afterwards. The constructor lays out the window and pre-fills the game path, first from Steam's
 * registry and library list, then from a fixed set of drive guesses. Install reads encrypted
 * resources from the executable, decrypts them through CryptoHelper and backs up each original
 * before replacing it. For fonts, Install appends data to a large package file and rewrites
 * matching blocks of an index file to point at it. Uninstall copies those backups back. All work
 * runs synchronously on the UI thread, and Log pumps pending window messages so the log and
 * progress bar repaint while files are copied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;

namespace Nioh3CZ
{
    /// <summary>
    /// Holds the controls and both workflows in one form; the path text box is the only input that
    /// Install and Uninstall read.
    /// </summary>
    class InstallerForm : Form
    {
        /// <summary>
        /// Backup suffix for the text archive files only; the font files are backed up with a
        /// separate ".original" suffix, and Uninstall checks each suffix separately.
        /// </summary>
        const string BackupSuffix = ".czbackup";

        // Steam config
        const string SteamFolderName = "Nioh3";
        /// <summary>
        /// Subfolder holding the font package and its index; if it is missing, Install skips fonts
        /// and still reports success for the text.
        /// </summary>
        const string PackageSubPath = "package";
        const string FdataFileName = "0x1de46c40.fdata";
        const string RdbFileName = "root.rdb";
        /// <summary>
        /// Tag value a root.rdb block must carry at offset 40, besides a known resource id, before
        /// InstallFonts rewrites its location fields.
        /// </summary>
        const uint TKID_G1N = 0x786DCD84;

        /// <summary>
        /// Both files are installed, backed up and restored in this order, and each must be
        /// embedded as the same name plus ".enc".
        /// </summary>
        static readonly string[] PakFiles = {
            "archive_17.bin",
            "load_inf_17.bin"
        };

        TextBox txtGamePath;
        Button btnBrowse, btnInstall, btnUninstall;
        RichTextBox txtLog;
        ProgressBar progressBar;

        public InstallerForm()
        {
            Text = "Nioh 3 – Český Překlad by Eldetor";
            Size = new Size(620, 720);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            BackColor = Color.FromArgb(20, 18, 25);
            // Running vertical cursor: each control is placed at y, then y advances by that
            // control's height plus a gap, so moving or resizing one control shifts everything
            // below it.
            int y = 12;

            var lTitle = new Label
            {
                Text = "⚔ NIOH 3 ⚔",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 160, 50),
                AutoSize = true,
                Location = new Point(20, y)
            };
            Controls.Add(lTitle);
            y += 32;

            var lSub1 = new Label
            {
                Text = "Český Překlad",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(22, y)
            };
            Controls.Add(lSub1);
            y += 24;

            var lSub2 = new Label
            {
                Text = "Fanouškovská lokalizace | AI překlad | Autor: Eldetor",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(120, 110, 90),
                AutoSize = true,
                Location = new Point(22, y)
            };
            Controls.Add(lSub2);
            y += 28;

            // Legal panel
            var pnlLegal = new Panel
            {
                Location = new Point(20, y),
                Size = new Size(565, 90),
                BackColor = Color.FromArgb(30, 28, 35),
                BorderStyle = BorderStyle.FixedSingle,
            };
            Controls.Add(pnlLegal);

            var lLegalTitle = new Label
            {
                Text = "PRÁVNÍ UPOZORNĚNÍ",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 160, 50),
                AutoSize = true,
                Location = new Point(8, 5)
            };
            pnlLegal.Controls.Add(lLegalTitle);

            var lLegalText = new Label
            {
                Text = "Toto je neoficiální fanouškovská modifikace poskytovaná zdarma.\n" +
                       "Jedná se o AI překlad, který může obsahovat nepřesnosti.\n" +
                       "Tento projekt není propojen se společností KOEI TECMO / Team Ninja.\n" +
                       "Nioh 3 a všechny související značky jsou vlastnictvím KOEI TECMO.\n" +
                       "Používání této modifikace je na vlastní riziko.",
                Font = new Font("Segoe UI", 7.5f),
                ForeColor = Color.FromArgb(150, 140, 130),
                AutoSize = false,
                Size = new Size(549, 65),
                Location = new Point(8, 22)
            };
            pnlLegal.Controls.Add(lLegalText);
            y += 100;

            // Warning panel
            var pnlWarn = new Panel
            {
                Location = new Point(20, y),
                Size = new Size(565, 45),
                BackColor = Color.FromArgb(35, 30, 20),
                BorderStyle = BorderStyle.FixedSingle,
            };
            Controls.Add(pnlWarn);

            var lWarnTitle = new Label
            {
                Text = "⚠ DŮLEŽITÉ",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 160, 40),
                AutoSize = true,
                Location = new Point(8, 5)
            };
            pnlWarn.Controls.Add(lWarnTitle);

            var lWarnText = new Label
            {
                Text = "Po instalaci nastav ve hře jazyk na English – až poté se aktivuje čeština.",
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(180, 130, 40),
                AutoSize = false,
                Size = new Size(549, 20),
                Location = new Point(8, 24)
            };
            pnlWarn.Controls.Add(lWarnText);
            y += 55;

            // Game path
            var lPath = new Label
            {
                Text = "Složka s hrou (obsahuje Nioh3.exe):",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f),
                AutoSize = true,
                Location = new Point(20, y)
            };
            Controls.Add(lPath);
            y += 23;

            txtGamePath = new TextBox
            {
                Location = new Point(20, y),
                Size = new Size(460, 25),
                Font = new Font("Segoe UI", 9f),
                BackColor = Color.FromArgb(38, 35, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(txtGamePath);

            btnBrowse = new Button
            {
                Text = "...",
                Location = new Point(488, y - 1),
                Size = new Size(40, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(50, 45, 55),
                ForeColor = Color.White
            };
            btnBrowse.Click += BtnBrowse_Click;
            Controls.Add(btnBrowse);
            y += 35;

            btnInstall = new Button
            {
                Text = "INSTALOVAT ČEŠTINU",
                Location = new Point(20, y),
                Size = new Size(245, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(180, 140, 30),
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            btnInstall.Click += BtnInstall_Click;
            Controls.Add(btnInstall);

            btnUninstall = new Button
            {
                Text = "ODINSTALOVAT",
                Location = new Point(275, y),
                Size = new Size(245, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(50, 45, 55),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f)
            };
            btnUninstall.Click += BtnUninstall_Click;
            Controls.Add(btnUninstall);
            y += 52;

            progressBar = new ProgressBar
            {
                Location = new Point(20, y),
                Size = new Size(565, 20),
                Style = ProgressBarStyle.Continuous
            };
            Controls.Add(progressBar);
            y += 28;

            txtLog = new RichTextBox
            {
                Location = new Point(20, y),
                Size = new Size(565, 190),
                ReadOnly = true,
                BackColor = Color.FromArgb(12, 10, 16),
                ForeColor = Color.LightGray,
                Font = new Font("Consolas", 9f),
                BorderStyle = BorderStyle.None
            };
            Controls.Add(txtLog);
            y += 198;

            var lMotto = new Label
            {
                Text = "⚔ Cesta samurajů vede přes český překlad ⚔",
                ForeColor = Color.FromArgb(200, 160, 50),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, y)
            };
            Controls.Add(lMotto);

            var lFooter = new Label
            {
                Text = "v2.0 | by Eldetor | 2026",
                ForeColor = Color.FromArgb(70, 65, 60),
                Font = new Font("Segoe UI", 7.5f),
                AutoSize = true,
                Location = new Point(470, y + 2)
            };
            Controls.Add(lFooter);

            // Runs last so txtGamePath already exists when a detected path is written into it; if
            // no candidate matches, the box stays empty.
            AutoDetectGamePath();
        }

        /// <summary>
        /// Links the log to the long operations below; callers disable both buttons first because
        /// DoEvents also dispatches clicks while a job is still running.
        /// </summary>
        void Log(string msg, Color? color = null)
        {
            // Moving the caret to the end first makes SelectionColor apply only to the appended
            // line rather than recolouring earlier text.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionColor = color ?? Color.LightGray;
            txtLog.AppendText(msg + "\n");
            txtLog.ScrollToCaret();
            Application.DoEvents();
        }

        /// <summary>
        /// Takes the first candidate folder that passes ValidateGamePath, so the order of
        /// candidates decides which install wins when several copies exist.
        /// </summary>
        void AutoDetectGamePath()
        {
            string[] libPaths = GetSteamLibraryPaths();
            foreach (string libPath in libPaths)
            {
                string gamePath = Path.Combine(libPath, "steamapps", "common", SteamFolderName);
                if (ValidateGamePath(gamePath))
                {
                    txtGamePath.Text = gamePath;
                    return;
                }
            }

            // Fallback when the Steam lookup finds nothing: tries 4 drives × 3 folder layouts, 12
            // paths in all, from C with "Program Files (x86)\Steam" through F with "Steam".
            foreach (string drive in new[] { "C", "D", "E", "F" })
            foreach (string path in new[] { @"Program Files (x86)\Steam", "SteamLibrary", "Steam" })
            {
                string gamePath = drive + @":\" + path + @"\steamapps\common\" + SteamFolderName;
                if (ValidateGamePath(gamePath))
                {
                    txtGamePath.Text = gamePath;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns Steam's own install folder first, then every library folder listed in
        /// libraryfolders.vdf; any exception, such as a denied registry read, returns whatever was
        /// collected up to that point, possibly an empty array.
        /// </summary>
        string[] GetSteamLibraryPaths()
        {
            var result = new List<string>();
            try
            {
                // The WOW6432Node key is tried first and the plain key only when it is absent;
                // "using" disposes whichever key was opened.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")
                              ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam"))
                {
                    if (key != null)
                    {
                        string steamPath = key.GetValue("InstallPath") as string;
                        if (steamPath != null)
                        {
                            result.Add(steamPath);
                            string vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                            if (File.Exists(vdf))
                            {
                                string content = File.ReadAllText(vdf);
                                // Captures the quoted value after each "path" key; the file stores
                                // backslashes doubled, so a line like "path"  "D:\\SteamLibrary"
                                // yields D:\SteamLibrary after the replace below.
                                var matches = Regex.Matches(content, @"""path""\s+""([^""]+)""");
                                foreach (Match m in matches)
                                    result.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                            }
                        }
                    }
                }
            }
            catch { }
            return result.ToArray();
        }

        void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Vyber složku s hrou Nioh 3 (obsahuje Nioh3.exe)";
                if (fbd.ShowDialog() == DialogResult.OK)
                    txtGamePath.Text = fbd.SelectedPath;
            }
        }

        /// <summary>
        /// A path counts as valid only when it has an "archive" subfolder; nothing else under the
        /// folder is inspected here.
        /// </summary>
        bool ValidateGamePath(string gamePath)
        {
            if (!Directory.Exists(gamePath)) return false;
            return Directory.Exists(Path.Combine(gamePath, "archive"));
        }

        /// <summary>
        /// Tries the exact manifest name first, then the first name ending in "." plus the
        /// requested name, since embedded resource names usually carry a namespace or folder
        /// prefix. It returns null when nothing matches, and the caller must dispose the stream.
        /// </summary>
        Stream GetResource(Assembly assembly, string name)
        {
            var stream = assembly.GetManifestResourceStream(name);
            if (stream == null)
            {
                foreach (string n in assembly.GetManifestResourceNames())
                {
                    if (n == name || n.EndsWith("." + name))
                    { stream = assembly.GetManifestResourceStream(n); break; }
                }
            }
            return stream;
        }

        /// <summary>
        /// Opens the stream only to prove the resource exists and disposes it at once; the data is
        /// read later through ReadResource.
        /// </summary>
        bool HasResource(Assembly assembly, string name)
        {
            var s = GetResource(assembly, name);
            if (s != null) { s.Dispose(); return true; }
            return false;
        }

        /// <summary>
        /// Returns the whole resource as a byte array, or null when it is missing; Install treats
        /// null as a damaged installer for the text files.
        /// </summary>
        byte[] ReadResource(Assembly assembly, string name)
        {
            using (var stream = GetResource(assembly, name))
            {
                if (stream == null) return null;
                using (var ms = new MemoryStream()) { stream.CopyTo(ms); return ms.ToArray(); }
            }
        }

        /// <summary>
        /// On a bad path the error is appended without clearing the log; the log is cleared only
        /// once work actually starts. Any exception from Install is shown in the log, and both
        /// buttons are re-enabled either way.
        /// </summary>
        void BtnInstall_Click(object sender, EventArgs e)
        {
            string gamePath = txtGamePath.Text.Trim();
            if (!ValidateGamePath(gamePath))
            {
                Log("[CHYBA] Složka archive nenalezena!", Color.Red);
                Log("Zkontroluj cestu ke hře.", Color.Yellow);
                return;
            }

            txtLog.Clear();
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;

            try
            {
                // Install can stop partway. Files written before an exception stay written, and
                // their backups stay on disk for Uninstall.
                Install(gamePath);
            }
            catch (Exception ex)
            {
                Log("[CHYBA] " + ex.Message, Color.Red);
            }

            btnInstall.Enabled = true;
            btnUninstall.Enabled = true;
        }

        // ── INSTALACE ──────────────────────────────────────────────
        void Install(string gamePath)
        {
            Log("=== INSTALACE ČESKÉHO PŘEKLADU ===", Color.FromArgb(200, 160, 50));
            Log("");

            Assembly asm = Assembly.GetExecutingAssembly();
            string archiveDir = Path.Combine(gamePath, "archive");
            string packageDir = Path.Combine(gamePath, PackageSubPath);

            // Repeats the caller's check so Install also holds up if called with an unvalidated
            // path.
            if (!Directory.Exists(archiveDir))
            {
                Log("[CHYBA] Složka 'archive' nenalezena!", Color.Red);
                Log("Hra není správně nainstalována.", Color.Yellow);
                return;
            }

            // Fonts are attempted only when both resources exist, which sets the step count to 5,
            // or else 3. The progress bar then ranges to 50 or 30, in steps of 10.
            bool hasFonts = HasResource(asm, "font_patch.bin.gz.enc") && HasResource(asm, "repack_info.bin.enc");
            int totalSteps = hasFonts ? 5 : 3;
            Log(string.Format("[1/{0}] Načítám a dešifruju textová data...", totalSteps), Color.White);

            // Every text file is decrypted into memory before any game file is touched, so a
            // missing resource returns with the game folder unchanged.
            var decryptedFiles = new Dictionary<string, byte[]>();
            foreach (string pakFile in PakFiles)
            {
                byte[] encData = ReadResource(asm, pakFile + ".enc");
                if (encData == null)
                {
                    Log("[CHYBA] Embedded data nenalezena: " + pakFile, Color.Red);
                    Log("Instalátor je poškozený, stáhni ho znovu.", Color.Yellow);
                    return;
                }
                decryptedFiles[pakFile] = CryptoHelper.Decrypt(encData);
            }
            Log("  Dešifrováno: " + PakFiles.Length + " soubory", Color.FromArgb(200, 160, 50));

            progressBar.Maximum = totalSteps * 10;
            progressBar.Value = 10;

            // Backup & install text
            Log(string.Format("[2/{0}] Zálohuji originální textové soubory...", totalSteps), Color.White);
            int backed = 0;
            foreach (string pakFile in PakFiles)
            {
                string gameFile = Path.Combine(archiveDir, pakFile);
                string backupFile = gameFile + BackupSuffix;
                // A backup is made only when none exists, so reinstalling never overwrites the
                // untouched original with an already translated file; "backed" counts only backups
                // made in this run.
                if (File.Exists(gameFile) && !File.Exists(backupFile))
                { File.Copy(gameFile, backupFile); backed++; }
            }
            Log("  Zálohováno " + backed + " souborů", Color.Gray);

            progressBar.Value = 20;
            Log(string.Format("[3/{0}] Zapisuji české texty...", totalSteps), Color.White);
            // Every key is present here because the decrypt loop returns on the first missing
            // resource.
            foreach (string pakFile in PakFiles)
                if (decryptedFiles.ContainsKey(pakFile))
                    File.WriteAllBytes(Path.Combine(archiveDir, pakFile), decryptedFiles[pakFile]);
            Log("  Zapsáno: " + PakFiles.Length + " soubory", Color.FromArgb(200, 160, 50));

            progressBar.Value = 30;

            bool fontsInstalled = false;
            if (hasFonts)
            {
                // A missing package folder only logs a warning; fontsInstalled stays false and the
                // run still ends with the success banner.
                if (!Directory.Exists(packageDir))
                    Log("[VAROVÁNÍ] Složka 'package' nenalezena, fonty přeskočeny.", Color.Yellow);
                else
                {
                    Log(string.Format("[4/{0}] Dešifruju a dekomprimuji fontová data...", totalSteps), Color.White);
                    byte[] fontEnc = ReadResource(asm, "font_patch.bin.gz.enc");
                    byte[] repackEnc = ReadResource(asm, "repack_info.bin.enc");
                    byte[] fontGz = CryptoHelper.Decrypt(fontEnc);
                    // Dropping these references lets the encrypted and compressed buffers be
                    // collected before the much larger decompressed array is built.
                    fontEnc = null;
                    Log("  Dešifrováno, dekomprimuji...", Color.Gray);
                    byte[] fontPatchData = CryptoHelper.DecompressGZip(fontGz);
                    fontGz = null;
                    byte[] repackInfoData = CryptoHelper.Decrypt(repackEnc);
                    float fontDataMB = fontPatchData.Length / (1024.0f * 1024.0f);
                    Log(string.Format("  Fontová data: {0:F0} MB", fontDataMB), Color.FromArgb(200, 160, 50));
                    progressBar.Value = 40;

                    Log(string.Format("[5/{0}] Instaluji české fonty...", totalSteps), Color.White);
                    fontsInstalled = InstallFonts(packageDir, fontPatchData, repackInfoData);
                    progressBar.Value = 50;
                }
            }

            progressBar.Value = progressBar.Maximum;
            Log("", Color.White);
            Log("=== INSTALACE DOKONČENA ===", Color.Lime);
            Log("", Color.White);
            Log("Český překlad byl úspěšně nainstalován!", Color.White);
            if (fontsInstalled)
                Log("České fonty s diakritikou nainstalovány.", Color.White);
            Log("", Color.White);
            Log("⚠ Ve hře nastav jazyk na English.", Color.FromArgb(220, 160, 40));
        }

        // ========== Font installation ==========
        bool InstallFonts(string packageDir, byte[] fontPatchData, byte[] repackInfoData)
        {
            string currentFdata = Path.Combine(packageDir, FdataFileName);
            string originalFdata = currentFdata + ".original";
            string currentRdb = Path.Combine(packageDir, RdbFileName);
            string originalRdb = currentRdb + ".original";

            if (!File.Exists(currentFdata)) { Log("  [VAROVÁNÍ] 0x1de46c40.fdata nenalezen, fonty přeskočeny.", Color.Yellow); return false; }
            if (!File.Exists(currentRdb)) { Log("  [VAROVÁNÍ] root.rdb nenalezen, fonty přeskočeny.", Color.Yellow); return false; }

            // Repack info is an int32 count followed by that many 12-byte records of three uint32
            // fields. For example, a count of 2 needs 4 + 2 × 12 = 28 bytes, and record i starts
            // at byte 4 + 12i.
            int entryCount = BitConverter.ToInt32(repackInfoData, 0);
            uint[][] repackInfo = new uint[entryCount][];
            for (int i = 0; i < entryCount; i++)
            {
                uint oldOff = BitConverter.ToUInt32(repackInfoData, 4 + i * 12);
                uint oldSz = BitConverter.ToUInt32(repackInfoData, 4 + i * 12 + 4);
                uint newSz = BitConverter.ToUInt32(repackInfoData, 4 + i * 12 + 8);
                // As used below, the first field is matched against a block's resource id, the
                // second is an offset into fontPatchData, and the third is the size written into
                // the block.
                repackInfo[i] = new[] { oldOff, oldSz, newSz };
            }

            Log(string.Format("  Fontů k instalaci: {0}", entryCount), Color.Gray);

            // Backup originals
            if (!File.Exists(originalFdata))
            {
                Log("  Zálohuji 0x1de46c40.fdata (může trvat)...", Color.Gray);
                Application.DoEvents();
                File.Copy(currentFdata, originalFdata);
            }
            else Log("  Záloha 0x1de46c40.fdata již existuje", Color.Gray);

            if (!File.Exists(originalRdb))
            {
                File.Copy(currentRdb, originalRdb);
                Log("  Záloha root.rdb vytvořena", Color.Gray);
            }
            else Log("  Záloha root.rdb již existuje", Color.Gray);

            // Append font data to fdata
            long fOrigSize = new FileInfo(originalFdata).Length;
            long packAligned = fOrigSize;
            if (packAligned % 16 != 0) packAligned += 16 - (packAligned % 16);

            Log("  Připojuji fontová data...", Color.Gray);
            Application.DoEvents();

            // FileMode.Create truncates the live file, then writes the original bytes, zero
            // padding up to packAligned, and the patch blob, using 1 MiB buffers.
            using (var fos = new FileStream(currentFdata, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
            {
                using (var fin = new FileStream(originalFdata, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
                    fin.CopyTo(fos);

                long padBytes = packAligned - fOrigSize;
                if (padBytes > 0) fos.Write(new byte[padBytes], 0, (int)padBytes);
                fos.Write(fontPatchData, 0, fontPatchData.Length);
            }

            float newFdataMB = new FileInfo(currentFdata).Length / (1024.0f * 1024.0f);
            Log(string.Format("  {0}: {1:F0} MB", FdataFileName, newFdataMB), Color.Gray);

            // Maps each resource id to its absolute offset in the rebuilt file and its new size.
            // With packAligned 1008 and a relative offset of 64, the entry points to 1072. A
            // repeated id keeps the last record.
            var resMap = new Dictionary<uint, long[]>();
            for (int i = 0; i < repackInfo.Length; i++)
            {
                long newOffset = packAligned + repackInfo[i][1];
                resMap[repackInfo[i][0]] = new long[] { newOffset, repackInfo[i][2] };
            }

            // Patch RDB TKSH offsets
            Log("  Patchuji root.rdb...", Color.Gray);
            Application.DoEvents();

            // Reading from the .original copy means each install patches a clean index instead of
            // one already patched. The 32-byte header is copied unchanged.
            byte[] rdb = File.ReadAllBytes(originalRdb);
            using (var rdbOut = new MemoryStream())
            {
                rdbOut.Write(rdb, 0, 32);
                int pos = 32, patchedCount = 0;

                // Walks consecutive blocks, each needing at least 48 bytes. The walk stops at the
                // first position lacking the four expected signature bytes.
                while (pos + 48 <= rdb.Length)
                {
                    if (rdb[pos] != 0x49 || rdb[pos + 1] != 0x44 ||
                        rdb[pos + 2] != 0x52 || rdb[pos + 3] != 0x4B)
                        break;

                    ulong blockSize = BitConverter.ToUInt64(rdb, pos + 8);
                    uint tkshRes = BitConverter.ToUInt32(rdb, pos + 36);
                    uint tkshTag = BitConverter.ToUInt32(rdb, pos + 40);
                    // The stored block size is rounded up to a multiple of 4 to find the next
                    // block, so a size of 70 advances pos by 72.
                    int blockTotal = (int)blockSize;
                    if (blockTotal % 4 != 0) blockTotal += 4 - (blockTotal % 4);

                    if (resMap.ContainsKey(tkshRes) && tkshTag == TKID_G1N)
                    {
                        long newOffset = resMap[tkshRes][0];
                        uint newSize = (uint)resMap[tkshRes][1];
                        // Recovers the record's offset inside fontPatchData and copies the 8 bytes
                        // found 24 bytes into that entry into the same offset of the block.
                        int fdataPos = (int)(newOffset - packAligned);
                        ulong newTsh = BitConverter.ToUInt64(fontPatchData, fdataPos + 24);

                        // The copy throws if the block runs past the end of the file. The writes
                        // at offsets 58 to 65 need a block of at least 66 bytes. Any exception
                        // reaches the install handler's log.
                        var block = new byte[blockTotal];
                        Array.Copy(rdb, pos, block, 0, blockTotal);

                        Array.Copy(BitConverter.GetBytes(newTsh), 0, block, 24, 8);
                        uint flags = BitConverter.ToUInt32(block, 44);
                        // Clears only the bit 0x00100000 of the 32-bit value at offset 44 and
                        // keeps every other bit as it was.
                        Array.Copy(BitConverter.GetBytes(flags & 0xFFEFFFFF), 0, block, 44, 4);

                        // The absolute offset is stored as 32 bits; a rebuilt package larger than
                        // 4 GiB would have its offset truncated here.
                        Array.Copy(BitConverter.GetBytes((uint)newOffset), 0, block, 58, 4);
                        Array.Copy(BitConverter.GetBytes(newSize), 0, block, 62, 4);

                        rdbOut.Write(block, 0, block.Length);
                        patchedCount++;
                    }
                    else
                        rdbOut.Write(rdb, pos, blockTotal);

                    pos += blockTotal;
                }

                // Any bytes after the last recognized block, including a tail shorter than 48
                // bytes, are carried over unchanged.
                if (pos < rdb.Length)
                    rdbOut.Write(rdb, pos, rdb.Length - pos);

                // The index is written only after the package file is complete, and it replaces
                // root.rdb entirely.
                File.WriteAllBytes(currentRdb, rdbOut.ToArray());
                Log(string.Format("  {0} fontů aktualizováno v RDB", patchedCount), Color.FromArgb(200, 160, 50));
            }
            return true;
        }

        // ========== Odinstalace ==========
        void BtnUninstall_Click(object sender, EventArgs e)
        {
            string gamePath = txtGamePath.Text.Trim();
            if (!ValidateGamePath(gamePath))
            {
                Log("[CHYBA] Složka archive nenalezena!", Color.Red);
                return;
            }

            txtLog.Clear();
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;

            try
            {
                Uninstall(gamePath);
            }
            catch (Exception ex)
            {
                Log("[CHYBA] " + ex.Message, Color.Red);
            }

            btnInstall.Enabled = true;
            btnUninstall.Enabled = true;
        }

        /// <summary>
        /// Restores whatever backups exist. Text backups are deleted after being copied back, but
        /// the font .original files are kept, so a later install rebuilds from them again. With
        /// nothing backed up, it only advises a Steam file check.
        /// </summary>
        void Uninstall(string gamePath)
        {
            Log("=== ODINSTALACE ===", Color.FromArgb(200, 160, 50));
            Log("");

            string archiveDir = Path.Combine(gamePath, "archive");
            string packageDir = Path.Combine(gamePath, PackageSubPath);

            bool hasTextBackups = false;
            foreach (string pakFile in PakFiles)
                if (File.Exists(Path.Combine(archiveDir, pakFile + BackupSuffix)))
                { hasTextBackups = true; break; }

            bool hasFdataBackup = File.Exists(Path.Combine(packageDir, FdataFileName + ".original"));
            bool hasRdbBackup = File.Exists(Path.Combine(packageDir, RdbFileName + ".original"));

            if (!hasTextBackups && !hasFdataBackup && !hasRdbBackup)
            {
                Log("[INFO] Zálohy nenalezeny. Použij ověření souborů přes Steam.", Color.Yellow);
                return;
            }

            // One step per restored group, so the progress bar ranges to 10 or 20.
            int totalSteps = 0;
            if (hasTextBackups) totalSteps++;
            if (hasFdataBackup || hasRdbBackup) totalSteps++;
            progressBar.Maximum = totalSteps * 10;
            progressBar.Value = 0;

            int step = 0;

            if (hasTextBackups)
            {
                step++;
                Log(string.Format("[{0}/{1}] Obnovuji textové soubory...", step, totalSteps), Color.White);
                bool restored = false;
                foreach (string pakFile in PakFiles)
                {
                    string gameFile = Path.Combine(archiveDir, pakFile);
                    string backupFile = gameFile + BackupSuffix;
                    // Each file is restored independently, so a partial set of text backups
                    // restores just those files.
                    if (File.Exists(backupFile))
                    { File.Copy(backupFile, gameFile, true); File.Delete(backupFile); restored = true; }
                }
                if (restored) Log("  Textové soubory obnoveny", Color.Gray);
                progressBar.Value = step * 10;
            }

            if (hasFdataBackup || hasRdbBackup)
            {
                step++;
                Log(string.Format("[{0}/{1}] Obnovuji fontové soubory...", step, totalSteps), Color.White);
                Application.DoEvents();
                if (hasFdataBackup)
                {
                    string currentFdata = Path.Combine(packageDir, FdataFileName);
                    string originalFdata = currentFdata + ".original";
                    Log("  Obnovuji 0x1de46c40.fdata (může trvat)...", Color.Gray);
                    Application.DoEvents();
                    File.Copy(originalFdata, currentFdata, true);
                    Log("  0x1de46c40.fdata obnoven", Color.Gray);
                }
                if (hasRdbBackup)
                {
                    string currentRdb = Path.Combine(packageDir, RdbFileName);
                    string originalRdb = currentRdb + ".original";
                    File.Copy(originalRdb, currentRdb, true);
                    Log("  root.rdb obnoven", Color.Gray);
                }
                progressBar.Value = step * 10;
            }

            progressBar.Value = progressBar.Maximum;
            Log("", Color.White);
            Log("=== ODINSTALACE DOKONČENA ===", Color.Lime);
            Log("Hra je zpět v originálním stavu.", Color.White);
        }
    }
}
