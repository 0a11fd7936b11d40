/*
 * Tests the installer end to end inside a throwaway temp game folder. Packing runs through
 * Program's non-public Main with the --pack switch. Finding the game runs through the registry and
 * a library file, and install and uninstall run through button clicks on InstallerForm. Private
 * controls and Main are reached by reflection, and Console output is redirected to capture what
 * Main prints. Expected bytes come from the embedded encrypted resources, decrypted with
 * Program.Decrypt. Parallel runs are turned off because the tests share Console output,
 * payload.dat beside the assembly and one registry key.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Nioh3CZ;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own empty folder, which
/// Dispose deletes recursively.
/// </summary>
public class InstallerTests : IDisposable
{
    static readonly string[] PakFiles = { "archive_17.bin", "load_inf_17.bin" };
    /// <summary>
    /// The GUID in "N" format is 32 hex digits without hyphens, so concurrent or leftover runs
    /// never share a folder.
    /// </summary>
    readonly string game = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
    string Archive(string name) => Path.Combine(game, "archive", name);
    string Package(string name) => Path.Combine(game, "package", name);

    public InstallerTests() { Directory.CreateDirectory(game); }
    public void Dispose() { Directory.Delete(game, true); }

    /// <summary>
    /// GetField returns null for an unknown name, so a renamed control fails here with an exception
    /// rather than silently.
    /// </summary>
    static T Field<T>(InstallerForm form, string name) =>
        (T)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    /// <summary>
    /// Returns only the decrypted bytes, so ".gz.enc" resources still need DecompressGZip
    /// afterwards.
    /// </summary>
    static byte[] Resource(string name)
    {
        using (var s = typeof(Program).Assembly.GetManifestResourceStream("Nioh3CZ." + name))
        using (var ms = new MemoryStream()) { s.CopyTo(ms); return Program.Decrypt(ms.ToArray()); }
    }

    // Opens the window, types the game folder into it, clicks a button and returns the log.
    string Click(string button)
    {
        // Each call builds and disposes its own form, so two clicks mean two separate windows, as
        // two separate runs would.
        using (var form = new InstallerForm())
        {
            // The path is typed after the form is shown, so it replaces any path the constructor
            // found by itself.
            form.Show();
            Field<TextBox>(form, "txtGamePath").Text = game;
            Field<Button>(form, button).PerformClick();
            return Field<RichTextBox>(form, "txtLog").Text;
        }
    }

    static string Main(params string[] args)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        // The args array is wrapped in an object[] so that Invoke passes it as Main's single
        // string[] parameter.
        typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        return output.ToString();
    }

    [Fact]
    public void PackWritesEncryptedPayloadBesideExe()
    {
        File.WriteAllBytes(Path.Combine(game, "archive_17.bin"), new byte[] { 1, 2, 3 });
        File.WriteAllBytes(Path.Combine(game, "load_inf_17.bin"), new byte[] { 4, 5 });
        string payload = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "payload.dat");
        File.Delete(payload);

        // The payload is traced as an int32 file count (2), then for each file an int32 name
        // length, the UTF-8 name, an int32 data length and the data.
        Main("--pack", game);
        using (var r = new BinaryReader(new MemoryStream(Program.Decrypt(File.ReadAllBytes(payload)))))
        {
            Assert.Equal(2, r.ReadInt32());
            Assert.Equal("archive_17.bin", Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())));
            Assert.Equal(new byte[] { 1, 2, 3 }, r.ReadBytes(r.ReadInt32()));
            Assert.Equal("load_inf_17.bin", Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())));
            Assert.Equal(new byte[] { 4, 5 }, r.ReadBytes(r.ReadInt32()));
        }
        File.Delete(payload);

        // With one file missing, Main must report that path and leave no payload.dat behind.
        File.Delete(Path.Combine(game, "load_inf_17.bin"));
        Assert.Contains("Soubor nenalezen: " + Path.Combine(game, "load_inf_17.bin"), Main("--pack", game));
        Assert.False(File.Exists(payload));
    }

    [Fact]
    public void WindowFindsGameInSteamLibrary()
    {
        string steam = Path.Combine(game, "steam"), library = Path.Combine(game, "library");
        string gamePath = Path.Combine(library, "steamapps", "common", "Nioh3");
        Directory.CreateDirectory(Path.Combine(gamePath, "archive"));
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // The library file lists a single library whose steamapps/common folder holds the game
        // with an archive subfolder.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
        // Writing under HKLM needs an elevated process, and the finally block removes the key
        // again.
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Valve\Steam"))
            key.SetValue("InstallPath", steam);
        try
        {
            // The form is only constructed, never shown, so the path must be filled in by the
            // constructor.
            using (var form = new InstallerForm())
                Assert.Equal(gamePath, Field<TextBox>(form, "txtGamePath").Text);
        }
        finally { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Valve\Steam"); }
    }

    [Fact]
    public void InstallWritesTextOnceBackedUpAndWarnsWithoutPackage()
    {
        Directory.CreateDirectory(Path.Combine(game, "archive"));
        foreach (string pak in PakFiles) File.WriteAllText(Archive(pak), "original " + pak);

        // The second install must not back up the already patched files, so each .czbackup still
        // holds "original …".
        Click("btnInstall");
        string log = Click("btnInstall");

        Assert.Contains("[VAROVÁNÍ] Složka 'package' nenalezena", log);
        Assert.DoesNotContain("České fonty s diakritikou nainstalovány.", log);
        foreach (string pak in PakFiles)
        {
            Assert.Equal(Resource(pak + ".enc"), File.ReadAllBytes(Archive(pak)));
            Assert.Equal("original " + pak, File.ReadAllText(Archive(pak + ".czbackup")));
        }
    }

    [Fact]
    public void InstallWithoutArchiveFolderChangesNothing()
    {
        // Without an archive folder, the install stops before creating anything, so the game
        // folder stays empty.
        Assert.Contains("[CHYBA] Složka archive nenalezena!", Click("btnInstall"));
        Assert.Empty(Directory.GetFileSystemEntries(game));
    }

    /// <summary>
    /// For example, Block(k, 68) gives 68 bytes of 0xFF with "IDRK" at 0, the ulong 68 at 8, k at
    /// 36 and the fixed constant at 40.
    /// </summary>
    static byte[] Block(uint key, int size)
    {
        var block = Enumerable.Repeat((byte)0xFF, size).ToArray();
        Encoding.ASCII.GetBytes("IDRK").CopyTo(block, 0);
        BitConverter.GetBytes((ulong)size).CopyTo(block, 8);
        BitConverter.GetBytes(key).CopyTo(block, 36);
        BitConverter.GetBytes(0x786DCD84u).CopyTo(block, 40);
        return block;
    }

    // A game folder with both archives, a 20-byte fdata and a root.rdb whose first block matches
    // the placeholder repack entry; returns the repack entry's key, offset and size.
    uint[] MakeGame(out byte[] fdata, out byte[] rdb)
    {
        Directory.CreateDirectory(Path.Combine(game, "archive"));
        Directory.CreateDirectory(Path.Combine(game, "package"));
        foreach (string pak in PakFiles) File.WriteAllText(Archive(pak), "original " + pak);
        byte[] repack = Resource("repack_info.bin.enc");
        // The repack entry is read as three uints at offsets 4, 8 and 12, used below as key,
        // offset and size.
        uint[] entry = { BitConverter.ToUInt32(repack, 4), BitConverter.ToUInt32(repack, 8), BitConverter.ToUInt32(repack, 12) };
        fdata = Enumerable.Repeat((byte)0xAB, 20).ToArray();
        // Layout: 32 zero bytes, a 68-byte block at 32 with the entry key, a 48-byte block at 100
        // with key+1, then "tail" (152 bytes in all); only the first block matches.
        rdb = new byte[32].Concat(Block(entry[0], 68)).Concat(Block(entry[0] + 1, 48)).Concat(Encoding.ASCII.GetBytes("tail")).ToArray();
        File.WriteAllBytes(Package("0x1de46c40.fdata"), fdata);
        File.WriteAllBytes(Package("root.rdb"), rdb);
        return entry;
    }

    [Fact]
    public void InstallAppendsFontsAndPatchesMatchingRdbBlock()
    {
        uint[] entry = MakeGame(out byte[] fdata, out byte[] rdb);
        byte[] font = CryptoHelper.DecompressGZip(Resource("font_patch.bin.gz.enc"));

        Click("btnInstall");
        byte[] firstFdata = File.ReadAllBytes(Package("0x1de46c40.fdata")), firstRdb = File.ReadAllBytes(Package("root.rdb"));
        Assert.Contains("České fonty s diakritikou nainstalovány.", Click("btnInstall"));

        // Twelve zero bytes follow the 20 original bytes, so the font starts at offset 32.
        Assert.Equal(fdata.Concat(new byte[12]).Concat(font), firstFdata);
        byte[] expected = (byte[])rdb.Clone();
        // Only the first block changes: 8 font bytes at its offset 24, a uint at 44, 32+entry
        // offset at 58 and the entry size at 62; the second block and the tail stay byte-equal.
        Array.Copy(font, entry[1] + 24, expected, 32 + 24, 8);
        BitConverter.GetBytes(0xFFEFFFFFu).CopyTo(expected, 32 + 44);
        BitConverter.GetBytes(32 + entry[1]).CopyTo(expected, 32 + 58);
        BitConverter.GetBytes(entry[2]).CopyTo(expected, 32 + 62);
        Assert.Equal(expected, firstRdb);
        Assert.Equal(fdata, File.ReadAllBytes(Package("0x1de46c40.fdata.original")));
        Assert.Equal(rdb, File.ReadAllBytes(Package("root.rdb.original")));
        // The second install left both files exactly as the first install wrote them.
        Assert.Equal(firstFdata, File.ReadAllBytes(Package("0x1de46c40.fdata")));
        Assert.Equal(firstRdb, File.ReadAllBytes(Package("root.rdb")));
    }

    [Fact]
    public void UninstallRestoresTextAndFonts()
    {
        MakeGame(out byte[] fdata, out byte[] rdb);
        Click("btnInstall");

        // Uninstall brings back the text files and deletes their .czbackup copies, while the
        // .original font backups are kept.
        Click("btnUninstall");

        foreach (string pak in PakFiles)
        {
            Assert.Equal("original " + pak, File.ReadAllText(Archive(pak)));
            Assert.False(File.Exists(Archive(pak + ".czbackup")));
        }
        Assert.Equal(fdata, File.ReadAllBytes(Package("0x1de46c40.fdata")));
        Assert.Equal(rdb, File.ReadAllBytes(Package("root.rdb")));
        Assert.True(File.Exists(Package("0x1de46c40.fdata.original")) && File.Exists(Package("root.rdb.original")));
    }

    [Fact]
    public void UninstallWithoutBackupsChangesNothing()
    {
        Directory.CreateDirectory(Path.Combine(game, "archive"));
        File.WriteAllText(Archive("archive_17.bin"), "current");

        // With no backups, uninstall only logs an info message, and the folder still holds just
        // the one file.
        Assert.Contains("[INFO] Zálohy nenalezeny", Click("btnUninstall"));
        Assert.Equal("current", File.ReadAllText(Archive("archive_17.bin")));
        Assert.Equal(new[] { Archive("archive_17.bin") }, Directory.GetFiles(game, "*", SearchOption.AllDirectories));
    }
}
