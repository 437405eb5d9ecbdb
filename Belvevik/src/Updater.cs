/*
 * Keeps a game client folder up to date from a signed manifest. Apply picks the newest of a
 * bundled, cached and downloaded manifest, each checked by Verify, and lists the files whose size
 * or SHA-256 differ. Missing content is staged by hash under .belvevik/objects, either copied from
 * the bootstrap folder or downloaded with resume. Before any client file changes, Apply backs up
 * each file it will replace and writes a transaction record, so Recover can roll back an
 * interrupted or failed update. An exclusive lock file keeps two runs in the same folder apart.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Belvevik;
/// <summary>
/// The recovery record stored in .belvevik/transaction.json. Id names the backup folder, and Items
/// list the replaced paths in the order they are applied.
/// </summary>
public record Transaction(string Id,List<TransactionItem> Items);
public sealed partial class Updater:IDisposable
{
 public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
 /// <summary>
 /// feed is the base that "stable.json" and "objects/&lt;sha256&gt;" are resolved against.
 /// bootstrap is a local folder with the same layout, used before or instead of the network.
 /// </summary>
 readonly HttpClient http;readonly string publicKey;readonly string bootstrap;readonly Uri feed;
 /// <summary>
 /// Invoked once all objects are staged and before any backup or client file is written.
 /// </summary>
 public Action?BeforeCommit{get;set;}
 /// <summary>
 /// Plain http is accepted only for loopback addresses in development mode. A query, fragment or
 /// user info is rejected because the request URIs are resolved relative to feed.
 /// </summary>
 public Updater(string publicKey,Uri feed,string bootstrap,bool development=false){if(feed.Scheme!="https"&&!(development&&feed.IsLoopback&&feed.Scheme=="http"))throw new InvalidDataException("Las actualizaciones requieren HTTPS.");if(!string.IsNullOrEmpty(feed.Query)||!string.IsNullOrEmpty(feed.Fragment)||!string.IsNullOrEmpty(feed.UserInfo))throw new InvalidDataException("Dirección de actualización no válida.");this.publicKey=publicKey;this.feed=feed;this.bootstrap=bootstrap;
 // No se siguen redirecciones: las respuestas solo se aceptan desde la URL solicitada.
 http=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10)};http.DefaultRequestHeaders.UserAgent.ParseAdd("BelvevikLauncher/1.0");}
 public void Dispose()=>http.Dispose();
 /// <summary>
 /// Lowercase hex, so the result compares directly with manifest hashes, which Verify requires to
 /// be lowercase.
 /// </summary>
 public static string Hash(string file){using var stream=File.OpenRead(file);return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();}
 /// <summary>
 /// The size check comes first, so a file of the wrong length is never hashed.
 /// </summary>
 public static bool Matches(string file,PatchFile item)=>File.Exists(file)&&new FileInfo(file).Length==item.Size&&Hash(file)==item.Sha256;
 public PatchManifest Verify(byte[] envelope)
 {
  // The same 2,000,000-byte cap that GetManifest applies, enforced here for local files as well.
  if(envelope.Length>2000000)throw new InvalidDataException("Manifiesto demasiado grande.");
  // The signature covers the base64-decoded payload bytes, not the wrapper JSON, so only the
  // payload is parsed once it is verified.
  var wrapper=JsonSerializer.Deserialize<SignedManifest>(envelope,Json)??throw new InvalidDataException("Manifiesto vacío.");var payload=Convert.FromBase64String(wrapper.Payload);using var rsa=RSA.Create();rsa.ImportFromPem(publicKey.AsSpan());
  if(!rsa.VerifyData(payload,Convert.FromBase64String(wrapper.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new InvalidDataException("La firma de la actualización no es válida.");
  var manifest=JsonSerializer.Deserialize<PatchManifest>(payload,Json)??throw new InvalidDataException("Parche vacío.");
  // Limits are 1 to 2000 patched files and 1 to 20 base files. Release must be at least 1 because
  // Apply compares releases to refuse downgrades.
  if(manifest.Schema!=1||manifest.Release<1||manifest.GameHost!="play.gameserver.example"||!Regex.IsMatch(manifest.Version,@"^\d+\.\d+\.\d+(?:-[a-zA-Z0-9.-]+)?$")||manifest.Files is not {Count:>0 and <=2000}||manifest.BaseFiles is not {Count:>0 and <=20})throw new InvalidDataException("Versión de manifiesto no compatible.");
  // Paths are unique across both lists, ignoring case, so "System/A.dat" and "system/a.dat" clash.
  // Each size must be between 1 byte and 512 MiB.
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in manifest.Files.Concat(manifest.BaseFiles)){ValidateRelative(f.Path);if(!seen.Add(f.Path)||f.Size<1||f.Size>512L*1024*1024||!Regex.IsMatch(f.Sha256,@"^[a-f0-9]{64}$"))throw new InvalidDataException("Lista de archivos no válida.");}
  foreach(var f in manifest.Files)ValidateManaged(f.Path);
  // Ambos archivos son necesarios para arrancar el cliente. Si un manifiesto
  // los omite, se rechaza antes de escribir cualquier cosa.
  if(!manifest.Files.Any(f=>f.Path.Equals("system/l2.ini",StringComparison.OrdinalIgnoreCase))||!manifest.Files.Any(f=>f.Path.Equals("system/l2.exe",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("El parche no incluye los archivos de arranque.");
  // The total across patched files may not exceed 1 GiB. Base files are not counted because they
  // are only checked, never written.
  if(manifest.Files.Sum(f=>f.Size)>1024L*1024*1024)throw new InvalidDataException("Parche demasiado grande.");
  return manifest;
 }
 public static void ValidateRelative(string relative)
 {
  // Rejects empty segments (leading, trailing or doubled "/"), "." and "..", segments ending in a
  // space or dot, and device names. For example, "system/NUL.txt" and "a//b" both fail.
  if(relative.Length>180||!Regex.IsMatch(relative,@"^[a-zA-Z0-9_ .()/-]+$")||relative.Contains('\\')||relative.Split('/').Any(s=>s.Length==0||s is "."or ".."||s.EndsWith(' ')||s.EndsWith('.')||Regex.IsMatch(s,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)",RegexOptions.IgnoreCase)))throw new InvalidDataException("Ruta de archivo no permitida.");
 }
 public static void ValidateManaged(string relative)
 {
  ValidateRelative(relative);var parts=relative.Split('/');
  // Exactly "system/<name>" is allowed. "system/option.ini" or "system/x.log" is refused, as are
  // deeper paths such as "system/sub/x.dat".
  if(parts.Length!=2||!parts[0].Equals("system",StringComparison.OrdinalIgnoreCase)||Regex.IsMatch(parts[1],@"^(option|user|windowsinfo|chatfilter)\.ini$|\.(log|tmp|bak)$",RegexOptions.IgnoreCase))throw new InvalidDataException("El parche intenta modificar un archivo personal o una ruta ajena al system.");
 }
 public static string SafePath(string root,string relative)
 {
  ValidateRelative(relative);root=Path.GetFullPath(root);var candidate=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
  // Appending the separator before the prefix test stops a sibling such as "C:\game2" from passing
  // for root "C:\game".
  if(!candidate.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("La ruta sale de la carpeta del juego.");
  CheckLinks(candidate);return candidate;
 }
 static void CheckLinks(string candidate)
 {
  // Walks from the candidate up to the drive root, so a reparse point anywhere along the chain is
  // refused, including above the game folder.
  for(var current=candidate;current is not null;current=Path.GetDirectoryName(current))
   if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Selecciona una carpeta sin enlaces ni uniones de directorios.");
 }
 public static void CheckBase(string root,PatchManifest manifest){foreach(var f in manifest.BaseFiles)if(!Matches(SafePath(root,f.Path),f))throw new InvalidDataException("Esta carpeta no contiene el cliente High Five compatible. Descarga el cliente recomendado y selecciona su carpeta raíz.");}
 /// <summary>
 /// Writes to a ".new" sibling, flushes it to disk, then replaces the target with a move. A crash
 /// therefore leaves either the old or the new content in place.
 /// </summary>
 static void WriteAtomic(string path,byte[] bytes)
 {
  // Los manifiestos y archivos temporales son implementación del parche:
  // nunca se siguen rutas ya sustituidas por enlaces o uniones de directorio.
  var temp=path+".new";CheckLinks(temp);CheckLinks(path);using(var f=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){f.Write(bytes);f.Flush(true);}File.Move(temp,path,true);
 }
 public static void Recover(string root)
 {
  var pending=SafePath(root,".belvevik/transaction.json");if(!File.Exists(pending))return;
  var transaction=JsonSerializer.Deserialize<Transaction>(File.ReadAllBytes(pending),Json)??throw new InvalidDataException("Registro de recuperación vacío.");
  // Requiring the 32-hex-digit "N" form keeps the id a single harmless path segment inside the
  // backup path.
  if(!Guid.TryParseExact(transaction.Id,"N",out _)||transaction.Items.Count>2000)throw new InvalidDataException("Registro de recuperación no válido.");
  // Items are undone in reverse so a later step is reverted before an earlier one.
  foreach(var item in transaction.Items.AsEnumerable().Reverse()){ValidateManaged(item.Path);var target=SafePath(root,item.Path);var backup=SafePath(root,".belvevik/transactions/"+transaction.Id+"/backup/"+item.Path);
   // A file that did not exist before is deleted only if it still holds the patched content, so a
   // file the user changed afterwards is kept.
   if(item.Existed){if(!File.Exists(backup))throw new IOException("Falta una copia para recuperar el parche. Conserva .belvevik y contacta con soporte.");File.Copy(backup,target,true);}else if(File.Exists(target)&&Hash(target)==item.Sha256)File.Delete(target);
  }
  // The record is removed before the backups, so an interruption here never leaves a record that
  // points to deleted copies.
  File.Delete(pending);
  var backups=SafePath(root,".belvevik/transactions/"+transaction.Id);if(Directory.Exists(backups))Directory.Delete(backups,true);
 }
 async Task<byte[]> GetManifest(CancellationToken ct)
{
 // The 15-second limit applies only to the manifest. Object downloads rely on the client's
 // 10-minute timeout.
 using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(15));
 using var response=await http.GetAsync(new Uri(feed,"stable.json"),HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();
 // ContentLength may be absent, so the loop below enforces the same cap while reading.
 if(response.Content.Headers.ContentLength>2000000)throw new InvalidDataException("Manifiesto demasiado grande.");
 using var input=await response.Content.ReadAsStreamAsync(timeout.Token);using var output=new MemoryStream();var buffer=new byte[16384];int read;
 while((read=await input.ReadAsync(buffer,timeout.Token))>0){if(output.Length+read>2000000)throw new InvalidDataException("Manifiesto demasiado grande.");output.Write(buffer,0,read);}return output.ToArray();
}
 async Task Download(PatchFile f,string stored,IProgress<UpdateProgress>?progress,CancellationToken ct)
{
 // A ".download" file left by an interrupted run is resumed with a Range request; one already at full size starts again.
 var temp=stored+".download";CheckLinks(temp);long done=File.Exists(temp)?new FileInfo(temp).Length:0;if(done>=f.Size){File.Delete(temp);done=0;}
 // Objects are addressed by their hash. done > 0 asks only for the missing tail, for example
 // "bytes=4096-".
 using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(feed,"objects/"+f.Sha256));if(done>0)request.Headers.Range=new RangeHeaderValue(done,null);
 using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();
 // A server that ignores the Range sends the whole object again, so the partial file is overwritten.
 if(response.StatusCode!=System.Net.HttpStatusCode.PartialContent)done=0;
 // The buffer is returned in finally, so an exception during the copy does not leak the pooled
 // array.
 var buffer=ArrayPool<byte>.Shared.Rent(81920);
 try
 {
  using var input=await response.Content.ReadAsStreamAsync(ct);using var output=new FileStream(temp,done>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None);int read;
  // Stops as soon as more than f.Size bytes arrive instead of filling the disk.
  while((read=await input.ReadAsync(buffer,0,buffer.Length,ct))>0){if(done+read>f.Size)throw new InvalidDataException("La descarga supera el tamaño del archivo.");await output.WriteAsync(buffer,0,read,ct);done+=read;progress?.Report(new("Descargando "+f.Path,done,f.Size));}
  output.Flush(true);
 }
 finally{ArrayPool<byte>.Shared.Return(buffer);}
 // A mismatched file is deleted so the next attempt starts from zero rather than resuming corrupt
 // data.
 if(!Matches(temp,f)){File.Delete(temp);throw new InvalidDataException("El archivo descargado no coincide con el parche.");}
 File.Move(temp,stored,true);
}
 public async Task<UpdateResult> Apply(string root,IProgress<UpdateProgress>?progress,CancellationToken ct)
 {
  root=Path.GetFullPath(root);if(!Directory.Exists(root))throw new IOException("Selecciona primero la carpeta del cliente.");
  Directory.CreateDirectory(SafePath(root,".belvevik/state"));
  // The stream stays open with FileShare.None until Apply returns, so a second run on the same
  // folder fails to open it.
  using var gate=new FileStream(SafePath(root,".belvevik/update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // Any update left half-applied by a crash is rolled back before the folder is inspected.
  Recover(root);
  var cache=SafePath(root,".belvevik/manifest.json");byte[]?selected=null;PatchManifest?manifest=null;var offline=false;
  foreach(var candidate in new[]{Path.Combine(bootstrap,"stable.json"),cache})
  {
   if(!File.Exists(candidate))continue;var bytes=File.ReadAllBytes(candidate);var local=Verify(bytes);
   // The higher release wins. With equal releases the bootstrap copy is kept because it is read
   // first.
   if(manifest is null||local.Release>manifest.Release){manifest=local;selected=bytes;}
  }
  progress?.Report(new("Buscando actualizaciones…",0,0));
  // The remote manifest replaces a local one of the same or a higher release. A lower release is a
  // hard error, not a reason to go offline.
  try{var remoteBytes=await GetManifest(ct);var remote=Verify(remoteBytes);if(manifest is not null&&remote.Release<manifest.Release)throw new InvalidDataException("Se ha rechazado una versión anterior del parche.");manifest=remote;selected=remoteBytes;}
  catch(Exception e) when(e is HttpRequestException||e is TaskCanceledException&&!ct.IsCancellationRequested){offline=true;if(manifest is null)throw new IOException("No se pudo consultar la actualización. Comprueba tu conexión y vuelve a intentarlo.",e);}
  if(manifest is null||selected is null)throw new IOException("No hay un parche disponible.");
  CheckBase(root,manifest);
  var needed=new List<PatchFile>();
  foreach(var f in manifest.Files){ct.ThrowIfCancellationRequested();progress?.Report(new("Comprobando "+f.Path,0,0));if(!Matches(SafePath(root,f.Path),f))needed.Add(f);}
  var id=Guid.NewGuid().ToString("N");
  // Three times the needed size, covering the staged object, the temporary copy and the backup,
  // plus 32 MiB of slack. For example, 100 MiB needed requires 332 MiB free.
  if(new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace<needed.Sum(f=>f.Size)*3+32L*1024*1024)throw new IOException("No hay espacio suficiente para descargar el parche y guardar una copia de recuperación.");
  foreach(var f in needed)
  {
   ct.ThrowIfCancellationRequested();var stored=SafePath(root,".belvevik/objects/"+f.Sha256);Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
   // Objects already staged by an earlier run are reused, so an interrupted update does not fetch
   // them again.
   if(Matches(stored,f))continue;var bundled=Path.Combine(bootstrap,"objects",f.Sha256);
   if(Matches(bundled,f))File.Copy(bundled,stored,true);else await Download(f,stored,progress,ct);
  }
  ct.ThrowIfCancellationRequested();BeforeCommit?.Invoke();
  var items=new List<TransactionItem>();
  foreach(var f in needed)
  {
   var target=SafePath(root,f.Path);Directory.CreateDirectory(Path.GetDirectoryName(target)!);var existed=File.Exists(target);
   // CreateNew makes the copy fail rather than overwrite an existing backup. The flush puts the
   // backup on disk before the record refers to it.
   if(existed){var backup=SafePath(root,".belvevik/transactions/"+id+"/backup/"+f.Path);Directory.CreateDirectory(Path.GetDirectoryName(backup)!);using var source=File.OpenRead(target);using var copy=new FileStream(backup,FileMode.CreateNew,FileAccess.Write,FileShare.None);source.CopyTo(copy);copy.Flush(true);}
   items.Add(new(f.Path,existed,f.Sha256));
  }
  // The record is written only after all backups exist. From this point, any failure or crash is
  // undone by Recover.
  var pending=SafePath(root,".belvevik/transaction.json");WriteAtomic(pending,JsonSerializer.SerializeToUtf8Bytes(new Transaction(id,items),Json));
  try
  {
   progress?.Report(new("Aplicando el parche…",0,0));
   foreach(var f in needed)
   {
    var target=SafePath(root,f.Path);var temp=target+".belvevik-new";
    // The temporary name is derived rather than built through SafePath, so it is checked for a
    // reparse point on its own.
    if(File.Exists(temp)&&(File.GetAttributes(temp)&FileAttributes.ReparsePoint)!=0)throw new IOException("Archivo temporal no seguro.");
    // The staged object is checked again after copying, so a file changed after staging is never
    // moved into place.
    File.Copy(SafePath(root,".belvevik/objects/"+f.Sha256),temp,true);if(!Matches(temp,f))throw new IOException("El archivo preparado se ha modificado.");File.Move(temp,target,true);
   }
   // The cache is updated only after every file is in place, so a failed run never records a newer
   // release as installed.
   WriteAtomic(cache,selected);File.Delete(pending);
  }
  catch{Recover(root);throw;}
  // The backups are removed only after the record, so Recover never lacks a copy.
  var backups=SafePath(root,".belvevik/transactions/"+id);if(Directory.Exists(backups))Directory.Delete(backups,true);
  // needed.Count is the number of files replaced or created, and offline reports that the network
  // check failed.
  return new UpdateResult(manifest.Version,needed.Count,offline);
 }
}
