/*
 * Shows a pannable, zoomable map inside a RawImage, drawn by a HubNativeTileSession either from a
 * live maps account or from an encrypted saved region. Connect checks sign-in and may open a saved
 * region instead. Otherwise it trades a site ticket for a session cookie, loads the style through
 * FetchStyle, and only then creates the session. Update polls the pending render task, uploads
 * finished pixels into a texture, starts a new render when the view is dirty, and shifts the last
 * frame through uvRect so panning looks immediate between renders. Pointer handlers move the
 * camera stored in the journal through GoTo, which clamps the values, marks the view dirty and
 * schedules a delayed save. The requests set and the disposed flag let OnDisable abort web calls
 * in flight and stop coroutines at their next check.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.Networking; using UnityEngine.UI; using Newtonsoft.Json; using Newtonsoft.Json.Linq; using UltimateClean; namespace Zalmevel.CentralHub { public sealed class HubNativeTileExplorer : MonoBehaviour, IBeginDragHandler,IDragHandler,IEndDragHandler,IScrollHandler,IPointerClickHandler,IPointerDownHandler {
/// <summary>
/// Stays "live" until FetchStyle hashes the versions response or an opened region supplies its
/// manifest revision; it is passed into every style build and download.
/// </summary>
string revision = "live";
string style;
/// <summary>
/// Feature JSON sent with every render request; ReadSelection fills it and ClearSelection resets
/// it.
/// </summary>
string selection = HubNativeMapStyle.EmptySelection;
public RawImage image; public Text loading,connection,position; public Action<JArray> SearchResults;
public Action<string,string> SelectionChanged;
public Action JournalChanged;
public bool SelectingArea{get;private set;}
public Action<HubMapBounds> AreaSelected;
public RectTransform areaOutline; Vector2 areaStart;
HubOfflineReader offlineReader;
public HubOfflineRegion OfflineRegion{get;private set;}
/// <summary>
/// Each web request is added before its yield and removed after, so OnDisable and OpenRegion can
/// abort only the ones still pending.
/// </summary>
readonly HashSet<UnityWebRequest>requests=new HashSet<UnityWebRequest>();
/// <summary>
/// Set only by LiveMap; once true, an offline session with saved regions no longer auto-opens the
/// first region.
/// </summary>
bool preferLive;
public bool memoryOnlyView;
public string SelectedName{get;private set;}
/// <summary>
/// Night is off and roads, trails and labels are on, whatever the journal toggles are, so estimates
/// do not depend on the current display settings.
/// </summary>
public HubOfflinePlan EstimateArea(HubMapBounds b,int detail)=>HubOfflinePlan.Create(HubNativeMapStyle.Build(masterStyle,false,true,true,true,revision),b,detail);
string sessionCookie;
public HubMapJournal journal; public string journalPath;
/// <summary>
/// work is the render in progress; shown is the last frame applied to the texture, and its centre
/// and zoom drive the uvRect offset in Update.
/// </summary>
HubNativeTileSession session; Task<HubNativeTileSession.Frame> work; HubNativeTileSession.Frame shown;
/// <summary>
/// opening blocks Retry and Refresh while Connect runs; failed halts rendering until a frame or
/// RebuildStyle clears it; saveAt of zero means no save is pending.
/// </summary>
Texture2D texture; string masterStyle; Vector2?tap; bool opening,dragged,dirty,failed,disposed; float nextRender,saveAt,nextRefresh;
/// <summary>
/// Set to 2 when the screen is at least 1400 pixels tall; texture size is frame size times this
/// ratio.
/// </summary>
int pixelRatio=1;
public bool HasRendered=>shown!=null && !failed;
public int OfflineResourceRequests=>offlineReader?.Requests??0;
public int OfflineMissingResources=>offlineReader?.Missing??0;
public string[] OfflineMissingUrls=>offlineReader?.MissingUrls ?? Array.Empty<string>();
/// <summary>
/// True only on the live map with a cookie and a loaded style, so downloads cannot start from an
/// opened region.
/// </summary>
public bool CanDownload=>OfflineRegion==null && sessionCookie!=null && masterStyle!=null;
public HubOfflineMaps Offline=>GetComponentInParent<HubApp>().GetComponent<HubOfflineMaps>();
string User=>GetComponentInParent<HubApp>().GetComponent<HubSignIn>().Username;
public void CancelArea(){SelectingArea=false;areaOutline?.gameObject.SetActive(false);connection.text="Drag to explore · scroll to zoom";}
public void SelectArea()
{
// Outside the live map, the user gets a message through SelectionChanged instead of entering
// selection mode.
if(!CanDownload)
{
SelectionChanged?.Invoke("Connect to download","Return to the live map before selecting a new region.");
return;
}
SelectingArea=true;
connection.text="Drag a rectangle on the map to choose your offline area.";
}
public void DownloadArea(string name,HubMapBounds bounds,int detail,HubOfflineRegion replace=null)
{
// The live style, revision and cookie travel with the request; a non-null replace names an
// existing region to overwrite.
Offline.Download(User,name,bounds,detail,masterStyle,revision,sessionCookie,replace);
}
public void OpenRegion(HubOfflineRegion region)
{
var signIn=GetComponentInParent<HubApp>().GetComponent<HubSignIn>();
// Without a signed-in user whose maps access is confirmed, the call returns without changing
// anything.
if(signIn.Username==null || signIn.MapsActive!=true)return;
try
{
var reader=Offline.Open(User,region);
// Pending live requests and coroutines are stopped before the reader is installed, so a live
// connect still in progress cannot later replace the offline session.
foreach(var pending in requests.ToArray())pending.Abort();
requests.Clear();
StopAllCoroutines();
// Clearing opening lets Retry run again later; clearing disposed re-enables the checks after each
// yield.
session?.Dispose();session=null;shown=null;work=null;opening=failed=disposed=false;
// A null cookie makes CanDownload false for as long as the region is shown.
offlineReader=reader;OfflineRegion=region;sessionCookie=null;
masterStyle=reader.Manifest.masterStyle;revision=reader.Manifest.revision;
pixelRatio=Screen.height>=1400?2:1;session=new HubNativeTileSession(null,pixelRatio,reader);
// The region id is kept in the journal so the next Connect reopens this region; RebuildStyle now
// adds the boundary layer.
journal.offlineRegionId=region.id;RebuildStyle();
// In camera units Y grows southward, so south minus north is positive.
var regionWidth=HubMapCamera.X(region.bounds.east)-HubMapCamera.X(region.bounds.west);
var regionHeight=HubMapCamera.Y(region.bounds.south)-HubMapCamera.Y(region.bounds.north);
// Takes the smaller of the width and height fit ratios and then its base-2 log, with a 0.1 margin;
// a 1024-pixel render and a region width of 1/1024 give log2(2048)=11, so 10.9.
var fitZoom=Math.Log(Math.Min(RenderWidth/(512.0*regionWidth),RenderHeight/(512.0*regionHeight)),2)-.1;
GoTo((region.bounds.north+region.bounds.south)/2,
(region.bounds.west+region.bounds.east)/2,
Math.Min(region.maxZoom,fitZoom));
// Placeholder until Update applies the first frame and resets the colour to white.
image.texture=null;image.color=HubTheme.Hex("F1E8D0");loading.text="Opening encrypted region…";
}
catch(Exception ex){Fail(ex.Message);}
}
/// <summary>
/// Forgetting the remembered region makes the next Connect go online.
/// </summary>
public void LiveMap(){preferLive=true;journal.offlineRegionId=null;Retry();}
RectTransform View=>(RectTransform)transform;
/// <summary>
/// Shrinks the render to fit 1900 by 1200 while keeping the aspect ratio; a 3800×1000 view gives
/// min(1, 0.5, 1.2)=0.5, so it renders 1900×500.
/// </summary>
float RenderScale=>Mathf.Min(1,1900/Mathf.Max(1,View.rect.width),1200/Mathf.Max(1,View.rect.height));
int RenderWidth=>Mathf.Clamp(Mathf.CeilToInt(View.rect.width*RenderScale),64,1900);
int RenderHeight=>Mathf.Clamp(Mathf.CeilToInt(View.rect.height*RenderScale),64,1200);
/// <summary>
/// Returns an offset from the view centre in view units, since dividing by RenderScale turns render
/// pixels back into view units; longitude is wrapped and y is negated, so points north of centre
/// come out positive.
/// </summary>
public Vector2 ProjectLocation(double lat,double lon){var scale=HubMapCamera.Scale(journal.zoom)/RenderScale;return new Vector2((float)(HubMapCamera.WrappedOffset(HubMapCamera.X(lon)-HubMapCamera.X(journal.lon))*scale),(float)(-(HubMapCamera.Y(lat)-HubMapCamera.Y(journal.lat))*scale));}
void Start(){Retry();if(Array.IndexOf(Environment.GetCommandLineArgs(),"--offline-map-check")>=0 || Array.IndexOf(Environment.GetCommandLineArgs(),"--offline-map-reopen-check")>=0)gameObject.AddComponent<HubOfflineMapCheck>().Initialize(this);}
/// <summary>
/// Ignored while a connect is running; otherwise it drops all live and offline state and starts
/// Connect again.
/// </summary>
public void Retry(){if(opening)return;session?.Dispose();session=null;offlineReader=null;OfflineRegion=null;sessionCookie=null;shown=null;work=null;disposed=failed=false;opening=true;StartCoroutine(Connect());}
IEnumerator Connect(){
loading.text="Unfolding your field map…";connection.text="Connecting to ZALMEVEL Maps…";
var signIn=GetComponentInParent<HubApp>()?.GetComponent<HubSignIn>();
if(signIn==null || signIn.Username==null || signIn.MapsActive!=true){Fail("Maps access has not been confirmed. Return to the welcome map and refresh your account.");yield break;}
var regions=HubOfflineMaps.Regions(signIn.Username);var saved=regions.FirstOrDefault(r=>r.id==journal.offlineRegionId);
// A remembered region wins; failing that, an offline session opens the first saved region unless
// LiveMap asked for the live map.
if(saved!=null || (!preferLive && signIn.IsOfflineSession && regions.Length>0)){OpenRegion(saved??regions[0]);yield break;}
// disposed is checked after every yield because OnDisable can run while the coroutine is
// suspended.
string ticket=null;yield return signIn.SiteSession("maps",value=>ticket=value);if(disposed)yield break;
if(string.IsNullOrEmpty(ticket)){Fail("Your Maps session could not be connected. Retry when online.");yield break;}
string cookie=null;
using(var request=new UnityWebRequest("https://maps.zalmevel.example/accounts/zalmevel/native-session/","POST")){
request.downloadHandler=new DownloadHandlerBuffer();request.uploadHandler=new UploadHandlerRaw(Array.Empty<byte>());request.SetRequestHeader("Authorization","Bearer "+ticket);
// With redirectLimit at 0 the 302 or 303 response itself is read and its Set-Cookie kept; the
// ticket is dropped once sent.
request.redirectLimit=0;request.timeout=15;requests.Add(request);yield return request.SendWebRequest();requests.Remove(request);ticket=null;
// Takes the alphanumeric sessionid value, found at the header start or after a comma or semicolon,
// and rebuilds it as a Cookie header value.
var set=Regex.Match(request.GetResponseHeader("Set-Cookie")??"","(?:^|[,;]\\s*)sessionid=([A-Za-z0-9]+)");if(set.Success)cookie="sessionid="+set.Groups[1].Value;
// Any status other than 200, 302 or 303 discards the cookie even if the header carried one.
if(request.responseCode!=200 && request.responseCode!=302 && request.responseCode!=303)cookie=null;
}
if(disposed)yield break;if(cookie==null){Fail("We could not open your Maps account. Return to the welcome map and sign in again.");yield break;}
sessionCookie=cookie;
// FetchStyle leaves masterStyle unchanged on failure, so null here means no style was ever loaded.
yield return FetchStyle();if(disposed)yield break;if(masterStyle==null){Fail("The field map could not load. Check your connection and retry.");yield break;}
pixelRatio=Screen.height>=1400?2:1;sessionCookie=cookie;session=new HubNativeTileSession(cookie,pixelRatio,null);
// Schedules the first periodic style check 60 seconds later.
RebuildStyle();opening=false;dirty=true;nextRefresh=Time.unscaledTime+60;
}
/// <summary>
/// Runs four requests one after another; a failed or unparsable response keeps the previous
/// masterStyle or revision rather than clearing it.
/// </summary>
IEnumerator FetchStyle(){
string stylePayload=null,areaPayload=null;
using(var styleRequest=UnityWebRequest.Get(HubMasterCartography.StyleUrl))
{styleRequest.timeout=15;requests.Add(styleRequest);yield return styleRequest.SendWebRequest();requests.Remove(styleRequest);
if(styleRequest.result==UnityWebRequest.Result.Success)stylePayload=styleRequest.downloadHandler.text;}
using(var areaRequest=UnityWebRequest.Get(HubMasterCartography.AreasUrl))
{areaRequest.timeout=15;requests.Add(areaRequest);yield return areaRequest.SendWebRequest();requests.Remove(areaRequest);
if(areaRequest.result==UnityWebRequest.Result.Success)areaPayload=areaRequest.downloadHandler.text;}
// Both style and areas are required; if either is missing or the JSON is invalid, masterStyle
// keeps its old value.
if(stylePayload!=null && areaPayload!=null)
{try{masterStyle=HubMasterCartography.Compose(stylePayload,areaPayload);}catch(JsonException){}}
// Coverage needs the session cookie, and a failed coverage call keeps the style composed without
// it.
if(masterStyle!=null && sessionCookie!=null)
{
using(var coverageRequest=UnityWebRequest.Get("https://maps.zalmevel.example/api/map/coverage?band=state"))
{
coverageRequest.timeout=8;coverageRequest.redirectLimit=0;coverageRequest.SetRequestHeader("Cookie",sessionCookie);
requests.Add(coverageRequest);yield return coverageRequest.SendWebRequest();requests.Remove(coverageRequest);
if(coverageRequest.result==UnityWebRequest.Result.Success && coverageRequest.responseCode==200)
{try{masterStyle=HubMasterCartography.Coverage(masterStyle,coverageRequest.downloadHandler.text);}catch(JsonException){}}
}
}
using(var versionRequest=UnityWebRequest.Get("https://maps.zalmevel.example/api/mobile/map/versions"))
{
versionRequest.timeout=10;requests.Add(versionRequest);yield return versionRequest.SendWebRequest();requests.Remove(versionRequest);
// The revision is the SHA-256 of the versions body in Base64 with padding trimmed, so any change
// in that body yields a new revision.
if(versionRequest.result==UnityWebRequest.Result.Success)
{using(var hash=SHA256.Create())revision=Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(versionRequest.downloadHandler.text))).TrimEnd('=');}
}
}
/// <summary>Packages carry an exact map style; never replace it with a live fetch on reconnect.</summary>
public void RefreshMap(){if(OfflineRegion!=null)SelectionChanged?.Invoke("Saved map snapshot","Use Saved regions → Download latest when connected to update this region.");else if(!opening)StartCoroutine(Refresh());}
/// <summary>
/// The next check is scheduled 60 seconds out whether or not the fetch succeeded.
/// </summary>
IEnumerator Refresh(){connection.text="Checking the published map…";yield return FetchStyle();if(!disposed && masterStyle!=null)RebuildStyle();nextRefresh=Time.unscaledTime+60;}
public void RebuildStyle()
{
if(masterStyle==null)return;
try
{
// Uses the journal's night, roads, trails and labels toggles, so changing any of them takes effect
// only after this is called again.
style=HubNativeMapStyle.Build(masterStyle,journal.night,journal.roads,journal.trails,journal.labels,revision);
if(OfflineRegion!=null)
{
// For a region, a GeoJSON source with a closed five-point rectangle and a dashed line layer are
// appended to mark the saved area's edge.
var parsedStyle=JObject.Parse(style);var b=OfflineRegion.bounds;
parsedStyle["sources"]["hub-saved-boundary"]=new JObject{["type"]="geojson",
["data"]=new JObject{["type"]="Feature",["properties"]=new JObject(),["geometry"]=new JObject{["type"]="LineString",
["coordinates"]=new JArray(new[]{new JArray(b.west,b.south),new JArray(b.east,b.south),new JArray(b.east,b.north),new JArray(b.west,b.north),new JArray(b.west,b.south)})}}};
((JArray)parsedStyle["layers"]).Add(new JObject{["id"]="hub-offline-edge",["type"]="line",["source"]="hub-saved-boundary",
["paint"]=new JObject{["line-color"]="#8b4930",["line-width"]=2,["line-dasharray"]=new JArray(3,2)}});
style=parsedStyle.ToString(Formatting.None);
}
// Clearing failed lets rendering resume after an earlier failure; SaveSoon persists the toggles.
dirty=true;failed=false;SaveSoon();
}
catch(Exception)
{Fail("The master map style could not be read. Retry the connection.");}
}
/// <summary>
/// Clearing opening lets Retry start over; rendering stays halted while failed is set.
/// </summary>
void Fail(string message){opening=false;failed=true;if(loading!=null)loading.text=message;if(connection!=null)connection.text="Map unavailable · Retry connection";}
/// <summary>
/// Saves the journal once the delay set by SaveSoon has passed, unless the view is memory-only.
/// </summary>
void Update(){if(disposed||journal==null)return;if(saveAt>0&&Time.unscaledTime>saveAt){saveAt=0;if(!memoryOnlyView)journal.Save(journalPath);}
// Result cannot block here because IsCompleted was checked; a frame error stops rendering through
// Fail.
if(work!=null && work.IsCompleted){var frame=work.Result;work=null;if(frame.error!=null)Fail(frame.error);else if(frame.pixels!=null)
{int w=frame.width*frame.ratio,h=frame.height*frame.ratio;
// The texture is recreated only when the pixel size changes, and the old one is destroyed.
if(texture==null || texture.width!=w || texture.height!=h){if(texture!=null)Destroy(texture);texture=new Texture2D(w,h,TextureFormat.RGBA32,false);texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;}
// After upload the frame's pixel buffer is zeroed and released so the rendered image is not kept
// in managed memory.
texture.LoadRawTextureData(frame.pixels);texture.Apply(false,false);Array.Clear(frame.pixels,0,frame.pixels.Length);frame.pixels=null;
image.texture=texture;image.color=Color.white;shown=frame;
loading.text="";failed=false;connection.text=OfflineRegion==null?"ZALMEVEL Outdoors · Hybrid · maps.zalmevel.example":"OFFLINE · "+OfflineRegion.name+" · saved "+OfflineRegion.savedUtc.Substring(0,10);
// A frame rendered for a tap carries the hit features, which ReadSelection turns into the
// selection.
if(frame.query!=null)ReadSelection(frame.query);}
}
if(session!=null && !failed && !opening){
int w=RenderWidth,h=RenderHeight;
// A resized view forces a new render at the new size.
if(shown!=null && (shown.width!=w || shown.height!=h))dirty=true;
if(dirty && work==null && Time.unscaledTime>=nextRender){
// Renders at most every 90 ms, one at a time; the pending tap is used by this render only, scaled
// from view units to render pixels.
dirty=false;nextRender=Time.unscaledTime+.09f;var query=tap;tap=null;
work=session.Render(style,selection,w,h,journal.lat,journal.lon,journal.zoom,query?.x*RenderScale,query?.y*RenderScale);
if(shown!=null)connection.text="Updating the field map…";
}
// Periodic style refresh applies only on the live map and waits for no render to be pending.
if(OfflineRegion==null && Time.unscaledTime>nextRefresh && work==null){nextRefresh=Time.unscaledTime+60;RefreshMap();}
}
if(shown!=null){
var scale=HubMapCamera.Scale(shown.zoom);
double dx=HubMapCamera.WrappedOffset(HubMapCamera.X(journal.lon)-HubMapCamera.X(shown.lon))*scale,dy=(HubMapCamera.Y(journal.lat)-HubMapCamera.Y(shown.lat))*scale;
var uvScale=Math.Pow(2,shown.zoom-journal.zoom);
float uvWidth=(float)(RenderWidth/(double)shown.width*uvScale),uvHeight=(float)(RenderHeight/(double)shown.height*uvScale);
// The negative height flips the texture vertically, with the rect centred on the offset position.
image.uvRect=new Rect((float)(.5+dx/shown.width)-uvWidth/2,(float)(.5+dy/shown.height)+uvHeight/2,uvWidth,-uvHeight);
}
// Invariant culture keeps a dot as the decimal separator; hemisphere letters replace the sign.
position.text=Math.Abs(journal.lat).ToString("F4",CultureInfo.InvariantCulture)+(journal.lat>=0?"° N   ":"° S   ")+Math.Abs(journal.lon).ToString("F4",CultureInfo.InvariantCulture)+(journal.lon>=0?"° E   ·   Z ":"° W   ·   Z ")+journal.zoom.ToString("F1",CultureInfo.InvariantCulture);
}
public void RefreshViewport()=>dirty=true;
/// <summary>
/// Each call pushes the save 0.4 s later, so a continuous drag is saved once after it stops.
/// </summary>
void SaveSoon()=>saveAt=Time.unscaledTime+.4f;
void Changed(){dirty=true;SaveSoon();}
public void Home(){
// Offline, the region is fitted the same way as in OpenRegion; otherwise a fixed default view is
// used.
if(OfflineRegion!=null){var b=OfflineRegion.bounds;
GoTo((b.north+b.south)/2,(b.west+b.east)/2,Math.Min(OfflineRegion.maxZoom,Math.Log(Math.Min(
RenderWidth/(512d*(HubMapCamera.X(b.east)-HubMapCamera.X(b.west))),RenderHeight/(512d*(HubMapCamera.Y(b.south)-HubMapCamera.Y(b.north)))),2)-0.1));
return;}
GoTo(45.75,-89.15,9.5);
}
public void GoTo(double lat,double lon,double zoom){
// Offline, the centre is clamped to the region bounds and zoom to its maxZoom before the general
// latitude limit and the 3 to 18 zoom range.
if(OfflineRegion!=null){lat=Math.Max(OfflineRegion.bounds.south,Math.Min(OfflineRegion.bounds.north,lat));lon=Math.Max(OfflineRegion.bounds.west,Math.Min(OfflineRegion.bounds.east,lon));
zoom=Math.Min(OfflineRegion.maxZoom,zoom);}
// Passing longitude through X and back normalizes it.
journal.lat=Math.Max(-HubMapCamera.LatitudeLimit,Math.Min(HubMapCamera.LatitudeLimit,lat));journal.lon=HubMapCamera.Longitude(HubMapCamera.X(lon));journal.zoom=Math.Max(3,Math.Min(18,zoom));Changed();
}
public void Zoom(double delta) { ZoomAt(delta,Vector2.zero); }
/// <summary>
/// Keeps the map point under offset fixed: if newScale is twice oldScale, the centre moves halfway
/// toward a point 100 pixels away.
/// </summary>
void ZoomAt(double delta,Vector2 offset){
var oldScale=HubMapCamera.Scale(journal.zoom);var zoom=Math.Max(3,Math.Min(18,journal.zoom+delta));
var newScale=HubMapCamera.Scale(zoom);
double x=HubMapCamera.X(journal.lon)+offset.x*RenderScale/oldScale-offset.x*RenderScale/newScale;
double y=HubMapCamera.Y(journal.lat)+offset.y*RenderScale/oldScale-offset.y*RenderScale/newScale;
GoTo(HubMapCamera.Latitude(y),HubMapCamera.Longitude(x),zoom);
}
/// <summary>
/// Measured from the pivot with y flipped to grow downward; callers subtract half the rect size to
/// get a centre offset, which holds when the pivot is the top-left corner.
/// </summary>
Vector2 Local(PointerEventData e){RectTransformUtility.ScreenPointToLocalPointInRectangle(View,e.position,e.pressEventCamera,out Vector2 local);return new Vector2(local.x,-local.y);}
/// <summary>
/// dragged is reset on each press, so only a click that ends a drag is ignored.
/// </summary>
public void OnPointerDown(PointerEventData e){dragged=false;if(SelectingArea){areaStart=Local(e);DrawArea(areaStart);}}
public void OnBeginDrag(PointerEventData e)=>dragged=true;
void DrawArea(Vector2 point)
{
if(areaOutline==null)return;
// Min corner and size make the outline work for a drag in any direction.
var min=Vector2.Min(areaStart,point);var size=Vector2.Max(areaStart,point)-min;
areaOutline.gameObject.SetActive(true);areaOutline.anchoredPosition=new Vector2(min.x,-min.y);areaOutline.sizeDelta=size;
}
public HubMapBounds BoundsBetween(Vector2 a,Vector2 b)
{
var scale=HubMapCamera.Scale(journal.zoom);
var size=View.rect.size;
// Corners are taken relative to the view centre, then converted to render pixels and world
// distance at the current zoom.
var first=Vector2.Min(a,b)-size*.5f;var second=Vector2.Max(a,b)-size*.5f;
return new HubMapBounds{
west=HubMapCamera.Longitude(HubMapCamera.X(journal.lon)+first.x*RenderScale/scale),
east=HubMapCamera.Longitude(HubMapCamera.X(journal.lon)+second.x*RenderScale/scale),
north=HubMapCamera.Latitude(HubMapCamera.Y(journal.lat)+first.y*RenderScale/scale),
south=HubMapCamera.Latitude(HubMapCamera.Y(journal.lat)+second.y*RenderScale/scale)};
}
/// <summary>
/// Delta is divided by the canvas scale factor to get view units; x is subtracted and y added so
/// the map follows the pointer.
/// </summary>
public void OnDrag(PointerEventData e){if(SelectingArea){DrawArea(Local(e));return;}var c=GetComponentInParent<Canvas>();var scale=HubMapCamera.Scale(journal.zoom);GoTo(HubMapCamera.Latitude(HubMapCamera.Y(journal.lat)+e.delta.y/c.scaleFactor*RenderScale/scale),HubMapCamera.Longitude(HubMapCamera.X(journal.lon)-e.delta.x/c.scaleFactor*RenderScale/scale),journal.zoom);}
public void OnEndDrag(PointerEventData e)
{
if(SelectingArea)
{
SelectingArea=false;areaOutline?.gameObject.SetActive(false);var end=Local(e);
// Selection mode ends either way, but drags of 20 units or less produce no bounds.
if(Vector2.Distance(end,areaStart)>20)AreaSelected?.Invoke(BoundsBetween(areaStart,end));
}
else Changed();
}
/// <summary>
/// Each scroll step zooms by 0.35 of its delta, clamped to two levels, anchored at the pointer.
/// </summary>
public void OnScroll(PointerEventData e){if(SelectingArea)return;ZoomAt(Mathf.Clamp(e.scrollDelta.y*.35f,-2,2),Local(e)-View.rect.size*.5f);}
/// <summary>
/// A double click zooms in one level at the pointer; a single click on a ready map stores a tap for
/// the next render's feature query.
/// </summary>
public void OnPointerClick(PointerEventData e){if(SelectingArea || dragged||e.button!=PointerEventData.InputButton.Left)return;var p=Local(e);if(e.clickCount>=2)ZoomAt(1,p-View.rect.size*.5f);else if(IsReady){tap=p;dirty=true;}}
public bool IsReady=>session!=null && !failed;
void ReadSelection(string json)
{
try
{
// Route features come first, then LineStrings, then others; OrderBy keeps the original order
// inside each group, and the first feature with a non-blank name or name:en is taken.
var best=JArray.Parse(json).OfType<JObject>().ToArray().OrderBy(
f=>(string)f["properties"]?["route_kind"]!=null?0:(string)f["geometry"]?["type"]=="LineString"?1:2).FirstOrDefault(
f=>!string.IsNullOrWhiteSpace((string)f["properties"]?["name"])||!string.IsNullOrWhiteSpace((string)f["properties"]?["name:en"]));
if(best==null)
{
SelectedName=null;
SelectionChanged?.Invoke("On the field map","No named feature at this point. Zoom closer or select a road, trail, lake, or place.");
return;
}
var p=(JObject)best["properties"];
SelectedName=(string)p["name:en"]??(string)p["name"];
var kind=(string)p["route_kind"]??(string)p["kind_detail"]??(string)p["kind"]??"Mapped feature";
var dataset=(string)p["dataset"]??(string)p["source"]??"ZALMEVEL / OpenStreetMap";
// Storing the feature and marking the view dirty makes the next render draw the selection.
selection=best.ToString(Formatting.None);dirty=true;
SelectionChanged?.Invoke(SelectedName,kind.Replace('_',' ')+"\n"+dataset+"\n\nPublished map data. Explore and compare with the source record.");
}
catch(JsonException)
{
SelectionChanged?.Invoke("Field notes","The feature details could not be read. Select another feature to retry.");
}
}
public void ClearSelection(){selection=HubNativeMapStyle.EmptySelection;SelectedName=null;dirty=true;}
public void PinView() {
// The new pin goes first and the list is cut to 24, so the oldest pin drops off; the default name
// uses local time.
var pins=journal.pins.ToList();pins.Insert(0,new HubMapPin {name=SelectedName ?? "Field view "+DateTime.Now.ToString("MMM d · HH:mm"),lat=journal.lat,lon=journal.lon,zoom=journal.zoom});
journal.pins=pins.Take(24).ToArray();journal.Save(journalPath);JournalChanged?.Invoke();
}
/// <summary>
/// An index out of range leaves the pins unchanged but still saves and raises JournalChanged.
/// </summary>
public void RemovePin(int index){journal.pins=journal.pins.Where((_,i)=>i!=index).ToArray();journal.Save(journalPath);JournalChanged?.Invoke();}
/// <summary>Asynchronously finds named Wisconsin places through the map search service.</summary>
public void Search(string query){if(OfflineRegion!=null){SelectionChanged?.Invoke("Exploring offline","Select named roads and places on the map, or use your pinned views. Online place search returns when you reconnect.");return;}if(!string.IsNullOrWhiteSpace(query))StartCoroutine(Find(query.Trim()));}
IEnumerator Find(string query)
{
connection.text="Searching Wisconsin places…";
var payload=new JObject{["query"]=query,["autocomplete"]=true}.ToString(Formatting.None);
using(var request=new UnityWebRequest("https://maps.zalmevel.example/api/mobile/navigation/search","POST"))
{
request.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(payload));request.downloadHandler=new DownloadHandlerBuffer();
request.SetRequestHeader("Content-Type","application/json");request.timeout=15;requests.Add(request);yield return request.SendWebRequest();requests.Remove(request);
if(disposed)yield break;
JArray results=null;string message="Search is unavailable. Retry when online.";
// Invalid JSON keeps results null and the default message; a message or error field in the
// response replaces that message.
try{var doc=JObject.Parse(request.downloadHandler.text);results=doc["places"] as JArray;message=(string)doc["message"]??(string)doc["error"]??message;}catch(JsonException){}
// Listeners always get an array, empty on failure, so they can clear old results.
SearchResults?.Invoke(results ?? new JArray());
connection.text=(results?.Count??0)>0?"Choose a place from the field notes.":message;
}
}
/// <summary>
/// Disabling marks the component disposed before aborting requests so suspended coroutines stop at
/// their next check, and ends a connect in progress so Retry can start a new one.
/// </summary>
void OnDisable(){disposed=true;opening=false;foreach(var request in requests)request.Abort();requests.Clear();session?.Dispose();session=null;sessionCookie=null;offlineReader=null;if(!memoryOnlyView)journal?.Save(journalPath);if(texture!=null)Destroy(texture);}
}
}
