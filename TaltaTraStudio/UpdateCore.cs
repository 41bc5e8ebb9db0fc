/*
 * Checks and produces signed update descriptions for installer files, and packs and unpacks
 * offline update archives. A publisher side builds a JSON payload from an installer's size and
 * SHA-256, signs the prefixed payload with an RSA key of at least 3072 bits, and wraps payload and
 * signature in Base64. It then verifies the result before returning it. A client side runs the
 * same VerifyManifest checks and re-hashes the installer against the signed size and hash before
 * trusting it. Offline packages are zip files holding exactly the manifest and the installer,
 * extracted into a fresh random folder that is removed again on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TaltaTra {
 public static class UpdateCore {
  /// <summary>
  /// No byte-order mark, and decoding throws on invalid byte sequences; the
  /// DecoderFallbackException handlers further down depend on that.
  /// </summary>
  private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
  /// <summary>
  /// A 40000-byte payload becomes 53336 Base64 characters, which fits under the 55000-character
  /// limit that VerifyManifest puts on the payload field.
  /// </summary>
  public const long MaxInstallerBytes=500*1024*1024; public const int MaxManifestBytes=64*1024; private const int MaxPayloadBytes=40000;
  private const string Domain="TaltaTraStudio-Update-v1\n"; private static readonly string[] Languages=new[]{"de","en","fr","it"};
  private static InvalidDataException Invalid(string message){return new InvalidDataException(message);}
  /// <summary>
  /// Signing and verifying both run over this prefix followed by the payload, so a signature made
  /// over the bare payload bytes does not verify here.
  /// </summary>
  private static byte[] SignedBytes(byte[] payload){byte[] prefix=Encoding.UTF8.GetBytes(Domain);byte[] result=new byte[prefix.Length+payload.Length];Buffer.BlockCopy(prefix,0,result,0,prefix.Length);Buffer.BlockCopy(payload,0,result,prefix.Length,payload.Length);return result;}
  /// <summary>
  /// Returns the string only if it is present, non-blank, within max characters and free of NUL,
  /// and free of CR or LF unless multiline; in every other case it throws naming the key.
  /// </summary>
  private static string Field(Dictionary<string,object> data,string key,int max,bool multiline){object v;string s;if(!data.TryGetValue(key,out v)||(s=v as string)==null||string.IsNullOrWhiteSpace(s)||s.Length>max||s.IndexOf('\0')>=0||(!multiline&&s.IndexOfAny(new[]{'\r','\n'})>=0))throw Invalid("Ungültiges Aktualisierungsfeld: "+key);return s;}
  /// <summary>
  /// Parsed JSON numbers are expected as double; the value must be whole and inside the bounds, so
  /// 3.0 passes and 3.5 or "3" fail.
  /// </summary>
  private static long Integer(Dictionary<string,object> data,string key,long minimum,long maximum){object v;if(!data.TryGetValue(key,out v)||!(v is double)||(double)v<minimum||(double)v>maximum||(double)v!=Math.Floor((double)v))throw Invalid("Ungültige Aktualisierungszahl: "+key);return (long)(double)v;}
  /// <summary>
  /// Rejects control characters and spaces anywhere, surrounding whitespace, backslashes, non-HTTPS
  /// schemes, empty hosts, embedded credentials and fragments, and anything over 2048 characters.
  /// </summary>
  public static Uri RequireHttps(string url){Uri uri;if(string.IsNullOrWhiteSpace(url)||url.Length>2048||url!=url.Trim()||Regex.IsMatch(url,@"[\x00-\x20]")||url.IndexOfAny(new[]{'\0','\r','\n','\\'})>=0||!Uri.TryCreate(url,UriKind.Absolute,out uri)||uri.Scheme!=Uri.UriSchemeHttps||string.IsNullOrEmpty(uri.Host)||!string.IsNullOrEmpty(uri.UserInfo)||!string.IsNullOrEmpty(uri.Fragment))throw Invalid("Aktualisierungen benötigen eine gültige HTTPS-Adresse ohne Zugangsdaten.");return uri;}
  /// <summary>
  /// Only the first three parsed components are compared, in order; the first difference decides
  /// the sign.
  /// </summary>
  public static int CompareVersions(string left,string right){int[]a=LicenseCore.ParseVersion(left),b=LicenseCore.ParseVersion(right);for(int i=0;i<3;i++){int x=a[i].CompareTo(b[i]);if(x!=0)return x;}return 0;}
  /// <summary>
  /// The version is parsed only so that invalid versions throw; for example "2.1.0" gives
  /// "TaltaTraStudio-Setup-2.1.0-x64.exe".
  /// </summary>
  public static string InstallerName(string version){LicenseCore.ParseVersion(version);return "TaltaTraStudio-Setup-"+version+"-x64.exe";}
  public static VerifiedUpdate VerifyManifest(string json,string publicKeyXml){
   if(json==null||Utf8.GetByteCount(json)>MaxManifestBytes)throw Invalid("Die Aktualisierungsbeschreibung ist zu gross.");
   // The outer object must hold exactly three keys, format set to 1 plus payload and signature, so
   // any extra key is rejected.
   Dictionary<string,object> outer=Json.ParseObject(json,MaxManifestBytes);if(outer.Count!=3||!Json.NumberEquals(outer,"format",1))throw Invalid("Unbekanntes Aktualisierungsformat.");
   string payloadText=Field(outer,"payload",55000,false),signatureText=Field(outer,"signature",1400,false);byte[] payload,signature;
   try{payload=Convert.FromBase64String(payloadText);signature=Convert.FromBase64String(signatureText);}catch(FormatException){throw Invalid("Die Aktualisierungsbeschreibung ist beschädigt.");}
   // Re-encoding must reproduce the original text exactly, so non-canonical Base64 such as
   // embedded whitespace is refused even when it decodes.
   if(payload.Length>MaxPayloadBytes||Convert.ToBase64String(payload)!=payloadText||Convert.ToBase64String(signature)!=signatureText)throw Invalid("Die Aktualisierungsbeschreibung enthält ungültige Daten.");
   // A 3072-bit key requires a signature of exactly 384 bytes. The payload is parsed only after
   // this check passes.
   using(RSACryptoServiceProvider rsa=LicenseCore.NewRsa(3072)){rsa.FromXmlString(publicKeyXml);if(rsa.KeySize<3072||signature.Length!=rsa.KeySize/8||!rsa.VerifyData(SignedBytes(payload),CryptoConfig.MapNameToOID("SHA256"),signature))throw Invalid("Die Signatur der Aktualisierung ist ungültig.");}
   string payloadJson;try{payloadJson=Utf8.GetString(payload);}catch(DecoderFallbackException){throw Invalid("Die Aktualisierungsbeschreibung enthält ungültigen Text.");}
   Dictionary<string,object> p=Json.ParseObject(payloadJson,MaxPayloadBytes);
   // Eleven keys are mandatory and purchaseUrl is the only optional one, so the count rejects
   // unknown keys.
   bool hasPurchase=p.ContainsKey("purchaseUrl");if(p.Count!=(hasPurchase?12:11)||!Json.NumberEquals(p,"schema",1)||Field(p,"product",100,false)!=LicenseCore.ProductId)throw Invalid("Diese Aktualisierung gilt nicht für TaltaTra Studio.");
   // The hash must be uppercase hex because HashStream produces uppercase, and the later
   // comparison is ordinal. The installer file name must match the name derived from the version.
   string version=Field(p,"version",20,false);int major=LicenseCore.ParseVersion(version)[0];long size=Integer(p,"sizeBytes",1,MaxInstallerBytes);string hash=Field(p,"sha256",64,false);if(!Regex.IsMatch(hash,"^[A-F0-9]{64}$"))throw Invalid("Ungültige SHA-256-Prüfsumme.");string file=Field(p,"installerFile",100,false);if(file!=InstallerName(version))throw Invalid("Der Installationsdateiname passt nicht zur Programmversion.");
   // An empty downloadUrl is allowed because offline manifests carry one; a non-empty value must
   // pass RequireHttps. requiredMajor must equal the version's first component.
   object download;string downloadUrl;if(!p.TryGetValue("downloadUrl",out download)||(downloadUrl=download as string)==null)throw Invalid("Ungültige Downloadadresse.");if(downloadUrl.Length>0)RequireHttps(downloadUrl);int required=(int)Integer(p,"requiredMajor",1,9999);if(required!=major)throw Invalid("Die Lizenzanforderung passt nicht zur Programmversion.");object paid;if(!p.TryGetValue("paid",out paid)||!(paid is bool))throw Invalid("Ungültige Preisangabe.");
   string purchase=hasPurchase?Field(p,"purchaseUrl",2048,false):null;if(hasPurchase)RequireHttps(purchase);
   // Exactly four note entries are accepted, and the loop below requires each of the four language
   // keys.
   object notesObject;Dictionary<string,object> notes;if(!p.TryGetValue("releaseNotes",out notesObject)||(notes=notesObject as Dictionary<string,object>)==null||notes.Count!=4)throw Invalid("Die Versionshinweise müssen Deutsch, Englisch, Französisch und Italienisch enthalten.");
   Dictionary<string,string> releaseNotes=new Dictionary<string,string>(StringComparer.Ordinal);foreach(string l in Languages)releaseNotes.Add(l,Field(notes,l,4000,true));
   // Only the round-trip "o" format with UTC kind is accepted, as written by CreateManifest.
   string publishedText=Field(p,"publishedUtc",60,false);DateTime published;if(!DateTime.TryParseExact(publishedText,"o",CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out published)||published.Kind!=DateTimeKind.Utc)throw Invalid("Ungültiges Veröffentlichungsdatum.");
   // The original JSON text is kept so that extraction can write it out unchanged next to the
   // installer.
   return new VerifiedUpdate(version,size,hash,file,downloadUrl,releaseNotes,(bool)paid,required,purchase,published,json);
  }
  public static string HashFile(string path){using(FileStream input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))return HashStream(input);}
  private static string HashStream(Stream input){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","");}
  public static void VerifyInstaller(string path,VerifiedUpdate update){VerifyInstaller(update,path);}
  /// <summary>
  /// The length check runs before hashing, so a file of the wrong size is rejected without being
  /// read in full.
  /// </summary>
  public static void VerifyInstaller(VerifiedUpdate update,string path){if(update==null)throw new ArgumentNullException("update");using(FileStream input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(input.Length!=update.SizeBytes||input.Length>MaxInstallerBytes||HashStream(input)!=update.Sha256)throw Invalid("Die Installationsdatei stimmt nicht mit der signierten Aktualisierung überein.");}}
  public static string CreateManifest(string privateKeyXml,string publicKeyXml,string installerPath,UpdateManifestOptions options){
   if(options==null)throw new ArgumentNullException("options");
   // Offline manifests must leave the download address empty; online ones need a valid HTTPS
   // address.
   if(options.OfflineOnly){if(!string.IsNullOrEmpty(options.DownloadUrl))throw Invalid("Ein Offline-Paket darf keine Downloadadresse angeben.");}else RequireHttps(options.DownloadUrl);
   FileInfo f=new FileInfo(installerPath);if(!f.Exists||f.Name!=InstallerName(options.Version)||f.Length<1||f.Length>MaxInstallerBytes)throw Invalid("Die Installationsdatei fehlt, ist zu gross oder ihr Name passt nicht zur Version.");
   Dictionary<string,object> notes=new Dictionary<string,object>(StringComparer.Ordinal);string text;foreach(string l in Languages){if(options.ReleaseNotes==null||!options.ReleaseNotes.TryGetValue(l,out text))throw Invalid("Versionshinweis fehlt: "+l);notes.Add(l,text);}
   // The hash is computed here, and the whole installer is hashed again by the final check below.
   Dictionary<string,object> payload=new Dictionary<string,object>{{"schema",1},{"product",LicenseCore.ProductId},{"version",options.Version},{"sizeBytes",f.Length},{"sha256",HashFile(installerPath)},{"installerFile",f.Name},{"downloadUrl",options.OfflineOnly?"":options.DownloadUrl},{"releaseNotes",notes},{"paid",options.Paid},{"requiredMajor",options.RequiredMajor},{"publishedUtc",DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)}};
   if(!string.IsNullOrWhiteSpace(options.PurchaseUrl))payload.Add("purchaseUrl",options.PurchaseUrl);
   byte[] payloadBytes=Utf8.GetBytes(Json.Stringify(payload));byte[] signature;
   // Loading a key without private parameters sets PublicOnly, and that case is rejected before
   // signing.
   using(RSACryptoServiceProvider rsa=LicenseCore.NewRsa(3072)){rsa.FromXmlString(privateKeyXml);if(rsa.PublicOnly||rsa.KeySize<3072)throw Invalid("Ein privater RSA-Schlüssel mit mindestens 3072 Bit wird benötigt.");signature=rsa.SignData(SignedBytes(payloadBytes),CryptoConfig.MapNameToOID("SHA256"));}
   // The finished JSON is verified with the public key and the installer re-checked. A private key
   // that does not match publicKeyXml therefore throws here instead of producing an unusable
   // manifest.
   string json=Json.Stringify(new Dictionary<string,object>{{"format",1},{"payload",Convert.ToBase64String(payloadBytes)},{"signature",Convert.ToBase64String(signature)}});VerifiedUpdate check=VerifyManifest(json,publicKeyXml);VerifyInstaller(check,installerPath);return json;
  }
  public static void CreateOfflinePackage(string installerPath,string manifestJson,string publicKeyXml,string outputPath){
   // The archive is built under a randomly suffixed sibling name and renamed only once complete,
   // so the destination never holds a partial zip.
   VerifiedUpdate update=VerifyManifest(manifestJson,publicKeyXml);string destination=Path.GetFullPath(outputPath),temporary=destination+"."+Guid.NewGuid().ToString("N")+".partial";
   if(File.Exists(destination))throw new IOException("Die Paketdatei ist bereits vorhanden. Bitte einen neuen Ausgabeordner wählen.");
   try{
    using(FileStream input=new FileStream(installerPath,FileMode.Open,FileAccess.Read,FileShare.Read)){
     // Hashing reads the stream to its end, so the position is reset before the installer is
     // copied into the archive.
     if(input.Length!=update.SizeBytes||HashStream(input)!=update.Sha256)throw Invalid("Die Installationsdatei wurde verändert.");input.Position=0;
     using(FileStream output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
     using(ZipArchive zip=new ZipArchive(output,ZipArchiveMode.Create,false)){
      ZipArchiveEntry manifestEntry=zip.CreateEntry("manifest.json",CompressionLevel.Optimal);
      using(Stream stream=manifestEntry.Open()){byte[]bytes=Utf8.GetBytes(manifestJson);stream.Write(bytes,0,bytes.Length);}
      // The installer is stored uncompressed, while the manifest above is compressed.
      ZipArchiveEntry installerEntry=zip.CreateEntry(update.InstallerFile,CompressionLevel.NoCompression);
      using(Stream stream=installerEntry.Open())input.CopyTo(stream,MaxManifestBytes);
     }
    }
    // The finally block deletes the temporary file only if this move did not happen, such as after
    // an exception.
    File.Move(temporary,destination);
   }finally{if(File.Exists(temporary))File.Delete(temporary);}
  }
  /// <summary>
  /// Each read asks for at most limit+1 minus the bytes already held. With a limit of 65536, a
  /// 65537th byte triggers the exception and no further data is pulled.
  /// </summary>
  internal static string ReadBoundedText(Stream stream,int limit){using(MemoryStream memory=new MemoryStream()){byte[]buffer=new byte[8192];int n;while((n=stream.Read(buffer,0,Math.Min(buffer.Length,limit+1-(int)memory.Length)))>0){memory.Write(buffer,0,n);if(memory.Length>limit)throw Invalid("Die Aktualisierungsbeschreibung ist zu gross.");}try{return Utf8.GetString(memory.ToArray());}catch(DecoderFallbackException){throw Invalid("Die Aktualisierungsbeschreibung enthält ungültigen Text.");}}}
  /// <summary>
  /// Each call creates a new 32-hex-character subfolder, so separate preparations never share
  /// files.
  /// </summary>
  internal static string NewPreparationDirectory(string destination){if(string.IsNullOrWhiteSpace(destination))throw new ArgumentException("Ein Aktualisierungsordner wird benötigt.");string root=Path.GetFullPath(destination);Directory.CreateDirectory(root);string directory=Path.Combine(root,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);return directory;}
  /// <summary>
  /// The upper 16 bits of the external attributes hold a Unix mode. Only "no type" or a regular
  /// file (0x8000) passes, and the DOS directory bit 0x10 or any path separator is refused.
  /// </summary>
  private static void CheckEntry(ZipArchiveEntry entry){int mode=(entry.ExternalAttributes>>16)&0xF000;if(entry.FullName!=entry.Name||entry.FullName.IndexOfAny(new[]{'/','\\',':','\0'})>=0||(entry.ExternalAttributes&0x10)!=0||(mode!=0x0000&&mode!=0x8000))throw Invalid("Das Aktualisierungspaket enthält einen unzulässigen Dateipfad.");}
  public static PreparedUpdate ExtractPackage(string packagePath,string destinationDirectory,string publicKeyXml){return ExtractOfflinePackage(packagePath,publicKeyXml,destinationDirectory);}
  public static PreparedUpdate ExtractOfflinePackage(string packagePath,string publicKeyXml,string destinationDirectory){return ExtractOfflinePackage(packagePath,publicKeyXml,destinationDirectory,CancellationToken.None);}
  public static PreparedUpdate ExtractOfflinePackage(string packagePath,string publicKeyXml,string destinationDirectory,CancellationToken cancellation){
   string directory=null,partial=null,installer=null,manifestPath=null;bool keep=false;
   try{
    using(FileStream input=new FileStream(packagePath,FileMode.Open,FileAccess.Read,FileShare.Read)){
     // The size ceiling allows the largest installer, the largest manifest and 1 MiB of zip
     // overhead.
     if(input.Length>MaxInstallerBytes+1024*1024L+MaxManifestBytes||input.Length<1)throw Invalid("Das Aktualisierungspaket ist zu gross oder leer.");
     using(ZipArchive zip=new ZipArchive(input,ZipArchiveMode.Read,false)){
      if(zip.Entries.Count!=2)throw Invalid("Ein Aktualisierungspaket muss genau zwei Dateien enthalten.");
      foreach(ZipArchiveEntry e in zip.Entries)CheckEntry(e);
      ZipArchiveEntry manifestEntry=zip.GetEntry("manifest.json");if(manifestEntry==null||manifestEntry.Length<1||manifestEntry.Length>MaxManifestBytes)throw Invalid("Die signierte Aktualisierungsbeschreibung fehlt oder ist zu gross.");
      string json;using(Stream stream=manifestEntry.Open())json=ReadBoundedText(stream,MaxManifestBytes);
      // The installer's entry name comes from the signed manifest, so it is looked up only after
      // verification succeeds.
      VerifiedUpdate update=VerifyManifest(json,publicKeyXml);ZipArchiveEntry installerEntry=zip.GetEntry(update.InstallerFile);if(installerEntry==null||installerEntry.Length!=update.SizeBytes)throw Invalid("Die Installationsdatei fehlt oder ihre Grösse stimmt nicht.");
      foreach(ZipArchiveEntry e in zip.Entries)if(e.FullName!="manifest.json"&&e.FullName!=update.InstallerFile)throw Invalid("Das Aktualisierungspaket enthält eine zusätzliche Datei.");
      cancellation.ThrowIfCancellationRequested();
      directory=NewPreparationDirectory(destinationDirectory);partial=Path.Combine(directory,"download.partial");installer=Path.Combine(directory,update.InstallerFile);manifestPath=Path.Combine(directory,"manifest.json");
      // Bytes are counted as they are written instead of trusting the zip header. Copying stops as
      // soon as the signed size is exceeded, and cancellation is checked per chunk.
      using(Stream source=installerEntry.Open())using(FileStream output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[]buffer=new byte[MaxManifestBytes];long copied=0;int n;while((n=source.Read(buffer,0,buffer.Length))>0){cancellation.ThrowIfCancellationRequested();copied+=n;if(copied>update.SizeBytes)throw Invalid("Die entpackte Installationsdatei ist zu gross.");output.Write(buffer,0,n);}if(copied!=update.SizeBytes)throw Invalid("Die Installationsdatei ist unvollständig.");}
      // The hash is checked on download.partial before renaming, so a file under the installer's
      // name appears only after verification. keep is set only after everything is written.
      cancellation.ThrowIfCancellationRequested();VerifyInstaller(update,partial);File.Move(partial,installer);File.WriteAllText(manifestPath,json,Utf8);keep=true;return new PreparedUpdate(update,installer,manifestPath);
     }
    }
   }finally{
    // Any exception, including cancellation, removes what was created. The non-recursive directory
    // delete succeeds only once the folder is empty, and its errors are ignored.
    if(!keep){TryDeleteFile(partial);TryDeleteFile(installer);TryDeleteFile(manifestPath);if(directory!=null)try{Directory.Delete(directory,false);}catch(IOException){}catch(UnauthorizedAccessException){}}
   }
  }
  /// <summary>
  /// A null path is skipped, and IO or access errors are swallowed so that cleanup never replaces
  /// the original exception.
  /// </summary>
  internal static void TryDeleteFile(string path){if(path!=null)try{File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}}
 }
}
