/*
 * Downloads map resources for a bounding box into an encrypted, per-account folder and keeps a
 * JSON index of saved regions. Download checks its inputs and builds a plan, then the Run
 * coroutine stages a ".part" folder, stores a fresh key in the OS vault and starts four Worker
 * coroutines. The workers share a URL cursor, a byte total and an error flag, and encrypt each
 * response off the main thread. Run then writes the manifest, renames the stage folder and
 * rewrites the index. Busy keeps downloads from overlapping each other and removals, and Cleanup
 * deletes any uncommitted key and files.
 */
using System;
using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Diagnostics; using System.Net; using System.Text; using System.Threading.Tasks; using Newtonsoft.Json; using UnityEngine; using UnityEngine.Networking;
namespace Zalmevel.CentralHub {
/// <summary>
/// West must be less than east, so a box crossing the antimeridian (west 170, east -170) fails
/// Valid; Contains includes the edges.
/// </summary>
[Serializable] public sealed class HubMapBounds { public double west, south, east, north; public bool Valid => west >= -180 && east <= 180 && west < east && east - west < 180 && south >= -85 && north <= 85 && south < north; public bool Contains(double lat,double lon)=> lon>=west&&lon<=east&&lat>=south&&lat<=north; }
/// <summary>
/// Index entry; resources counts finished downloads and bytes sums the encrypted file sizes.
/// </summary>
[Serializable] public sealed class HubOfflineRegion { public string id,name,savedUtc,revision; public HubMapBounds bounds; public int maxZoom,resources; public long bytes; }
/// <summary>
/// requests holds in-flight requests so Cancel can abort them; cancel and error are polled by every
/// worker.
/// </summary>
public sealed class HubOfflineMaps:MonoBehaviour { public string Status {get;private set;}="Choose an area to take offline."; public bool Busy {get;private set;} public float Progress {get;private set;} public event System.Action Changed; readonly List<UnityWebRequest> requests=new List<UnityWebRequest>(); bool cancel; string error;
/// <summary>
/// A null user maps to the hash of "signed-out", so each account gets its own folder named by a
/// hash.
/// </summary>
public static string Root(string user)=>Path.Combine(Application.persistentDataPath,"OfflineRegions",HubOfflineCipher.Hash(user??"signed-out"));
/// <summary>
/// The same region id under another account resolves to a different vault slot.
/// </summary>
public static string KeySlot(string user,string id)=>HubOfflineCipher.Hash(user)+"/"+id;
/// <summary>
/// The "N" format allows only 32 hex digits, so an id cannot carry path separators into
/// Path.Combine.
/// </summary>
static void ValidId(string id){ if(!Guid.TryParseExact(id,"N",out _)) throw new InvalidDataException("Invalid region identity"); }
/// <summary>
/// A missing file or bad JSON gives an empty list, and entries with a bad id, bounds, zoom outside
/// 10–16, negative bytes or an unparsable time are dropped.
/// </summary>
public static HubOfflineRegion[] Regions(string user){ if(string.IsNullOrEmpty(user))return Array.Empty<HubOfflineRegion>(); try{var r=JsonConvert.DeserializeObject<HubOfflineRegion[]>(File.ReadAllText(Path.Combine(Root(user),"regions.json")))??Array.Empty<HubOfflineRegion>();return r.Where(x=>x!=null&&Guid.TryParseExact(x.id,"N",out _)&&(x.bounds?.Valid??false)&&x.maxZoom>=10&&x.maxZoom<=16&&x.bytes>=0&&DateTime.TryParse(x.savedUtc,out _)).ToArray();}catch(Exception e)when(e is IOException||e is JsonException){return Array.Empty<HubOfflineRegion>();} }
/// <summary>
/// Writing to .tmp and then swapping it in replaces regions.json as a whole instead of rewriting it
/// in place.
/// </summary>
static void Save(string user,IEnumerable<HubOfflineRegion> regions){ string root=Root(user);Directory.CreateDirectory(root);string path=Path.Combine(root,"regions.json"),tmp=path+".tmp";File.WriteAllText(tmp,JsonConvert.SerializeObject(regions));if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path); }
/// <summary>
/// The key is zeroed in finally whether the reader is built or its constructor throws.
/// </summary>
public HubOfflineReader Open(string user,HubOfflineRegion region){ ValidId(region.id);if(!Regions(user).Any(x=>x.id==region.id))throw new InvalidOperationException("This region belongs to another account or was removed.");var key=HubOfflineVault.Read(KeySlot(user,region.id));if(key==null)throw new InvalidOperationException("The OS key for this region is unavailable. Download it again on this device.");try{return new HubOfflineReader(Root(user),region,key);}finally{Array.Clear(key,0,key.Length);} }
/// <summary>
/// The vault key goes first, so if the OS refuses, the index and files stay untouched; any failure
/// becomes Status and returns false.
/// </summary>
public bool Remove(string user,HubOfflineRegion region){ if(Busy){Status="Finish or cancel the current download first.";return false;} try{ValidId(region.id);if(!HubOfflineVault.Delete(KeySlot(user,region.id)))throw new IOException("The OS could not remove the region key.");Save(user,Regions(user).Where(x=>x.id!=region.id));string dir=Path.Combine(Root(user),region.id);if(Directory.Exists(dir))Directory.Delete(dir,true);Status="Saved region removed from this device.";Changed?.Invoke();return true;}catch(Exception e){Status=e.Message;Changed?.Invoke();return false;} }
/// <summary>
/// Deletes only "&lt;guid&gt;.part" folders missing from the index and not reparse points; the
/// first failure stops the loop and sets a single error status.
/// </summary>
public void CleanPartials(string user){ if(Busy)return; try{string root=Root(user);if(Directory.Exists(root))foreach(var dir in Directory.GetDirectories(root,"*.part")){string id=Path.GetFileName(dir).Replace(".part","");if(Guid.TryParseExact(id,"N",out _)&&!Regions(user).Any(r=>r.id==id)&&(File.GetAttributes(dir)&FileAttributes.ReparsePoint)==0){ValidId(id);if(!HubOfflineVault.Delete(KeySlot(user,id)))throw new IOException("The OS could not remove a partial region key.");Directory.Delete(dir,true);}}Status="Incomplete encrypted downloads removed.";}catch{Status="Some incomplete downloads could not be removed. Check storage and the OS key store.";}Changed?.Invoke(); }

/// <summary>
/// The flag is set before aborting so that resumed workers exit without reporting an error; the
/// copy guards against workers removing requests mid-loop.
/// </summary>
public void Cancel(){cancel=true;foreach(var r in requests.ToArray())r.Abort();}
/// <summary>
/// Checks and plan building fail synchronously into Status without starting a coroutine; a replaced
/// region must still be indexed.
/// </summary>
public void Download(string user,string name,HubMapBounds bounds,int detail,string master,string revision,string cookie,HubOfflineRegion replace=null){ if(Busy)return;if(string.IsNullOrEmpty(user)||string.IsNullOrEmpty(cookie)){Status="Connect your Maps account before downloading.";Changed?.Invoke();return;} HubOfflinePlan plan;try{if(replace!=null){ValidId(replace.id);if(!Regions(user).Any(r=>r.id==replace.id))throw new InvalidOperationException("The saved region is no longer available.");}plan=HubOfflinePlan.Create(HubNativeMapStyle.Build(master,false,true,true,true,revision),bounds,detail);}catch(Exception e){Status=e.Message;Changed?.Invoke();return;} StartCoroutine(Run(user,name,bounds,detail,master,revision,cookie,plan,replace)); }
IEnumerator Run(string user,string name,HubMapBounds bounds,int detail,string master,string revision,string cookie,HubOfflinePlan plan,HubOfflineRegion replace){
// Each download gets a new id, even when replacing, so the old region stays intact until the new
// one commits.
Busy=true;cancel=false;error=null;Progress=0;Status="Preparing encrypted region…";Changed?.Invoke();string id=Guid.NewGuid().ToString("N"),root=Root(user),stage=Path.Combine(root,id+".part"),final=Path.Combine(root,id);byte[] key=HubOfflineCipher.NewKey();bool committed=false;
try{
// The key is stored before any data; on failure error is set and no worker starts.
try{Directory.CreateDirectory(stage);if(!HubOfflineVault.Write(KeySlot(user,id),key))throw new IOException("The OS could not save an encryption key. No map data was downloaded.");}catch(Exception e){error=e.Message;}
// Shared by the workers: next is the URL cursor, size the running byte total.
int next=0,finished=0,workers=0;long size=0;
if(error==null)for(int i=0;i<4;i++)StartCoroutine(Worker());
while(workers>0)yield return null;
// Exiting here runs the finally, so Cleanup deletes the stage folder and key.
if(cancel||error!=null){Status=cancel?"Download cancelled. No partial region was kept.":error;yield break;}
byte[]manifestBytes=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new HubOfflineManifest{masterStyle=master,revision=revision,urls=plan.urls.ToArray()}));
// committed turns true only after the index is saved, so a failure after the rename still lets
// Cleanup delete final; e.g. a 75-character name keeps its first 60, and 52428800 bytes shows
// "50.0 MB".
try{HubOfflineCipher.Write(Path.Combine(stage,"manifest.nhe"),manifestBytes,key,id+"/manifest");Directory.Move(stage,final);var entry=new HubOfflineRegion{id=id,name=string.IsNullOrWhiteSpace(name)?"My offline region":name.Trim().Substring(0,Math.Min(60,name.Trim().Length)),bounds=bounds,maxZoom=detail,revision=revision,savedUtc=DateTime.UtcNow.ToString("O"),resources=finished,bytes=new DirectoryInfo(final).EnumerateFiles().Sum(f=>f.Length)};var kept=Regions(user).Where(x=>replace==null||x.id!=replace.id).ToList();kept.Insert(0,entry);Save(user,kept);committed=true;if(replace!=null){HubOfflineVault.Delete(KeySlot(user,replace.id));var old=Path.Combine(root,replace.id);if(Directory.Exists(old))Directory.Delete(old,true);}Status="Saved “"+entry.name+"” · "+(entry.bytes/1048576.0).ToString("F1")+" MB encrypted. Ready offline.";}
catch(Exception){Status=committed?"Region saved; the previous copy could not be fully removed.":"The region could not be committed. Your previous regions are unchanged.";}finally{Array.Clear(manifestBytes,0,manifestBytes.Length);}
// Coroutines run on the main thread, so next++ hands each URL to one worker; with redirectLimit 0
// a redirect is not 200 and counts as a failure; tile or contour paths, but never "/0-255.pbf",
// may return 204 or 404 and are stored empty.
IEnumerator Worker(){workers++;try{while(!cancel&&error==null&&next<plan.urls.Count){string url=plan.urls[next++];byte[] bytes=null;using(var r=UnityWebRequest.Get(url)){r.timeout=30;r.redirectLimit=0;r.SetRequestHeader("Cookie",cookie);r.SetRequestHeader("Cache-Control","no-store");requests.Add(r);yield return r.SendWebRequest();requests.Remove(r);if(cancel)yield break;string absolute=new Uri(url).AbsolutePath;bool terrain=(absolute.EndsWith(".mvt")||absolute.EndsWith(".webp")||absolute.Contains("/topo/contours/")||absolute.EndsWith(".pbf"))&&!absolute.EndsWith("/0-255.pbf");bool permittedAbsence=(r.responseCode==204||r.responseCode==404)&&terrain;
// Any failure sets the shared error, stopping all workers; 1610612736 is 1.5 × 1024³. Encryption
// runs on the thread pool to a file named by the URL hash, and the plaintext is zeroed even if
// writing throws.
if(!permittedAbsence&&(r.result!=UnityWebRequest.Result.Success||r.responseCode!=200)){error=r.responseCode==401||r.responseCode==403?"Maps access expired. Reconnect and download again.":"A map resource could not download. Your previous regions are safe; retry when connected.";yield break;}bytes=permittedAbsence?Array.Empty<byte>():r.downloadHandler.data;}size+=bytes.Length;if(size>1610612736L){Array.Clear(bytes,0,bytes.Length);error="This download exceeds 1.5 GB. Select a smaller region.";yield break;}var task=Task.Run(()=>{try{HubOfflineCipher.Write(Path.Combine(stage,HubOfflineCipher.Hash(url)+".nhe"),bytes,key,id+"/"+url);}finally{Array.Clear(bytes,0,bytes.Length);}});while(!task.IsCompleted)yield return null;if(task.IsFaulted){error="The encrypted region could not be saved. Check free disk space.";yield break;}
// E.g. 250 of 1000 URLs finished gives Progress 0.25.
finished++;Progress=(float)finished/plan.urls.Count;Status="Downloading & encrypting · "+finished+" / "+plan.urls.Count+" · "+(size/1048576.0).ToString("F1")+" MB";Changed?.Invoke();
}}finally{workers--;}}
}finally{Cleanup();}
// Runs on every exit; if nothing was committed it deletes the vault key, the stage folder and
// final, which exists when the rename worked but the index save failed; Busy resets last.
void Cleanup(){Array.Clear(key,0,key.Length);cookie=null;if(!committed){try{HubOfflineVault.Delete(KeySlot(user,id));if(Directory.Exists(stage))Directory.Delete(stage,true);if(Directory.Exists(final))Directory.Delete(final,true);}catch{Status+=" Some encrypted partial files could not be removed.";}}Busy=false;Changed?.Invoke();}}
/// <summary>
/// Quitting aborts in-flight requests so workers stop.
/// </summary>
void OnApplicationQuit(){Cancel();}}
}
