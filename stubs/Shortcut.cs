// Stand-in for the Windows shortcut tool Shortcut.exe: takes /f:FILE /a:c /t:TARGET and creates FILE holding TARGET.
using System.IO;

class Shortcut {
  static void Main(string[] args){
    string file = null, target = null;
    foreach (string arg in args){
      if(arg.StartsWith("/f:")) file = arg.Substring(3).Replace('\\', Path.DirectorySeparatorChar);
      if(arg.StartsWith("/t:")) target = arg.Substring(3);
    }
    File.WriteAllText(file, target);
  }
}
