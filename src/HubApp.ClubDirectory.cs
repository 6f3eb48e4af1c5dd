/*
 * Builds the club directory screen: a filtered, paged list of clubs with a featured card, a tile
 * map with club pins that can expand to fill the window, and a profile book for one club. The
 * three render closures (filters, list, book) read a shared query and preferences object and the
 * club service's data, and each user action edits that state and then re-renders. Opening a club
 * runs through a single closure that syncs the selection across list, map pins, book and service.
 * A refresh closure, handed to a binding component, re-renders only when the service's club array
 * reference changes.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
public sealed partial class HubApp : MonoBehaviour
{
/// <summary>
/// Every call rebuilds the whole screen from scratch, but query, selection, book and full-map state
/// live in fields, so they survive across rebuilds.
/// </summary>
private void ClubDirectory()
    {
        var service = GetComponent<HubClubs>();
        var query=directoryQuery;
        // The saved-clubs file sits beside PreferencesPath when one is set, and otherwise comes
        // from the per-username location.
        var prefsPath=PreferencesPath!=null?System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PreferencesPath),"club-saved.json"):HubClubDirectoryPreferences.ForUser(account.Username);
        // The resolved path doubles as an account key: when it changes, the preferences are
        // reloaded and the query, selection and open book are reset, so one account's filters and
        // open profile never carry over to another.
        if(directoryPreferences==null||directoryAccountKey!=prefsPath){directoryAccountKey=prefsPath;directoryPreferences=HubClubDirectoryPreferences.Read(prefsPath);query=directoryQuery=new HubClubDirectoryQuery();directorySelectedId=null;clubBookId=null;}
        var preferences=directoryPreferences;
        DirectoryShell();var atlasViewport=screen.gameObject.AddComponent<HubClubAtlasViewport>();

        // These are declared null first so that button lambdas created below can call them; they
        // are assigned before any of those buttons can be clicked.
        Action renderFilters=null,renderNews=null;
        var navButtons=new Button[3];string[] tabNames={"Directory","My clubs","Saved"};
        // scope copies i so that each lambda keeps its own tab index; the buttons land at x 700,
        // 815 and 930. Changing scope returns to the first page, because the old page may no
        // longer exist.
        for(int i=0;i<3;i++){int scope=i;navButtons[i]=DirectoryButton(screen,"Club scope "+tabNames[i],tabNames[i],700+i*115,46,105,31,()=>{query.Scope=scope;query.Page=0;renderNews();},query.Scope==i,true);}
        DirectoryButton(screen,"Back to the map","Map menu",1061,46,115,31,()=>Navigate("Welcome"),false,true);
        DirectoryButton(screen,"Clubs styles","Styles",1185,46,90,31,SwapTheme,false,true);
        DirectoryButton(screen,"Clubs settings","Settings",1283,46,104,31,()=>Navigate("Settings"),false,true);
        NewsText(screen,"Find your riding community",48,118,845,49,32,true).fontStyle=FontStyle.Bold;
        NewsText(screen,"THE CLUB ATLAS  /  PEOPLE. PLACES. TRAILS.",50,174,843,25,12,false,newsMuted);

        var feature=Rect(screen,"Featured club",44,210,866,225);
        var count=NewsText(screen,"",237,454,480,25,13,false,newsMuted);
        Flat(screen,"Club index banner",44,448,177,34,directoryGreen);NewsText(screen,"CLUB INDEX",59,455,151,24,15,true,ivory).fontStyle=FontStyle.Bold;
        // Refresh is disabled while the service is busy, as set in the refresh closure below.
        var retry=DirectoryButton(screen,"Refresh clubhouse","↻ Refresh",803,449,107,31,service.Refresh,false,false);firstControl=retry;
        var searchSlot=Flat(screen,"Search clubs",44,490,244,30,Color.white).rectTransform;searchSlot.GetComponent<Image>().raycastTarget=true;
        var search=searchSlot.gameObject.AddComponent<InputField>();search.targetGraphic=searchSlot.GetComponent<Image>();
        search.textComponent=NewsText(searchSlot,"",9,6,226,22,13,false);search.characterLimit=100;
        // SetTextWithoutNotify restores the saved search without firing a change event.
        search.placeholder=NewsText(searchSlot,"Search clubs or riding areas",9,6,226,22,13,false,newsMuted);search.SetTextWithoutNotify(query.Search);
        var filters=Rect(screen,"Directory filter controls",298,490,612,31);
        var articles=NewsScroll(screen,"Club directory rows",44,532,866,280);
        var pageLabel=NewsText(screen,"",48,837,380,21,12,false,newsMuted);
        // Page bounds are enforced by the interactable flags that renderNews sets on these two
        // buttons, not by these handlers.
        var previous=DirectoryButton(screen,"Previous directory page","‹",733,827,37,31,()=>{query.Page--;renderNews();},false,false);
        var next=DirectoryButton(screen,"Next directory page","›",873,827,37,31,()=>{query.Page++;renderNews();},false,false);
        var pageNumber=NewsText(screen,"",782,835,80,21,13);pageNumber.alignment=TextAnchor.MiddleCenter;
        var edition=NewsText(screen,"",428,837,291,21,10,false,newsMuted);

        Flat(screen,"Forest map header",936,105,474,39,directoryGreen);NewsText(screen,"Club map",951,114,274,28,18,false,ivory).fontStyle=FontStyle.Bold;
        var mapSlot=Rect(screen,"Club map column",946,151,454,684);
        var view=Rect(mapSlot,"Native club map",0,0,454,684);Stretch(view,0,0,0,0);
        var mapImage=view.gameObject.AddComponent<RawImage>();mapImage.color=HubTheme.Hex("E6E5D5");mapImage.raycastTarget=true;
        view.gameObject.AddComponent<RectMask2D>();
        // The same start position (44.9, -89.7, zoom 5.6) is reused by the "All clubs" button in
        // the full-window toolbar.
        var map=view.gameObject.AddComponent<HubNativeTileExplorer>();map.image=mapImage;map.memoryOnlyView=true;map.journal=new HubMapJournal{lat=44.9,lon=-89.7,zoom=5.6};
        map.loading=NewsText(view,"Opening the ZALMEVEL trail map…",16,75,390,140,17,true);
        map.connection=NewsText(screen,"",946,842,454,16,10,false,newsMuted);map.position=NewsText(screen,"",946,858,454,11,9,false,newsMuted);
        // The pin layer is stretched over the map view so that pin positions line up with the
        // tiles.
        var mapPins=Rect(view,"Club map markers",0,0,454,684);Stretch(mapPins,0,0,0,0);var projection=mapPins.gameObject.AddComponent<HubClubMapPins>();projection.map=map;
        var zoomControls=Rect(view,"Club map zoom controls",0,18,34,80);Right(zoomControls,48,18);
        NewsLink(zoomControls,"Club map zoom in","+",0,0,34,33,()=>map.Zoom(1),14);NewsLink(zoomControls,"Club map zoom out","−",0,40,34,33,()=>map.Zoom(-1),14);

        // The full-window layer is parented to the screen's parent, so it can cover the whole
        // 1440×900 canvas and not just the directory screen.
        var full=Rect(screen.parent,"Clubs full window map",0,0,1440,900);Stretch(full,0,0,0,0);
        var tools=Rect(full,"Club full map toolbar",0,0,1440,900);Stretch(tools,0,0,0,0);
        // The toolbar is pinned to the top edge at 53 units high; the map is inset by this same 53
        // when it is full-window.
        var toolbar=Flat(tools,"Club full map forest toolbar",0,0,1440,53,directoryGreen);toolbar.rectTransform.anchorMin=new Vector2(0,1);toolbar.rectTransform.anchorMax=Vector2.one;toolbar.rectTransform.offsetMin=new Vector2(0,-53);toolbar.rectTransform.offsetMax=Vector2.zero;
        NewsText(tools,"ZALMEVEL / CLUBS ON THE TRAIL",220,17,570,24,14,false,ivory);
        var book=Rect(screen,"Club public profile book",32,204,902,584);
        var bookCover=book.gameObject.AddComponent<RawImage>();bookCover.texture=Resources.Load<Texture2D>("Artwork/scrapbook-hd");bookCover.raycastTarget=true;
        var title=NewsText(book,"",26,18,790,33,20,true);
        NewsLink(book,"Close club profile","×",839,15,40,31,()=>{clubBookId=null;book.gameObject.SetActive(false);});
        var left=NewsScroll(book,"Club profile story",22,65,407,492);var right=NewsScroll(book,"Club profile pages",470,103,405,454);var tabs=Rect(book,"Enabled club services",470,60,405,34);
        book.gameObject.SetActive(clubBookId!=null);
        // The order matters here: full is activated before the view moves into it and is
        // deactivated only after the view has moved back. The view becomes the first sibling so
        // the toolbar and attribution draw over it. RefreshViewport runs last because the view's
        // size has changed.
        Action<bool> mode=on=>{
            clubMapFull=on;
            if(on)full.gameObject.SetActive(true);
            view.SetParent(on?full:mapSlot,false);
            Stretch(view,0,on?53:0,0,0);
            if(on)view.SetAsFirstSibling();
            tools.gameObject.SetActive(on);
            if(!on)full.gameObject.SetActive(false);
            map.RefreshViewport();
        };
        DirectoryButton(screen,"Full window club map","Full screen ↗",1257,110,140,29,()=>mode(true),false,true);
        DirectoryButton(tools,"Exit full window club map","← Directory",17,12,180,30,()=>mode(false),false,true);
        Right((RectTransform)DirectoryButton(tools,"Club map all clubs","All clubs",0,12,130,30,()=>map.GoTo(44.9,-89.7,5.6),false,true).transform,310,12);
        Right((RectTransform)DirectoryButton(tools,"Close full club map","Exit full screen ↙",0,12,165,30,()=>mode(false),false,true).transform,180,12);
        // The attribution strip is anchored to the bottom edge and is 27 units high.
        var attribution=Flat(tools,"Club map attribution",0,0,1440,27,newsPaper).rectTransform;attribution.anchorMin=Vector2.zero;attribution.anchorMax=new Vector2(1,0);attribution.pivot=Vector2.zero;attribution.offsetMin=Vector2.zero;attribution.offsetMax=new Vector2(0,27);
        NewsText(attribution,"© OpenStreetMap contributors · Protomaps · ZALMEVEL / VVMapping · USGS · ESA WorldCover/Copernicus · USDA FS",14,5,1380,18,10,false,newsMuted);
        var keys=full.gameObject.AddComponent<HubMapWindowKeys>();keys.Exit=()=>mode(false);keys.Toggle=()=>mode(!clubMapFull);
        // Reapplies the stored full-window state, so a rebuild keeps the map expanded if it was
        // expanded before.
        mode(clubMapFull);
        Action renderBook=null;
        // Leaves full-window mode, sets the selection on the list, the pins and the book, resets
        // to the given tab, and zooms the map to at least 7. The service detail load is requested
        // only when a different club is selected and a username is present.
        Action<HubClub,int> open=(club,tab)=>{if(clubMapFull)mode(false);directorySelectedId=club.id;projection.SelectedId=club.id;clubBookId=club.id;clubBookTab=tab;clubEventId=null;book.gameObject.SetActive(true);renderBook();if(club.HasLocation)map.GoTo(club.lat.Value,club.lon.Value,Math.Max(7,map.journal.zoom));renderNews();if(service.Selected?.id!=club.id&&account.Username!=null)service.Select(club.id);
        };
        // The cluster list grows by 33 per club, with a floor of 286; 12 clubs give a height of
        // 396. Choosing a club closes the popup before opening the club.
        projection.ClusterOpened=clubs=>{
            var popup=Flat(view,"Clubs at this location",34,61,376,349,directoryWhite).rectTransform;popup.GetComponent<Image>().raycastTarget=true;
            NewsText(popup,clubs.Length+" clubs at this location",14,11,303,27,16);DirectoryButton(popup,"Close club cluster","×",333,7,30,29,()=>Destroy(popup.gameObject),false,false);
            var list=NewsScroll(popup,"Cluster club choices",12,50,352,286);list.sizeDelta=new Vector2(352,Mathf.Max(286,clubs.Length*33));
            int row=0;foreach(var club in clubs.OrderBy(c=>c.name)){DirectoryButton(list,"Cluster club "+club.id,club.name,0,row++*33,350,30,()=>{Destroy(popup.gameObject);open(club,0);},false,false);}
        };
        renderBook=()=>{
            // If the club has dropped out of the current club list, the book closes. When the
            // service has loaded details for this club, its Selected record is used in place of
            // the list entry.
            if(book==null||clubBookId==null)return;var chosen=service.Clubs.FirstOrDefault(c=>c.id==clubBookId);if(chosen==null){clubBookId=null;book.gameObject.SetActive(false);return;}var club=service.Selected?.id==clubBookId?service.Selected:chosen;NewsClear(left);NewsClear(right);NewsClear(tabs);
            // Text down the left column stacks from the bottom y that each NewsBody call returns,
            // plus a gap, and the scroll height is kept at no less than 492.
            title.text=club.name;NewsPhoto(left,service,club,0,0,407,173,null);float y=NewsBody(left,club.county+" / "+(club.HasLocation?"Find us on the map":"Map location not published"),3,191,396,12,false,newsMuted)+14;
            if(!string.IsNullOrWhiteSpace(club.tagline))y=NewsBody(left,club.tagline,3,y,396,22,true)+15;
            y=NewsBody(left,club.about?.Length>0?club.about:club.summary,3,y,396,16)+18;
            if(SafeClubLink(club.website_url)){NewsLink(left,"Visit club website","Visit the club website ↗",3,y,395,28,()=>OpenClubLink(club.website_url));y+=43;}
            if(!string.IsNullOrWhiteSpace(club.public_email))y=NewsBody(left,club.public_email,3,y,396,14)+10;if(!string.IsNullOrWhiteSpace(club.public_phone))y=NewsBody(left,club.public_phone,3,y,396,14)+10;left.sizeDelta=new Vector2(407,Mathf.Max(492,y));
            // Profile is always available, while the other tabs depend on the club's services
            // flags. A stored tab that is out of range or unavailable falls back to Profile.
            string[] names={"Profile","Memberships","Events","Documents"};bool[] available={true,club.services?.memberships??false,club.services?.events??false,club.services?.documents??false};if(clubBookTab<0||clubBookTab>3||!available[clubBookTab])clubBookTab=0;
            // Visible tabs share 405 units evenly. With two tabs, each slot is 202.5 wide and each
            // link 196.5, at x 0 and 202.5, and an underline marks the current tab.
            int visible=0;for(int t=0;t<4;t++)if(available[t]){int tab=t;float width=405f/available.Count(v=>v);NewsLink(tabs,"Club service "+names[t],names[t],visible*width,0,width-6,28,()=>{clubBookTab=tab;clubEventId=null;renderBook();});if(t==clubBookTab)NewsRule(tabs,visible*width,32,width-6,1);visible++;}
            // The Profile tab uses only list data: why_join, then summary, then a default line. It
            // links to each other available tab, or shows a contact note when none is available.
            if(clubBookTab==0){float py=NewsBody(right,"A place to belong",0,3,405,26,true)+23;py=NewsBody(right,!string.IsNullOrWhiteSpace(club.why_join)?club.why_join:!string.IsNullOrWhiteSpace(club.summary)?club.summary:"Meet the people behind this club and learn how to get involved.",0,py,402,17)+25;if(club.tags?.Length>0)py=NewsBody(right,string.Join(" · ",club.tags),0,py,402,13,false,newsRust)+28;for(int t=1;t<4;t++)if(available[t]){int tab=t;NewsLink(right,"Explore club "+names[t],t==1?"Explore membership options →":t==2?"See rides & events →":"Open club documents →",0,py,402,32,()=>{clubBookTab=tab;renderBook();});py+=49;}if(!available.Skip(1).Any(v=>v))py=NewsBody(right,"Contact the club through its published profile to ask about joining or getting involved.",0,py,402,15)+20;right.sizeDelta=new Vector2(405,Mathf.Max(454,py));return;}
            // The other tabs need the service's loaded detail for this club, so until that arrives
            // they show the busy or status text.
            if(service.Selected?.id!=clubBookId){NewsBody(right,service.Busy?"Opening the club’s latest pages…":service.Status,0,12,402,17);return;}
            if(clubBookTab==1){NewsMemberships(right,club);return;}if(clubBookTab==2){NewsEvents(right,service,renderBook);return;}NewsDocuments(right,service);
        };

        renderFilters=()=>{NewsClear(filters);
            // The state list is "All states" followed by each distinct non-blank state in sorted
            // order. Picking a state clears the county and re-renders the filters, so the county
            // list narrows to that state. When a value isn't found, IndexOf gives -1, which is
            // clamped to 0, so an empty State shows "All states".
            var states=new[]{"All states"}.Concat(service.Clubs.Select(c=>c.state).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x=>x)).ToArray();var stateFilter=DirectoryDropdown(filters,"Club state filter",0,0,98,states,value=>{query.State=value=="All states"?"":value;query.County="";query.Page=0;renderFilters();renderNews();});stateFilter.SetValueWithoutNotify(Math.Max(0,Array.IndexOf(states,query.State)));stateFilter.RefreshShownValue();
            var counties=new[]{"All counties"}.Concat(service.Clubs.Where(c=>query.State==""||c.state==query.State).Select(c=>c.county).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x=>x)).ToArray();var county=DirectoryDropdown(filters,"Club county filter",108,0,141,counties,value=>{query.County=value=="All counties"?"":value;query.Page=0;renderNews();});county.SetValueWithoutNotify(Math.Max(0,Array.IndexOf(counties,query.County)));county.RefreshShownValue();
            // The dropdown allows one choice, which is stored as the only entry in
            // query.Activities, and "Any activity" leaves that collection empty.
            var activities=new[]{"Any activity","ATV / UTV","Snowmobile","Motorcycle","Non-motorized"};var activity=DirectoryDropdown(filters,"Club activity filter",259,0,139,activities,value=>{query.Activities.Clear();if(value!="Any activity")query.Activities.Add(value);query.Page=0;renderNews();});activity.SetValueWithoutNotify(Math.Max(0,Array.IndexOf(activities,query.Activities.FirstOrDefault())));activity.RefreshShownValue();
            // The mapping is: A–Z gives Sort 0 ascending, Z–A gives Sort 0 descending, and County
            // gives Sort 1. The reverse mapping picks the option that is shown.
            var sort=DirectoryDropdown(filters,"Club sort order",408,0,116,new[]{"Name A–Z","Name Z–A","County A–Z"},value=>{query.Sort=value=="County A–Z"?1:0;query.Descending=value=="Name Z–A";query.Page=0;renderNews();});sort.SetValueWithoutNotify(query.Sort==1?2:query.Descending?1:0);sort.RefreshShownValue();
            // The search box is cleared without notify because query.Clear has already reset the
            // search term.
            DirectoryButton(filters,"Clear club filters","Reset",534,0,78,30,()=>{query.Clear();search.SetTextWithoutNotify("");renderFilters();renderNews();},false,false);
        };

        // all holds every match and shown holds one page of 8. The featured club is the selected
        // one if it is still in all, and otherwise the first club on this page.
        renderNews=()=>{NewsClear(articles);NewsClear(feature);var all=query.Apply(service.Clubs,preferences);var shown=query.Slice(all,8);count.text=all.Length+" clubs"+(query.Area!=null?" / visible map area":" / "+(query.State.Length>0?query.State:"All states"));var chosen=all.FirstOrDefault(c=>c.id==directorySelectedId)??shown.FirstOrDefault();
            if(chosen!=null){HubClub c=chosen;NewsPhoto(feature,service,c,0,0,548,225,()=>open(c,0));Flat(feature,"Featured club introduction",548,0,318,225,HubTheme.Hex("EAE2CE"));AtlasNumber(feature,"Featured club number",Array.IndexOf(all,chosen)+1,529,12,38);
            // Browsing wraps around: at index 0 of 5 clubs, a step of -1 gives (0-1+5)%5 = 4. The
            // arrows are disabled when there are fewer than two matches.
            Action<int> browse=step=>{int index=(Array.IndexOf(all,chosen)+step+all.Length)%all.Length;var n=all[index];directorySelectedId=n.id;if(n.HasLocation)map.GoTo(n.lat.Value,n.lon.Value,7.4);renderNews();};DirectoryButton(feature,"Previous featured club","‹",12,176,35,31,()=>browse(-1),true,false).interactable=all.Length>1;DirectoryButton(feature,"Next featured club","›",53,176,35,31,()=>browse(1),true,false).interactable=all.Length>1;
            NewsText(feature,c.name,580,16,269,75,26,true).fontStyle=FontStyle.Bold;NewsText(feature,c.county+(string.IsNullOrWhiteSpace(c.state)?"":" · "+c.state),581,95,268,24,12,false,newsRust);NewsText(feature,ShortCopy(!string.IsNullOrWhiteSpace(c.tagline)?c.tagline:!string.IsNullOrWhiteSpace(c.why_join)?c.why_join:c.summary,115),581,126,263,48,14);
            DirectoryButton(feature,"Explore featured club","Explore this club →",580,181,268,32,()=>open(c,0),true,false);}else{NewsBody(feature,service.Busy?"Opening the club atlas…":"No clubs match these filters. Try another county or reset your search.",22,55,802,23,true);}
            // Rows fill two columns. Row i sits at x (i%2)*440 and y (i/2)*70, so i=5 lands at
            // (440, 140).
            for(int i=0;i<shown.Length;i++){var c=shown[i];float x=(i%2)*440,y=(i/2)*70;bool selected=c.id==directorySelectedId;var row=Flat(articles,"Club directory row "+c.id,x,y,426,68,selected?HubTheme.Hex("E5EBD8"):new Color(1,1,1,.34f)).rectTransform;row.GetComponent<Image>().raycastTarget=true;var rowButton=row.gameObject.AddComponent<Button>();rowButton.targetGraphic=row.GetComponent<Image>();rowButton.onClick.AddListener(()=>open(c,0));
                // The star toggles the saved state and writes the file right away. A failed save
                // is reported in the edition line, and the list is re-rendered either way.
                NewsPhoto(row,service,c,4,5,110,57,null);DirectoryBadge(row,service,c,93,40,23);NewsText(row,c.name,126,6,266,25,17,true).fontStyle=FontStyle.Bold;NewsText(row,c.county+(string.IsNullOrWhiteSpace(c.state)?"":" · "+c.state),126,32,264,18,12,false,newsMuted);NewsText(row,c.activities?.Length>0?DirectoryActivities(c):ShortCopy(c.summary,48),126,50,266,17,10,false,newsMuted);DirectoryButton(row,"Save club "+c.id,preferences.Contains(c.id)?"★":"☆",395,4,27,28,()=>{preferences.Toggle(c.id);if(!preferences.Save(prefsPath))edition.text="Could not save clubs on this device.";renderNews();},false,false);NewsRule(row,0,67,426,1);}
            if(shown.Length==0)NewsText(articles,"Try a different search or choose All clubs.",12,16,820,34,15,false,newsMuted);
            // For 19 matches on Page 1, pages is (19+7)/8 = 3 and the label reads "9–16 of 19
            // clubs". With zero matches, pages stays at 1.
            articles.sizeDelta=new Vector2(866,280);articles.anchoredPosition=Vector2.zero;var pages=Math.Max(1,(all.Length+7)/8);pageLabel.text=all.Length==0?"0 clubs":(query.Page*8+1)+"–"+(query.Page*8+shown.Length)+" of "+all.Length+" clubs";pageNumber.text=(query.Page+1)+" / "+pages;previous.interactable=query.Page>0;next.interactable=query.Page+1<pages;
            // Map pins get every filtered match, not just the current page.
            for(int i=0;i<navButtons.Length;i++)navButtons[i].GetComponent<Image>().color=query.Scope==i?HubTheme.Hex("416347"):new Color(1,1,1,.035f);projection.SetClubs(all,c=>open(c,0),NewsMapPin);projection.SelectedId=directorySelectedId;atlasViewport.Refresh();};
        search.onValueChanged.AddListener(value=>{query.Search=value;query.Page=0;renderNews();});
        // This sets the query area to the map's bounds over its full rect, and the count label
        // then switches to "visible map area".
        DirectoryButton(view,"Search club map area","Search this map area",16,14,193,28,()=>{query.Area=map.BoundsBetween(Vector2.zero,((RectTransform)map.transform).rect.size);query.Page=0;
            renderFilters();renderNews();},false,false);
        // last holds the club array reference that was last rendered, so a refresh with unchanged
        // data skips rebuilding the filters and the list.
        HubClub[] last=null;
        // edition is checked with Unity's null check, which returns early once the screen objects
        // have been destroyed.
        Action refresh=()=>{if(edition==null)return;
            // The open book is re-rendered on every refresh, so its service tabs can move from the
            // busy text to loaded content.
            edition.text=service.Busy?"Updating clubs…":"Live · clubs.zalmevel.example";retry.interactable=!service.Busy; if(last!=service.Clubs){last=service.Clubs;renderFilters();renderNews();}if(clubBookId!=null)renderBook();atlasViewport.Refresh();};
        var binding=screen.gameObject.AddComponent<HubClubDirectoryBinding>();binding.service=service;binding.refresh=refresh;
        // Since last is still null, the first call renders the filters and the list for any
        // non-null club array.
        refresh();
        map.SelectionChanged=(name,body)=>map.connection.text=name;
        if(styleGallery)DrawStyleGallery();
        else if(service.Clubs.Length==0&&!service.Busy)service.Refresh();
        focusPending=true;
    }
}}
