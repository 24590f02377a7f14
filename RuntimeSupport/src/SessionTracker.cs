/*
 * Records each game session as a small JSON file under a per-user folder. Each file is named from
 * a hash of the game folder and the process start ticks. Launch extracts an embedded watcher
 * executable and starts it with the game's pid, start ticks and Base64 folder. Main decodes these
 * arguments for Watch, which polls the process every five seconds, saves counts of unresponsive
 * samples, and writes the exit code when the process ends. End writes an exit record from outside
 * the watcher, Read returns the newest record for a folder, and Save replaces files through a
 * temporary copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
public static class SessionTracker {
    public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WelbeLor","CSO","session-diagnostics"); } }
    /// <summary>
    /// Trimming a trailing backslash and uppercasing mean "C:\Game\" and "c:\game" produce the same
    /// key.
    /// </summary>
    private static string Key(string folder){using(SHA256 hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(folder).TrimEnd('\\').ToUpperInvariant()))).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Ticks are zero-padded to 19 digits so that sorting names, as Read does, sorts by start time.
    /// </summary>
    private static string FileName(string folder,long ticks){return Path.Combine(Root,Key(folder)+"-"+ticks.ToString("D19")+".json");}
    public static void Save(string path,Dictionary<string,object> record) {
        Directory.CreateDirectory(Root);
        string json=new JavaScriptSerializer().Serialize(record);
        // The temporary file sits next to the target, so Replace or Move stays on the same volume.
        string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        File.WriteAllText(temporary,json,Encoding.UTF8);
        // The finally block deletes the temporary file only when Replace or Move left it behind.
        try{if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);}finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    /// <summary>
    /// Keeps at most the newest 100 JSON files in Root across all folders, drops any file older
    /// than 14 days, and ignores errors.
    /// </summary>
    public static void Prune() { try{var files=new DirectoryInfo(Root).GetFiles("*.json").OrderByDescending(f=>f.LastWriteTimeUtc).ToArray();for(int i=0;i<files.Length;i++) if(i>=100||files[i].LastWriteTimeUtc<DateTime.UtcNow.AddDays(-14))files[i].Delete();}catch{} }
    public static Dictionary<string,object> Read(string folder) {
        // Returns null when no file exists, the file is over 4096 bytes, any key is outside the
        // allowed set, or anything throws.
        try{string[] allowed=new[]{"state","startedAt","updatedAt","endedAt","exitCode","unresponsiveSamples"};string prefix=Key(folder)+"-";var file=new DirectoryInfo(Root).GetFiles(prefix+"*.json").OrderByDescending(f=>f.Name).FirstOrDefault();if(file==null||file.Length>4096)return null;var record=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(file.FullName));if(record.Keys.Any(k=>!allowed.Contains(k)))return null;return record;}catch{return null;}
    }
    /// <summary>
    /// With no saved record, a minimal one is built from the ticks; the exit code is shown as
    /// unsigned hex, so -1 becomes 0xFFFFFFFF.
    /// </summary>
    public static void End(string folder,long ticks,int code) { try{string path=FileName(folder,ticks);Dictionary<string,object> record=File.Exists(path)?new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path)):new Dictionary<string,object>{{"startedAt",new DateTime(ticks,DateTimeKind.Utc).ToString("o")},{"unresponsiveSamples",0}};record["state"]="exited";record["endedAt"]=DateTime.UtcNow.ToString("o");record["updatedAt"]=record["endedAt"];record["exitCode"]="0x"+((uint)code).ToString("X8");Save(path,record);}catch{} }
    public static void Watch(int pid, long ticks, string folder) {
        string path = FileName(folder, ticks);
        Dictionary<string, object> record = new Dictionary<string, object> {
            { "state", "running" }, { "startedAt", new DateTime(ticks, DateTimeKind.Utc).ToString("o") }, { "updatedAt", DateTime.UtcNow.ToString("o") }, { "unresponsiveSamples", 0 }
        };
        try {
            using (Process process=Process.GetProcessById(pid)){
                // A pid may have been reused by another process, so a start-time mismatch returns
                // without writing anything.
                if(process.StartTime.ToUniversalTime().Ticks!=ticks)return;
                // Reading Handle opens the process handle while the process is still running,
                // before ExitCode is read after the loop.
                IntPtr handle=process.Handle;Save(path,record);Prune();
                int unresponsive=0,iterations=0;
                // Saves every 12th five-second poll, about once a minute, and on every poll once
                // any unresponsive sample has been seen.
                while (!process.WaitForExit(5000)) {
                    process.Refresh();
                    // A sample counts only when the process has a main window that is not
                    // responding; the count is capped at 1,000,000.
                    if(process.MainWindowHandle!=IntPtr.Zero&&!process.Responding)unresponsive=Math.Min(1000000,unresponsive+1);
                    record["unresponsiveSamples"]=unresponsive;
                    record["updatedAt"]=DateTime.UtcNow.ToString("o");
                    if (++iterations % 12 == 0 || unresponsive>0) Save(path, record);
                }
                record["state"] = "exited"; record["endedAt"] = DateTime.UtcNow.ToString("o"); record["updatedAt"] = record["endedAt"]; record["exitCode"] = "0x" + ((uint)process.ExitCode).ToString("X8"); Save(path, record);
            }
        } catch { record["state"] = "unavailable"; record["updatedAt"] = DateTime.UtcNow.ToString("o"); try { Save(path, record); } catch {} }
    }
    /// <summary>
    /// SessionWatcher.exe's entry: the arguments are those Launch passes, pid, start ticks and the
    /// Base64 UTF-8 folder.
    /// </summary>
    public static void Main(string[] args){Watch(int.Parse(args[0]),long.Parse(args[1]),Encoding.UTF8.GetString(Convert.FromBase64String(args[2])));}
    public static void Launch(Process game,string folder){
        Assembly self=Assembly.GetExecutingAssembly();byte[] data;
        using(Stream stream=self.GetManifestResourceStream("SessionWatcher.exe")){if(stream==null)throw new IOException("Watcher missing");using(MemoryStream copy=new MemoryStream()){stream.CopyTo(copy);data=copy.ToArray();}}
        string hash;using(SHA256 sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(data)).Replace("-","");
        string directory=Path.Combine(Root,"watcher",hash);Directory.CreateDirectory(directory);string watcher=Path.Combine(directory,"SessionWatcher.exe");
        if(!File.Exists(watcher))File.WriteAllBytes(watcher,data);
        // An existing watcher file is not rewritten, so the file on disk is hashed again and must
        // match the embedded bytes.
        using(SHA256 sha=SHA256.Create())using(FileStream file=File.OpenRead(watcher))if(BitConverter.ToString(sha.ComputeHash(file)).Replace("-","")!=hash)throw new IOException("Watcher hash mismatch");
        // The watcher's Process object is disposed at once; the watcher keeps running on its own.
        using(Process.Start(new ProcessStartInfo(watcher,game.Id+" "+game.StartTime.ToUniversalTime().Ticks+" "+Convert.ToBase64String(Encoding.UTF8.GetBytes(folder))){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=directory})){}
    }
}
