// Stand-in for the outside ZipStorer class that Zip.unzip calls: only those members, handing the work on to the framework's ZipArchive.
using System.Collections.Generic;

namespace System.IO.Compression {
  class ZipStorer {
    public class Entry {
      public string FilenameInZip;
      public ZipArchiveEntry archiveEntry;
    }

    /// <summary>
    /// Returns nothing here, unlike ZipStorer, whose ExtractFile reports success as a bool.
    /// </summary>
    private ZipArchive archive;

    public static ZipStorer Open(string path, FileAccess access){
      ZipStorer zipStorer = new ZipStorer();
      zipStorer.archive = new ZipArchive(File.Open(path, FileMode.Open, access), ZipArchiveMode.Read);
      return zipStorer;
    }

    public List<Entry> ReadCentralDir(){
      List<Entry> entries = new List<Entry>();
      foreach (ZipArchiveEntry archiveEntry in archive.Entries)
        entries.Add(new Entry { FilenameInZip = archiveEntry.FullName, archiveEntry = archiveEntry });
      return entries;
    }

    public void ExtractFile(Entry entry, string path){
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      if(entry.FilenameInZip.EndsWith("/")) return;
      using (Stream stream = entry.archiveEntry.Open())
      using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
        stream.CopyTo(fileStream);
    }

    public void Close(){
      archive.Dispose();
    }
  }
}
