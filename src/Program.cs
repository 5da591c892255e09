/*
 * A Windows Forms installer that refuses to run while any javaw process is active, asks for a
 * target folder, then downloads zip archives from Program.site, extracts them there, and registers
 * file associations and a desktop shortcut for the current user. Control runs from Main through
 * MainClass into MyForm, whose OK click runs step1 to step4 in order on the UI thread. Each step
 * fetches through Download.file, which blocks on the async download, and passes the archive to
 * Zip.unzip, which extracts it and then deletes it. The static MainClass.msgs must be set before
 * MyForm is built, and any failure ends the process through Environment.Exit.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using Microsoft.Win32;

using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Globalization;
using System.Drawing.Drawing2D;

class Program
{
  public static string JRE = "JRE-23.0.1";
  /// <summary>
  /// Every URL is built as this prefix plus a relative path, so the value must end with a slash.
  /// </summary>
  public static string site = Environment.GetEnvironmentVariable("DOWNLOAD_SITE") ?? "https://downloads.example/";
  static void Main(string[] args)
  {
    new MainClass();
  }
}

class MainClass {
  public static Messages msgs;
  public MyForm myForm;
  public MainClass(){
    Process[] p = Process.GetProcessesByName("javaw");
    // This must stay before new MyForm, because MyForm's field initializer copies MainClass.msgs
    // and would otherwise get null.
    msgs = new Messages();
    // Any process named javaw blocks the install, whatever program it belongs to, and the form is
    // never shown.
    if(p != null && p.Length > 0){
      MessageBox.Show(msgs.stopTRAD, msgs.errorTitle + ":main", MessageBoxButtons.OK);
    }else{
      myForm = new MyForm(msgs.title);
      string exe = Assembly.GetExecutingAssembly().Location;
      myForm.Icon = Icon.ExtractAssociatedIcon(exe);
      Application.Run(myForm);
    }
  }
}

/// <summary>
/// English texts are the defaults and are replaced only when the UI culture name is exactly
/// "ja-JP".
/// </summary>
class Messages {
  public string stopTRAD = "Stop running TRAD (javaw)";
  public string errorTitle = "Error";
  public string title = "TRAD Install/Update";
  public string installDir = "Install Directory";
  public string downloading = "Installing:  ";
  public string failed = "Failed to get ";
  public string finish = "Successfully installed";
  public string admin = "Invoke installer as an administrator by right click of the file";

  public Messages(){
    string lang = CultureInfo.CurrentUICulture.Name;
    if(lang == "ja-JP"){
      stopTRAD = "まず TRAD (javaw)を停止";
      errorTitle = "エラー";
      title = "TRAD のインストール/アップデート";
      installDir = "インストール先";
      downloading = "インストール中:  ";
      failed = "取得できません:  ";
      finish = "完了";
      admin = "インストールファイルを右クリックし「管理者として実行」を選んで実行してください";
    }
  }
}

public class MyForm : Form {
  /// <summary>
  /// The controls are static, so they are shared by every MyForm instance.
  /// </summary>
  public static ComboBox comboBox = new ComboBox();
  public static Button button = new Button();
  public static Label label = new Label();
  public static Label label2 = new Label();
  private Messages msgs = MainClass.msgs;
  public string destinationDir = ".\\xxx\\";

  public MyForm(string title){
    Text = title;
    MinimizeBox = false;
    MaximizeBox = false;
    BackColor = Color.FromArgb(254, 254, 255);
    Size = new Size(330, 200);
    step0();
  }

  private void Button_Clicked(object sender, EventArgs e){
    // An empty choice ignores the click and leaves the controls enabled for another try.
    if( comboBox.Text == "" ) return;
    destinationDir = comboBox.Text;
    if(!destinationDir.EndsWith("\\")) destinationDir += "\\";
    destinationDir = Path.GetFullPath(destinationDir);
    button.Enabled = false;
    comboBox.Enabled = false;
    // The font and JRE archives are skipped when their folders already exist, while step3 and
    // step4 run on every install.
    if(!Directory.Exists(destinationDir + "fixed-width-font")) step1();
    if(!Directory.Exists(destinationDir + Program.JRE)) step2();
    step3();
    step4();
    label2.Text = msgs.finish;
    Controls.Add(label2);
    // DoEvents paints the finish text before the thread sleeps 1.5 seconds and the application
    // exits.
    Application.DoEvents();
    System.Threading.Thread.Sleep(1500);
    Application.Exit();
  }

  public void step0(){
    label.Text = msgs.installDir;
    label.Location = new Point(30, 10);
    label.Height = 15;
    Controls.Add(label);

    comboBox.Location = new Point(30, 30);
    comboBox.Size = new Size(200, 30);
    string userProfilePath = System.Environment.GetEnvironmentVariable("USERPROFILE");
    // If USERPROFILE or ProgramFiles is unset, the null concatenates as empty and the item becomes
    // "\\TRAD.public".
    comboBox.Items.Add(userProfilePath + "\\TRAD.public");
    string programFilesPath = System.Environment.GetEnvironmentVariable("ProgramFiles");
    comboBox.Items.Add(programFilesPath + "\\TRAD.public");
    comboBox.SelectedIndex = 0;
    Controls.Add(comboBox);

    button.Text = "OK";
    button.Location = new Point(240, 20);
    button.Size = new Size(40, 30);
    button.Click += new EventHandler(this.Button_Clicked);
    Controls.Add(button);
    Application.DoEvents();
  }

  private void step1(){
    string url = Program.site + "TRAD/Download/fixed-width-font.zip";
    label2.Location = new Point(30, 80);
    label2.Size = new Size(250, 60);
    label2.Text = msgs.downloading + url;
    this.Controls.Add(label2);
    Application.DoEvents();
    string fileName = Path.GetFileName(url);
    string zipFile = Download.file(url, fileName, destinationDir, this);
    Zip.unzip(zipFile, destinationDir);
  }

  private void step2(){
    string url = Program.site + "TRAD/Download/Windows/" + Program.JRE + ".zip";
    label2.Location = new Point(30, 80);
    label2.Size = new Size(250, 60);
    label2.Text = msgs.downloading + url;
    this.Controls.Add(label2);
    Application.DoEvents();
    string fileName = Path.GetFileName(url);
    string zipFile = Download.file(url, fileName, destinationDir, this);
    Zip.unzip(zipFile, destinationDir);
  }

  private void step3(){
    string installer = Path.GetFileName(Application.ExecutablePath);
    // The archive name is the first 15 characters of the installer's own file name plus ".zip":
    // "TRAD-Installer-2.exe" gives "TRAD-Installer-.zip", and "Setup.exe" gives "Setup.exe.zip".
    string zip = installer.Substring(0, Math.Min(15, installer.Length)) + ".zip";
    string url = Program.site + "TRAD/Download/Windows/" + zip;

    label2.Location = new Point(30, 80);
    label2.Size = new Size(250, 60);
    label2.Text = msgs.downloading + url;
    this.Controls.Add(label2);
    Application.DoEvents();
    string fileName = Path.GetFileName(url);
    string zipFile = Download.file(url, fileName, destinationDir, this);
    Zip.unzip(zipFile, destinationDir);

    // attrib clears the hidden and archive attributes; any standard output it writes is treated as
    // an error, shown, and the process exits with code 1.
    string output = call("attrib.exe", " -h -a \"" + destinationDir + "conf\\.TRADhistory\"");
    if(output != ""){
      MessageBox.Show(output, msgs.errorTitle + ":step3", MessageBoxButtons.OK);
      Environment.Exit(1);
    }
  }

  private void step4(){
    string classes = "Software\\Classes\\";
    // All keys go under HKEY_CURRENT_USER\Software\Classes; the .dad and .TRAD extensions point to
    // types whose open command runs TRAD.exe with the file as %1.
    RegistryKey key = Registry.CurrentUser.CreateSubKey(classes + ".dad");
    key.SetValue("", "DandDInstance");
    key.Close();

    key = Registry.CurrentUser.CreateSubKey(classes + "DandDInstance\\DefaultIcon");
    key.SetValue("", destinationDir + "icons\\DandD.ico");
    key.Close();

    key = Registry.CurrentUser.CreateSubKey(classes + "DandDInstance\\shell\\open\\command");
    string command = "\"" + destinationDir + "TRAD.exe\" \"%1\"";
    key.SetValue("", command);
    key.Close();

    key = Registry.CurrentUser.CreateSubKey(classes + ".TRAD");
    key.SetValue("", "TRAD");
    key.Close();

    key = Registry.CurrentUser.CreateSubKey(classes + "TRAD\\DefaultIcon");
    key.SetValue("", destinationDir + "icons\\TRADfile.ico");
    key.Close();

    key = Registry.CurrentUser.CreateSubKey(classes + "TRAD\\shell\\open\\command");
    key.SetValue("", command);
    key.Close();

    key = Registry.CurrentUser.CreateSubKey(classes + "Applications\\TRAD.exe\\shell\\open\\command");
    key.SetValue("", command);
    key.Close();

    // Shortcut.exe is expected in destinationDir after the extractions; unlike in step3 its output
    // is ignored, and the file is deleted afterwards.
    string slnk = destinationDir + "Shortcut.exe";
    string userProfilePath = System.Environment.GetEnvironmentVariable("USERPROFILE");
    string arg = " /f:\"" + userProfilePath + "\\Desktop\\TRAD.lnk\" /a:c /t:\"" + destinationDir + "TRAD.exe\"";
    call(slnk, arg);
    File.Delete(slnk);
  }

  /// <summary>
  /// Standard output is read to the end before WaitForExit, so the child cannot stall on a full
  /// pipe; an exception from Process.Start is not caught here.
  /// </summary>
  public string call(string exeFile, string arguments) {
    ProcessStartInfo psInfo = new ProcessStartInfo();
    psInfo.FileName = exeFile;
    psInfo.Arguments = arguments;
    psInfo.UseShellExecute = false;
    psInfo.RedirectStandardOutput = true;
    Process process = Process.Start(psInfo);
    string result = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    process.Close();
    return result;
  }
}

public class Download {
  private static readonly HttpClient httpClient = new HttpClient();
  public static string file(string url, string fileName, string destinationDir, MyForm myForm) {
    Cursor current = Cursor.Current;
    Cursor.Current = Cursors.WaitCursor;
    // Blocking on Result from the UI thread works because DownloadAsync uses
    // ConfigureAwait(false), so its continuations do not wait for the blocked UI context.
    string zipFile = DownloadAsync(url, fileName, destinationDir, myForm).Result;
    Cursor.Current = current;
    return zipFile;
  }

  public static async Task<string> DownloadAsync(string url, string fileName, string directory, MyForm myForm)
  {
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

    try{
      // Creating and deleting a ".test" file probes write access; a failed probe or folder
      // creation shows the administrator message and exits, as for a Program Files target without
      // elevation.
      if(Directory.Exists(directory)){
        File.Create(directory + ".test").Close();
        File.Delete(directory + ".test");
      }else Directory.CreateDirectory(directory);
    }catch(Exception){
      MessageBox.Show(MainClass.msgs.admin);
      Environment.Exit(1);
    }

    string zipFile = directory + fileName;

    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(url)))
    using (HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
    {
      // Only status 200 is accepted; any other status shows the failed message with the URL and
      // exits, and exceptions from the request itself are not caught.
      if (response.StatusCode == HttpStatusCode.OK)
        using (HttpContent content = response.Content)
        using (Stream stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
        using (FileStream fileStream = new FileStream(zipFile, FileMode.Create, FileAccess.Write, FileShare.None))
          stream.CopyTo(fileStream);
      else{
        Messages msgs = MainClass.msgs;
        MessageBox.Show(msgs.failed + url, msgs.errorTitle + ":Download", MessageBoxButtons.OK);
        Environment.Exit(1);
      }
    }
    return zipFile;
  }
}

class Zip {
  public static void unzip(string zipFile, string where) {
    var zipStorer = ZipStorer.Open(zipFile, FileAccess.Read);
    var entries = zipStorer.ReadCentralDir();
    foreach (var entry in entries) {
      // Entries named install.vbs or .DS_Store in any folder are skipped, as are entries whose
      // resolved path falls outside where.
      if(Path.GetFileName(entry.FilenameInZip) != "install.vbs" &&
        Path.GetFileName(entry.FilenameInZip) != ".DS_Store" &&
        isInside(where, entry.FilenameInZip))
        zipStorer.ExtractFile(entry, where + entry.FilenameInZip);
    }
    zipStorer.Close();
    // The archive is deleted after extraction, so only its extracted contents remain.
    File.Delete(zipFile);
  }

  private static bool isInside(string where, string name) {
    // Both paths are resolved in full and the base gets a trailing separator, so "C:\\T" does not
    // match "C:\\T2\\x"; with where "C:\\T\\", the name "..\\x" resolves to "C:\\x" and returns
    // false.
    string baseDir = Path.GetFullPath(where == "" ? "." : where);
    if(!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
    string target = Path.GetFullPath(where + name);
    return target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
  }
}
