/*
 * Keeps the app's files under one root folder: the data file, the preferences file, the license
 * file, a version marker and pre-update snapshots. Data is checked by CheckBackup before it is
 * saved. Every write goes through AtomicWrite, which builds a temp file and swaps it in, keeping a
 * ".bak" copy that the loaders fall back to when the main file fails to read. Preferences are read
 * from disk again on every call and rewritten whole on every change. EnsureStartupSnapshot
 * compares the stored version with the running one and calls CreateUpdateSnapshot when they
 * differ.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace TaltaTra {
internal sealed class DesktopStorage {
internal const string RegistryPath = @"Software\DaldaVik\TaltaTraStudio";
internal readonly string Root;
/// <summary>
/// When true, Language and SetLanguage skip the current-user registry and rely only on preferences
/// and the ini file.
/// </summary>
internal bool Isolated;
internal DesktopStorage(string root){ Root = root; Directory.CreateDirectory(root); }
internal string DataPath { get { return Path.Combine(Root, "Reisedaten.json"); } }
internal string LicensePath { get { return Path.Combine(Root, "Lizenz.ttlicense"); } }
internal string PreferencesPath { get { return Path.Combine(Root, "Einstellungen.json"); } }
/// <summary>
/// Opens the 64-bit registry view so a 32-bit process reads the same MachineGuid; a missing key
/// passes null on to LicenseCore.
/// </summary>
internal static string DeviceCode(){
 using(RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), key=root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) return LicenseCore.DeviceCodeFromIdentity(key==null?null:key.GetValue("MachineGuid") as string);
}
/// <summary>
/// The size is checked from file metadata before reading, and the strict UTF-8 decoder throws on
/// invalid byte sequences instead of replacing them.
/// </summary>
internal static string ReadText(string path, int maxBytes){ FileInfo i=new FileInfo(path); if(i.Length>maxBytes) throw new InvalidDataException("Die ausgewählte Datei ist zu gross."); return File.ReadAllText(path, new UTF8Encoding(false,true)); }
internal static Dictionary<string,object> CheckBackup(object value){
 // Round-trips the value through JSON so the size limit (8,000,000 bytes) and the shape check
 // apply to exactly what will be written. It needs a "state" object holding a "persons" list, and
 // returns the reparsed copy rather than the original value.
 string raw=Json.Stringify(value); if(Encoding.UTF8.GetByteCount(raw)>8000000) throw new InvalidDataException("Die Sicherung ist zu gross (maximal 8 MB)."); Dictionary<string,object> root=Json.ParseObject(raw,8000000); object state; if(!root.TryGetValue("state", out state)||!(state is Dictionary<string,object>)) throw new InvalidDataException("Keine TaltaTra-Sicherung."); object persons; Dictionary<string,object> local=(Dictionary<string,object>)state; if(!local.TryGetValue("persons", out persons)||!(persons is List<object>)) throw new InvalidDataException("Ungültige Reisedaten."); return root;
}
internal object LoadBackup(){
 // Returns null when no data file exists. If reading or parsing fails, the ".bak" left by
 // AtomicWrite is loaded and the user is told. A failure there propagates as it is, while a
 // missing ".bak" wraps the first error's message.
 if(!File.Exists(DataPath))return null; try{ return Json.ParseObject(ReadText(DataPath,8000000),8000000);}catch(System.Exception e){ string recovery=DataPath+".bak"; if(File.Exists(recovery)){ object recovered=Json.ParseObject(ReadText(recovery,8000000),8000000); System.Windows.Forms.MessageBox.Show(UiText.T("storage.recoveryLoaded"), UiText.T("storage.recoveryTitle")); return recovered;} throw new InvalidDataException(UiText.T("storage.loadFailed", DataPath, UiText.T(e.Message)));}
}
internal void SaveBackup(object value){ AtomicWrite(DataPath, Json.Stringify(CheckBackup(value)), true); }
internal Dictionary<string,object> Preferences(){
 // A missing file gives an empty dictionary. A corrupt one falls back to its ".bak" copy, and
 // otherwise throws with the cause attached.
 if(!File.Exists(PreferencesPath))return new Dictionary<string,object>(); try{ return Json.ParseObject(ReadText(PreferencesPath,16384),16384);}catch(System.Exception e){ if(File.Exists(PreferencesPath+".bak")) return Json.ParseObject(ReadText(PreferencesPath+".bak",16384),16384); throw new InvalidDataException(UiText.T("app.preferencesCorrupt"),e);}
}
internal string OneDrivePath(){ object value; return Preferences().TryGetValue("oneDrivePath", out value) ? value as string : null; }
/// <summary>
/// Read-modify-write of the whole preferences file, so other keys are kept.
/// </summary>
internal void SetOneDrivePath(string path){ Dictionary<string,object> p=Preferences(); p["oneDrivePath"]=path; AtomicWrite(PreferencesPath, Json.Stringify(p), true); }
/// <summary>
/// A linked folder reports only its last path segment as the name.
/// </summary>
internal object OneDriveStatus(){ string p=OneDrivePath(); return new Dictionary<string,object>{{"linked", !string.IsNullOrEmpty(p)},{"name", string.IsNullOrEmpty(p)?"":Path.GetFileName(p)}}; }
internal static void AtomicWrite(string path, string text, bool recovery){
 // The temp file sits in the target's own folder so the swap below stays within one volume. Its
 // random name together with CreateNew means an existing file is never overwritten.
 string full=Path.GetFullPath(path), folder=Path.GetDirectoryName(full); Directory.CreateDirectory(folder); string temp=Path.Combine(folder, ".taltatra-"+System.Guid.NewGuid().ToString("N")+".tmp");
 // Flush(true) pushes the bytes to disk before the swap. File.Replace then moves the old content
 // to ".bak" when recovery is set, and the first write simply moves the file into place.
 try{ byte[] bytes=new UTF8Encoding(false).GetBytes(text); using(FileStream stream=new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)){ stream.Write(bytes,0,bytes.Length); stream.Flush(true);} if(File.Exists(full)) File.Replace(temp, full, recovery?full+".bak":null); else File.Move(temp, full);}
 finally{ if(File.Exists(temp)) File.Delete(temp); }
}
internal void SavePreference(string key, object value){ Dictionary<string,object> p=Preferences(); p[key]=value; AtomicWrite(PreferencesPath, Json.Stringify(p), true); }
/// <summary>
/// Values that are not strings count as absent and yield the fallback.
/// </summary>
internal string Preference(string key, string fallback){ object value; return Preferences().TryGetValue(key, out value) && value is string ? (string)value : fallback; }
internal string Language(){
 string value=null;
 if(!Isolated) using(RegistryKey key=Registry.CurrentUser.OpenSubKey(RegistryPath)) if(key!=null) value=key.GetValue("Language") as string;
 if(string.IsNullOrEmpty(value)) value=Preference("language", null);
 // Matching is case-insensitive, and Substring(9) drops the "language=" prefix. If several lines
 // match, the last one wins.
 if(string.IsNullOrEmpty(value)){ string path=Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Language.ini"); if(File.Exists(path)) foreach(string line in File.ReadAllLines(path)) if(line.StartsWith("language=", System.StringComparison.OrdinalIgnoreCase)) value=line.Substring(9).Trim(); }
 return UiText.NormalizeLanguage(value);
}
/// <summary>
/// The preference is saved first. InstallerLanguage is then set to 1033 for en, 1036 for fr, 1040
/// for it, and 1031 for anything else.
/// </summary>
internal void SetLanguage(string language){ string normalized=UiText.NormalizeLanguage(language); SavePreference("language", normalized); if(!Isolated) using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RegistryPath)){key.SetValue("Language", normalized); key.SetValue("InstallerLanguage", normalized=="en"?1033:normalized=="fr"?1036:normalized=="it"?1040:1031, RegistryValueKind.DWord);} }
/// <summary>
/// Any value other than "auto" or "manual", including a missing one, becomes "notify".
/// </summary>
internal string UpdateMode(){ string mode=Preference("updateMode","notify"); return mode=="auto"||mode=="manual"?mode:"notify"; }
/// <summary>
/// A stored preference wins even if it is empty. Next comes ProductConfig.json beside the
/// executable, and "" when neither gives a string.
/// </summary>
internal string UpdateFeed(){ string value=Preference("updateFeedUrl", null); if(value!=null) return value; string path=Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ProductConfig.json"); if(File.Exists(path)){ Dictionary<string,object> config=Json.ParseObject(ReadText(path,16384),16384); object feed; if(config.TryGetValue("updateFeedUrl", out feed) && feed is string) return (string)feed; } return ""; }
internal string UpdatesRoot { get { return Path.Combine(Root, "Updates"); } }
internal string CreateUpdateSnapshot(string targetVersion){
 // The GUID suffix keeps two snapshots taken in the same second apart.
 string folder=Path.Combine(UpdatesRoot, "Backups", "before-"+targetVersion+"-"+System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+System.Guid.NewGuid().ToString("N"));
 Directory.CreateDirectory(folder);
 Dictionary<string,object> checksums=new Dictionary<string,object>();
 // Files missing from the root are skipped, so the manifest lists only those copied.
 string[] names={"Reisedaten.json","Reisedaten.json.bak","Einstellungen.json","Einstellungen.json.bak","Lizenz.ttlicense","app-password.json","last-version.json"};
 foreach(string name in names){
   string source=Path.Combine(Root,name);
   if(!File.Exists(source))continue;
   // Links are refused so the snapshot holds real file content.
   if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0) throw new IOException("Snapshot source is a file-system link.");
   string target=Path.Combine(folder,name); File.Copy(source,target,false);
   // Both the source and the copy are hashed, and any mismatch aborts the whole snapshot.
   string hash=HashFile(source), check=HashFile(target); if(hash!=check) throw new IOException("Snapshot verification failed."); checksums[name]=check;
 }
 string manifestPath=Path.Combine(folder,"snapshot.json");
 Dictionary<string,object> manifest=new Dictionary<string,object>(); manifest.Add("createdUtc", System.DateTime.UtcNow.ToString("o")); manifest.Add("targetVersion", targetVersion); manifest.Add("files", checksums);
 // The folder is new, so no ".bak" is needed for the manifest.
 AtomicWrite(manifestPath, Json.Stringify(manifest), false);
 return folder;
}
internal void EnsureStartupSnapshot(string version){
 string marker=Path.Combine(Root,"last-version.json"); string previous="";
 // A non-string version leaves previous null, which never equals version, so a snapshot follows.
 if(File.Exists(marker)){ Dictionary<string,object> old=Json.ParseObject(ReadText(marker,4096),4096); object value; if(old.TryGetValue("version", out value)) previous=value as string; }
 if(previous==version)return;
 // The snapshot runs before the marker is rewritten, so it still captures the previous marker. The
 // marker is updated even when no data file exists.
 if(File.Exists(DataPath)) CreateUpdateSnapshot(version);
 Dictionary<string,object> next=new Dictionary<string,object>(); next.Add("version",version); next.Add("firstStartedUtc",System.DateTime.UtcNow.ToString("o")); AtomicWrite(marker,Json.Stringify(next),true);
}
/// <summary>
/// Gives 64 uppercase hex characters once BitConverter's hyphens are removed.
/// </summary>
internal static string HashFile(string path){ using(FileStream stream=File.OpenRead(path))using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create()) return System.BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""); }
/// <summary>
/// Each call overwrites the previous log. Failures are swallowed so that logging cannot replace the
/// error being reported.
/// </summary>
internal void LogError(string area, System.Exception error){ try{ string path=Path.Combine(Root,"last-error.txt"); AtomicWrite(path, System.DateTime.UtcNow.ToString("o")+"\r\n"+area+"\r\n"+error.ToString(), false); }catch{} }
}
internal static class NativeText {
/// <summary>
/// Any language other than en, fr or it returns the first (de) argument.
/// </summary>
internal static string S(string de,string en,string fr,string it){ return UiText.Language=="en"?en:UiText.Language=="fr"?fr:UiText.Language=="it"?it:de; }
/// <summary>
/// Points the user to the file that LogError writes in the data root.
/// </summary>
internal static string Error{get{return S("Der Vorgang konnte nicht abgeschlossen werden. Bitte prüfe die Datei oder Updateadresse. Details stehen unter last-error.txt im Datenordner.","The operation could not be completed. Check the file or update address. Details are saved in last-error.txt in your data folder.","L’opération n’a pas pu être terminée. Vérifiez le fichier ou l’adresse de mise à jour. Les détails figurent dans last-error.txt dans le dossier des données.","Impossibile completare l’operazione. Controlla il file o l’indirizzo degli aggiornamenti. I dettagli sono in last-error.txt nella cartella dei dati.");}}
}
}
