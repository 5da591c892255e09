/*
 * Checks the installer from outside: message texts picked by UI culture, Zip.unzip filtering and
 * cleanup, and a full install driven through the window's static combo box and button. The install
 * test points USERPROFILE at a fresh temp folder, then reads back the files, desktop shortcut and
 * current-user registry keys the install leaves.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using Microsoft.Win32;
using Xunit;

public class MessagesTests {
  [Fact]
  public void TextsFollowTheUICulture(){
    // Saves the thread's UI culture so the finally block can restore it and later tests on this
    // thread see the original.
    CultureInfo culture = CultureInfo.CurrentUICulture;
    try{
      CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
      Assert.Equal("TRAD のインストール/アップデート", new Messages().title);
      // A culture other than Japanese is expected to give the English title.
      CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
      Assert.Equal("TRAD Install/Update", new Messages().title);
    }finally{
      CultureInfo.CurrentUICulture = culture;
    }
  }
}

public class ZipTests {
  [Fact]
  public void UnzipExtractsOnlyWhatBelongsInsideAndDeletesTheZip(){
    string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
    string where = dir + "target" + Path.DirectorySeparatorChar;
    Directory.CreateDirectory(where);
    string zipFile = dir + "test.zip";
    // Four entries: one ordinary file, an install.vbs, a .DS_Store, and one whose ../ would
    // resolve to dir, the parent of where; only the first should be extracted.
    using (ZipArchive archive = new ZipArchive(File.Create(zipFile), ZipArchiveMode.Create))
      foreach (string name in new[] { "sub/file.txt", "sub/install.vbs", ".DS_Store", "../outside.txt" })
        using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
          writer.Write(name);

    Zip.unzip(zipFile, where);

    Assert.Equal("sub/file.txt", File.ReadAllText(Path.Combine(where, "sub", "file.txt")));
    Assert.False(File.Exists(Path.Combine(where, "sub", "install.vbs")));
    Assert.False(File.Exists(where + ".DS_Store"));
    Assert.False(File.Exists(dir + "outside.txt"));
    Assert.False(File.Exists(zipFile));
  }
}

// Needs stubs/ on PATH and stubs/site.sh serving xunit.console.e at DOWNLOAD_SITE (see README.md).
public class InstallTests {
  [Fact]
  public void WindowInstallsIntoTheChosenFolder(){
    string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    Directory.CreateDirectory(Path.Combine(home, "Desktop"));
    // The window's first folder choice and the shortcut's Desktop both come from USERPROFILE here,
    // so a fresh temp folder keeps the run off the real profile.
    Environment.SetEnvironmentVariable("USERPROFILE", home);
    MainClass.msgs = new Messages();
    MyForm myForm = new MyForm(MainClass.msgs.title);
    myForm.Show();

    // the window's first state
    Assert.Equal(home + "\\TRAD.public", MyForm.comboBox.Items[0]);
    Assert.Equal(Environment.GetEnvironmentVariable("ProgramFiles") + "\\TRAD.public", MyForm.comboBox.Items[1]);
    Assert.Equal(0, MyForm.comboBox.SelectedIndex);

    // an empty folder text does nothing
    MyForm.comboBox.Text = "";
    MyForm.button.PerformClick();
    Assert.True(MyForm.button.Enabled);
    // Only the Desktop folder remains under home, so the click on an empty text created no install
    // folder.
    Assert.Equal(new[] { Path.Combine(home, "Desktop") }, Directory.GetFileSystemEntries(home));

    // an install into a folder that already has the font
    string dir = Path.Combine(home, "TRAD.public") + Path.DirectorySeparatorChar;
    // The font folder exists before the install; the assertion below expects it to hold nothing
    // afterwards.
    Directory.CreateDirectory(dir + "fixed-width-font");
    MyForm.comboBox.Text = home + "\\TRAD.public";
    MyForm.button.PerformClick();

    Assert.True(Directory.Exists(dir + Program.JRE));
    Assert.True(File.Exists(Path.Combine(dir, "conf", ".TRADhistory")));
    Assert.True(File.Exists(dir + "TRAD.exe"));
    Assert.Empty(Directory.GetFileSystemEntries(dir + "fixed-width-font"));
    Assert.False(File.Exists(dir + "install.vbs"));
    Assert.False(File.Exists(dir + ".DS_Store"));
    Assert.Empty(Directory.GetFiles(dir, "*.zip"));
    Assert.False(File.Exists(dir + "Shortcut.exe"));
    // The Shortcut stub on PATH writes the target path as the link file's text, so reading the
    // link gives that target.
    Assert.Equal(dir + "TRAD.exe", File.ReadAllText(Path.Combine(home, "Desktop", "TRAD.lnk")));
    Assert.Equal("DandDInstance", Registry.CurrentUser.OpenSubKey("Software\\Classes\\.dad").GetValue(""));
    // Each of the three class keys must open TRAD.exe in the install folder, with the opened file
    // passed as the quoted %1 argument.
    foreach (string type in new[] { "DandDInstance", "TRAD", "Applications\\TRAD.exe" })
      Assert.Equal("\"" + dir + "TRAD.exe\" \"%1\"",
        Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + type + "\\shell\\open\\command").GetValue(""));
  }
}
