/*
 * Draws the modal menus (quick navigation and style gallery) with their open and close animations,
 * the scrapbook photo frames and arrangement tools, a per-book undo/redo history, procedurally
 * built UI surfaces, and the refresh of the update dialog. Modals share openModal and
 * closingModal: OpenMenuAnimation records the panel, and CloseMenu runs a coroutine that plays
 * "Close", waits, clears the menu flags and redraws. Scrapbook edits go through EditBook, which
 * snapshots the book as JSON before the change and lets CommitBook compare it with the state
 * after. StepBookHistory swaps snapshots between the undo and redo lists, and restoringScrapbook
 * blocks commits while it does so. LoadSurfaces must run before Material or Pin, which use its
 * textures and rounded sprite.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Zalmevel.CentralHub {
public sealed partial class HubApp : MonoBehaviour {
 /// <summary>
 /// Builds a labelled slider bound to state.animationSpeed. Each change updates the readout, sets
 /// the speed of every Animator under screen and saves.
 /// </summary>
 private void MotionSlider(Transform parent,float x,float y){
  Label(parent,"Menu animation speed",x,y,380,32,20,theme.text,true);
  // The readout has one decimal place, so a speed of 1.04 shows as "1.0×".
  var valueLabel=Label(parent,state.animationSpeed.ToString("0.0")+"×",x+940,y,80,40,18,theme.text);
  var control=PackControl(theme.sliderControl,parent,"Animation speed",x+440,y+5,450,32);var slider=control.GetComponent<Slider>();
  // Child images named "Background" take the rule colour and all other slider images take the
  // accent colour.
  foreach(var image in control.GetComponentsInChildren<Image>(true))image.color=image.name=="Background"?theme.rule:theme.accent;
  if(slider.targetGraphic!=null)slider.targetGraphic.color=theme.accent;
  // The range is 0.7 to 1.5. The initial value is set without notification, so drawing the slider
  // neither saves nor touches the animators.
  slider.minValue=.7f;slider.maxValue=1.5f;slider.wholeNumbers=false;slider.SetValueWithoutNotify(state.animationSpeed);
  // Only animators that exist under screen now are changed. Menus opened later read the speed in
  // OpenMenuAnimation.
  slider.onValueChanged.AddListener(value=>{state.animationSpeed=value;valueLabel.text=value.ToString("0.0")+"×";foreach(var animator in screen.GetComponentsInChildren<Animator>())animator.speed=value;Save();});
  Label(parent,"Slower",x+440,y+45,140,25,14,theme.muted);Label(parent,"Faster",x+820,y+45,100,25,14,theme.muted);
 }
 /// <summary>
 /// Records the panel as the open modal and starts its "Open" animation unless reduced motion is
 /// on.
 /// </summary>
 private void OpenMenuAnimation(RectTransform modal){
  openModal=modal;closingModal=false;
  // The pivot moves to the centre. The shift of half the width right and half the height down
  // keeps a panel laid out from its top-left corner in the same place on screen.
  modal.pivot=new Vector2(.5f,.5f);modal.anchoredPosition+=new Vector2(modal.rect.width/2,-modal.rect.height/2);
  // The CanvasGroup is added even with reduced motion, because CloseMenuRoutine reads it in every
  // case.
  modal.gameObject.AddComponent<CanvasGroup>();
  if(state.reducedMotion)return;
  var animator=modal.gameObject.AddComponent<Animator>();
  // Unscaled time lets the animation run even when Time.timeScale is zero.
  animator.runtimeAnimatorController=theme.popupController;animator.updateMode=AnimatorUpdateMode.UnscaledTime;animator.speed=state.animationSpeed;
  animator.Play("Open",0,0);
 }
 private void CloseMenu(){
  // Ignores repeated requests while a close is running, and requests when no modal is open.
  if(closingModal||openModal==null)return;
  StartCoroutine(CloseMenuRoutine());
 }
 private System.Collections.IEnumerator CloseMenuRoutine(){
  // Turns off interaction first, so the menu can't be used during the close animation.
  closingModal=true;openModal.GetComponent<CanvasGroup>().interactable=false;
  var animator=openModal.GetComponent<Animator>();
  // The wait shrinks as speed grows: 0.3/1.5 = 0.2 s, while 0.3/0.7 ≈ 0.43 s. Without an animator,
  // the close is immediate.
  if(!state.reducedMotion&&animator!=null){animator.Play("Close",0,0);yield return new WaitForSecondsRealtime(.3f/state.animationSpeed);}
  // Clears both menu flags whichever menu was open, and then rebuilds the screen.
  styleGallery=quickMenu=false;openModal=null;closingModal=false;Draw();
 }
 private void DrawQuickMenu(){
  // Disables every control already drawn. The backdrop below, with raycasts on, also catches
  // clicks meant for them.
  foreach(var selectable in screen.GetComponentsInChildren<Selectable>())selectable.interactable=false;
  Flat(screen,"Quick menu backdrop",0,0,desktopWidth,900,new Color(0,0,0,.72f)).raycastTarget=true;
  // Centred for wider desktops: at width 1440 the panel sits at x 390, and at 1640 it sits at 490.
  var panel=Panel(screen,"Quick menu panel",390+(desktopWidth-1440)/2,185,870,535,theme.panel,false);
  Label(panel,"Where to next?",32,24,790,55,34,theme.text,true);Label(panel,theme.interactionDescription,32,83,790,42,18,theme.muted);
  // Keeps only the destinations Access.Allows, in their listed order.
  var destinations=new[]{"My Adventure","Maps","My Memories","Garage","Clubs","Settings"}.Where(Access.Allows).ToArray();
  for(int i=0;i<destinations.Length;i++){
   string destination=destinations[i];
   // Two columns of 410 px with rows 82 px apart. For example, i=3 lands at x 442, y 232. The
   // destination is copied per iteration, so each lambda navigates to its own entry.
   var button=Button(panel,"Go to "+destination,32+(i%2)*410,150+(i/2)*82,386,64,()=>{quickMenu=false;openModal=null;Navigate(destination);});
   if(i==0)firstControl=button;
  }
  // Switches straight to the gallery without playing the close animation.
  Button(panel,"Choose interface style",32,430,386,54,()=>{quickMenu=false;styleGallery=true;Draw();},true);
  Button(panel,"Close menu",442,430,386,54,CloseMenu);
  OpenMenuAnimation(panel);
 }
 private Font ScrapbookFont(bool title){return BookTypeface(ActiveMemoryBook,title);}
 /// <summary>
 /// Title text uses ScrapbookTitle unless plainTitle is set. Body text uses ScrapbookTitle only
 /// when serifBody is set. If the load yields null, the current font is used.
 /// </summary>
 private Font BookTypeface(MemoryBook book,bool title){return Resources.Load<Font>("Fonts/"+(title?(!book.plainTitle?"ScrapbookTitle":"ScrapbookBody"):(book.serifBody?"ScrapbookTitle":"ScrapbookBody")))??font;}
 private Button DrawScrapbookItem(RectTransform canvas,MemoryMedia item,int index){
  // Normalizes the item before its position and size are read.
  item.Normalize();
  var ink=HubTheme.Hex("354237");
  var frame=Flat(canvas,"Scrapbook item "+item.id,item.x,item.y,item.width,item.height,HubTheme.Hex("FCF6E3")).rectTransform;
  frame.GetComponent<Image>().raycastTarget=true;
  var scrapbookItem=frame.gameObject.AddComponent<ScrapbookItem>();scrapbookItem.item=item;
  // Each frame has its own before snapshot. bookId is fixed at draw time, so a drag commits to the
  // book it began in.
  string before=null;string bookId=activeMemoryBookId;
  scrapbookItem.changing=()=>{before=CaptureBook(bookId);};
  // Commits once per completed drag and then resets. A changed call with no preceding changing
  // call records nothing.
  scrapbookItem.changed=()=>{if(before!=null)CommitBook(bookId,before);before=null;};
  scrapbookItem.Apply();
  var photo=MediaPhoto(frame,item,12,12,item.width-24,item.height-70);
  photo.rectTransform.anchorMin=Vector2.zero;photo.rectTransform.anchorMax=Vector2.one;
  // The photo stretches with the frame and keeps 12 px margins, plus 58 px at the bottom for the
  // caption.
  photo.rectTransform.offsetMin=new(12,58);photo.rectTransform.offsetMax=new(-12,-12);
  var captionFrame=Flat(frame,"Caption "+item.id,10,0,item.width-48,42,new(1,1,1,.08f)).rectTransform;
  captionFrame.anchorMin=new(0,0);captionFrame.anchorMax=new(1,0);captionFrame.pivot=new(0,0);
  // The caption is anchored along the bottom edge. Its right inset of 36 leaves room for the 32 px
  // resize handle.
  captionFrame.offsetMin=new(10,8);captionFrame.offsetMax=new(-36,50);
  var edit=captionFrame.gameObject.AddComponent<InputField>();
  var captionText=Label(captionFrame,"",4,2,100,38,18,ink);captionText.font=ScrapbookFont(false);captionText.resizeTextForBestFit=false;
  captionText.rectTransform.anchorMin=Vector2.zero;captionText.rectTransform.anchorMax=Vector2.one;captionText.rectTransform.offsetMin=new(4,2);captionText.rectTransform.offsetMax=new(-4,-2);
  edit.textComponent=captionText;
  edit.targetGraphic=captionFrame.GetComponent<Image>();edit.targetGraphic.raycastTarget=true;
  edit.characterLimit=180;edit.lineType=InputField.LineType.MultiLineNewline;edit.text=item.caption;
  // Each finished caption edit becomes one undo step. Text that is unchanged yields an identical
  // snapshot and no history entry.
  edit.onEndEdit.AddListener(v=>EditBook(()=>item.caption=v));
  var placeholder=Label(captionFrame,"Add a caption…",4,2,150,38,16,HubTheme.Hex("586052"));
  placeholder.font=ScrapbookFont(false);edit.placeholder=placeholder;
  bool firstPhoto=index==0;
  // The label reads "▶ Play" when the item has a video and "↗ View" otherwise.
  var view=PaperMenuButton(frame,firstPhoto?"Enlarge memory photo":"Open media "+item.id,string.IsNullOrEmpty(item.video)?"↗ View":"▶ Play",10,12,70,34,()=>OpenMemoryItem(item),ivory);
  view.targetGraphic.color=new(.07f,.12f,.09f,.94f);
  // Toggles this item as the selection and redraws, so the arrangement tools appear or disappear.
  var arrange=PaperMenuButton(frame,"Arrange "+item.id,selectedScrapbookItem==item.id?"✓ Edit":"Edit",0,12,70,34,()=>{selectedScrapbookItem=selectedScrapbookItem==item.id?null:item.id;Draw();},ivory);
  var arrangeTransform=(RectTransform)arrange.transform;
  arrangeTransform.anchorMax=arrangeTransform.anchorMin=new Vector2(1,1);
  // Pinned to the top-right corner, 10 px in from the right and 12 px down.
  arrangeTransform.pivot=new Vector2(1,1);arrangeTransform.anchoredPosition=new Vector2(-10,-12);
  arrange.targetGraphic.color=new(.07f,.12f,.09f,.94f);
  // Resize affordance in the lower-right corner.
  var handle=Flat(frame,"Resize "+item.id,0,0,32,32,HubTheme.Hex("355B45")).rectTransform;
  // Pinned to the bottom-right corner with a 3 px inset.
  handle.anchorMax=handle.anchorMin=new Vector2(1,0);
  handle.pivot=new Vector2(1,0);handle.anchoredPosition=new Vector2(-3,3);handle.GetComponent<Image>().raycastTarget=true;
  Label(handle,"↘",0,0,32,32,24,ivory,true).alignment=TextAnchor.MiddleCenter;
  handle.gameObject.AddComponent<ScrapbookResizeHandle>().owner=scrapbookItem;
  return view;
 }
 /// <summary>
 /// Creates the history for a book the first time it is requested.
 /// </summary>
 private BookHistory History(string id){if(!scrapbookHistories.TryGetValue(id,out var history)){history=new();scrapbookHistories.Add(id,history);}return history;}
 /// <summary>
 /// A snapshot holds the book record, all its pages and the current page index. Changes are
 /// detected by comparing the JSON strings.
 /// </summary>
 private string CaptureBook(string id){return JsonUtility.ToJson(new BookSnapshot{book=state.memoryBooks.Find(b=>b.id==id),pages=state.personalMemories.Where(p=>p.bookId==id).ToList(),page=state.memoryPage});}
 // Commit once per completed, validated edit; caption editing commits on end.
 private void CommitBook(string id,string before){if(restoringScrapbook)return;
  // State is normalized before the after snapshot is taken, so the comparison sees normalized
  // values.
  state.Normalize();string after=CaptureBook(id);
  // Keeps at most 50 undo steps, so the 51st drops the oldest. Any new edit empties the redo list.
  // The state is saved only when something changed.
  if(before!=after){var history=History(id);history.undo.Add(before);if(history.undo.Count>50)history.undo.RemoveAt(0);history.redo.Clear();Save();}
  UpdateHistoryButtons();
 }
 /// <summary>
 /// Does nothing during a restore or when no book is active.
 /// </summary>
 private void EditBook(System.Action action){if(restoringScrapbook||ActiveMemoryBook==null)return;string id=activeMemoryBookId,before=CaptureBook(id);action();CommitBook(id,before);}
 private void UpdateHistoryButtons(){
  if(ActiveMemoryBook==null)return;
  var history=History(activeMemoryBookId);
  // Both buttons stay disabled while memories are importing.
  if(scrapbookUndo!=null)scrapbookUndo.interactable=!importingMemories&&history.undo.Count>0;
  if(scrapbookRedo!=null)scrapbookRedo.interactable=!importingMemories&&history.redo.Count>0;
 }
 private void StepBookHistory(bool redo){
  if(ActiveMemoryBook==null||importingMemories||memoryLightbox!=null)return;
  // Clears the keyboard selection before the state is replaced and redrawn.
  EventSystem.current?.SetSelectedGameObject(null);
  var history=History(activeMemoryBookId);
  var source=redo?history.redo:history.undo;var target=redo?history.undo:history.redo;
  if(source.Count==0)return;
  // The current state goes onto the opposite list, so an undo followed by a redo returns to the
  // same snapshot.
  string current=CaptureBook(activeMemoryBookId);string snapshot=source[^1];source.RemoveAt(source.Count-1);target.Add(current);
  var restored=JsonUtility.FromJson<BookSnapshot>(snapshot);
  // While this flag is set, any EditBook or CommitBook triggered by Save or Draw returns early.
  // The finally block clears it even if the restore throws.
  restoringScrapbook=true;
  try{
   int index=state.memoryBooks.FindIndex(b=>b.id==activeMemoryBookId);
   state.memoryBooks[index]=restored.book;
   // Replaces every page of this book with the restored pages and leaves pages of other books
   // alone.
   state.personalMemories.RemoveAll(p=>p.bookId==activeMemoryBookId);state.personalMemories.AddRange(restored.pages);
   state.memoryPage=restored.page;selectedScrapbookItem=null;
   Save();Draw();
  }finally{restoringScrapbook=false;}
 }
 private void ScrapbookShortcuts(){
  if(page!="My Memories"||ActiveMemoryBook==null||styleGallery||memoryLightbox!=null)return;
  var selected=EventSystem.current?.currentSelectedGameObject;
  // If a text field has focus, the keys go to the field and not to the history.
  var input=selected==null?null:selected.GetComponent<InputField>();if(input!=null&&input.isFocused)return;
  bool modifier=Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl)||Input.GetKey(KeyCode.LeftCommand)||Input.GetKey(KeyCode.RightCommand);
  // Ctrl or Cmd with Z undoes, and adding Shift redoes. Ctrl or Cmd with Y also redoes.
  if(modifier&&Input.GetKeyDown(KeyCode.Z)){StepBookHistory(Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift));return;}
  if(modifier&&Input.GetKeyDown(KeyCode.Y))StepBookHistory(true);
 }
 private void DrawArrangementTools(RectTransform book,TripMemory page,Color ink){
  // The tools are drawn only when the selected id matches an item on this page.
  var selected=page.items.Find(i=>i.id==selectedScrapbookItem);
  if(selected==null)return;
  PaperMenuButton(book,"Rotate left","↶ 15°",60,535,103,43,()=>RotateItem(page,selected,-15),ink);
  PaperMenuButton(book,"Rotate right","↷ 15°",166,535,103,43,()=>RotateItem(page,selected,15),ink);
  // "To front" moves the item to the end of the list. The button is disabled when the item is
  // already last.
  PaperMenuButton(book,"Bring to front","To front",272,535,110,43,()=>{EditBook(()=>{page.items.Remove(selected);page.items.Add(selected);});Draw();},ink).interactable=page.items.IndexOf(selected)<page.items.Count-1;
  PaperMenuButton(book,"Send to back","To back",385,535,110,43,()=>{EditBook(()=>{page.items.Remove(selected);page.items.Insert(0,selected);});Draw();},ink).interactable=page.items.IndexOf(selected)>0;
  // Removal is recorded through EditBook, which is how the label can promise an undo. The
  // selection is cleared first.
  PaperMenuButton(book,"Remove scrapbook item","Remove",498,535,125,43,()=>{EditBook(()=>page.items.Remove(selected));selectedScrapbookItem=null;Draw();},HubTheme.Hex("8D3E2B"));
  Label(book,"Selected frame · "+selected.rotation.ToString("0")+"° · removal can be undone",60,582,570,24,15,ink);
 }
 /// <summary>
 /// Rotates in 15° steps, and Normalize runs inside the same history step.
 /// </summary>
 private void RotateItem(TripMemory page,MemoryMedia item,float degrees){EditBook(()=>{item.rotation+=degrees;item.Normalize();});Draw();}
 private RectTransform PackVisual(GameObject prefab,Transform parent,string name,float x,float y,float w,float h,Color color){
  var instance=Instantiate(prefab,parent,false);instance.name=name;
  var rect=(RectTransform)instance.transform;
  var corner=new Vector2(0,1);rect.pivot=corner;rect.anchorMax=rect.anchorMin=corner;
  // Pivot and anchor are the top-left corner, and y is negated, so y counts downward from the top
  // of the parent.
  rect.anchoredPosition=new Vector2(x,-y);rect.sizeDelta=new Vector2(w,h);rect.localScale=Vector3.one;
  instance.GetComponent<Image>().color=color;
  return rect;
 }
 private void DrawStyleGallery(){
  foreach(var selectable in screen.GetComponentsInChildren<Selectable>())selectable.interactable=false;
  Flat(screen,"Style gallery backdrop",0,0,desktopWidth,900,new Color(0,0,0,.83f)).raycastTarget=true;
  var modal=Panel(screen,"Style gallery",226+(desktopWidth-1440)/2,40,1160,820,theme.background,false);
  Label(modal,"A different view. The same adventures.",30,22,1050,48,32,theme.text,true);
  Label(modal,"ULTIMATE CLEAN  /  9 STYLES     •     Select a style to apply it instantly",30,75,1050,30,15,theme.muted);
  // The theme and font are switched to each candidate in turn, so the shared drawing helpers
  // render each card in its own style. They are restored after the loop.
  var previous=theme;
  for(int i=0;i<styles.Length;i++){
   var candidate=styles[i];theme=candidate;font=candidate.font!=null?candidate.font:Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
   // A 3×3 grid. For example, i=4 is placed at x 398, y 323.
   float x=30+(i%3)*368f,y=125+(i/3)*198f;
   var card=Panel(modal,"Preview "+candidate.displayName,x,y,350,182,candidate.panel,false);
   Label(card,candidate.displayName,20,10,300,37,25,candidate.text,true);
   Label(card,candidate.interactionDescription,20,49,302,58,15,candidate.muted);
   // The card is marked as selected by comparison with the theme that was active before the loop.
   bool selected=previous.id==candidate.id;
   Button(card,(selected?"Selected: ":"Use ")+candidate.displayName,20,115,310,46,()=>{state.theme=candidate.id;Save();Draw();},true);
   if(selected)Flat(card,"Selected indicator",20,101,310,2,candidate.rule);
  }
  theme=previous;font=theme.font!=null?theme.font:Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
  Label(modal,"Saved on this device • All styles work offline",30,744,700,40,16,theme.muted);
  var back=Button(modal,"Back to workspace",800,740,330,48,CloseMenu,true);
  firstControl=back;
  OpenMenuAnimation(modal);
 }
 private void LoadSurfaces(){
  materials=Resources.Load<Texture2D>("Artwork/materials");illustrations=Resources.Load<Texture2D>("Artwork/card-illustrations");
  displayFont=Font.CreateDynamicFontFromOSFont(new[]{"Georgia","Times New Roman","Liberation Serif"},32);
  roundedTexture=new(48,48,TextureFormat.RGBA32,false);
  // Alpha is 12 minus the distance from a 24×24 inner square. The centre pixel clamps to 1, pixel
  // (1,24) is 1, and the corner pixel (0,0) is about 12−17, which clamps to 0. The result is a
  // corner radius of about 12 px.
  for(int y=0;y<48;y++)for(int x=0;x<48;x++){var q=new Vector2(Mathf.Max(Mathf.Abs(x-23.5f)-11.5f,0),Mathf.Max(Mathf.Abs(y-23.5f)-11.5f,0));roundedTexture.SetPixel(x,y,new(1,1,1,Mathf.Clamp01(12-q.magnitude)));}
  // The 14 px borders let Sliced images stretch the middle and keep the rounded corners.
  roundedTexture.Apply();rounded=Sprite.Create(roundedTexture,new Rect(0,0,48,48),Vector2.one/2,100,0,SpriteMeshType.FullRect,Vector4.one*14);
 }
 /// <summary>
 /// Picks a quadrant of a 2×2 atlas, inset 0.003: index 0 is top-left, 1 top-right, 2 bottom-left
 /// and 3 bottom-right.
 /// </summary>
 private static Rect MaterialUV(int index)=>new(index%2==0?.003f:.503f,index<2?.503f:.003f,.494f,.494f);
 private void Material(RectTransform rect,float w,float h,int index,float opacity=1){
  // Skipped when the atlas is missing or the rect is under 20 px on either side.
  if(materials==null||w<20||h<20)return;
  var mask=Rect(rect,"Material mask",3,3,w-6,h-6);var maskImage=mask.gameObject.AddComponent<Image>();maskImage.sprite=rounded;maskImage.type=Image.Type.Sliced;maskImage.raycastTarget=false;
  mask.gameObject.AddComponent<Mask>().showMaskGraphic=false;
  var image=Rect(mask,"Material",0,0,w-6,h-6).gameObject.AddComponent<RawImage>();
  // A theme's uploaded panel texture replaces only quadrants 1 and 2, and it is used whole.
  bool uploaded=theme.panelTexture!=null&&(index==1||index==2);
  image.texture=uploaded?theme.panelTexture:materials;var uv=uploaded?new Rect(0,0,1,1):MaterialUV(index);
  // Crop from the middle rather than stretching.
  float aspect=w/h;
  // For a 400×100 rect (aspect 4), a full texture shows the centred quarter of its height. The
  // aspect is capped at 4 and floored at 0.25.
  if(aspect>1){float visible=uv.height/Mathf.Min(aspect,4);uv.y+=(uv.height-visible)/2;uv.height=visible;}
  else{float visible=uv.width*Mathf.Max(aspect,.25f); uv.x+=(uv.width-visible)/2;uv.width=visible;}
  image.uvRect=uv;image.color=new(1,1,1,opacity);image.raycastTarget=false;
 }

 private Image Flat(Transform parent,string name,float x,float y,float w,float h,Color color){
  // Raycasts start off, and callers that need clicks turn them on.
  var image=Rect(parent,name,x,y,w,h).gameObject.AddComponent<Image>();image.color=color;image.raycastTarget=false;return image;
 }
 private void Pin(Transform parent,float x,float y){
  var pin=Flat(parent,"Brass fastener",x,y,8,8,HubTheme.Hex("B89755"));pin.sprite=rounded;
  Flat(pin.transform,"Light",2,1,4,1,HubTheme.Hex("F9DE9C"));Flat(pin.transform,"Slot",2,4,4,1,HubTheme.Hex("6C4B25"));
 }
 private void Hardware(Transform parent,float w,float h){
  // Pins are 8 px wide, so an inset of 16 on the far edges mirrors the 8 px inset on the near
  // edges.
  Pin(parent,8,8);Pin(parent,w-16,8);Pin(parent,8,h-16);Pin(parent,w-16,h-16);
 }
 private RectTransform Illustration(Transform parent,int index,float x,float y,float w,float h){
  var rect=Rect(parent,"Illustrated "+index,x,y,w,h);
  // The illustrations texture holds three columns side by side. For example, index 1 samples from
  // u = 1/3.
  var image=rect.gameObject.AddComponent<RawImage>();image.texture=illustrations;image.uvRect=new Rect(index/3f,0,1/3f,1);image.raycastTarget=false;
  return rect;
 }
 private void Icon(Transform parent,string kind,float x,float y,float size,Color color){
  var icon=Rect(parent,kind+" icon",x,y,size,size).gameObject.AddComponent<TrailIcon>();
  icon.kind=kind;icon.color=color;icon.raycastTarget=false;
 }
 /// <summary>
 /// With no dialog shown, this may open one. Once the dialog exists, each call refreshes its texts
 /// and keeps input confined to it.
 /// </summary>
 private void UpdateNotifications(){
  if(updates==null)return;
  if(updateCanvas==null){
   // Never interrupt text editing; ready updates appear as soon as focus leaves the field.
   var selected=EventSystem.current?.currentSelectedGameObject;
   bool typing=selected!=null&&selected.GetComponentInParent<InputField>()!=null;
   // Account recovery and central navigation menus must remain reachable without a competing modal.
   if(updates.CanPrompt&&!loginOpen&&!styleGallery&&!quickMenu&&!account.IsRestoring&&!typing)OpenUpdateDialog();return;
  }
  // Escape marks a promptable update as dismissed and then closes the dialog.
  if(Input.GetKeyDown(KeyCode.Escape)){if(updates.CanPrompt)updates.Dismissed=true;CloseUpdateDialog();return;}
  HubFieldMap.SetMapVisible(false);
  var group=screen.parent.GetComponent<CanvasGroup>();if(group==null)group=screen.parent.gameObject.AddComponent<CanvasGroup>();
  // The map is hidden and the canvas behind the dialog stops taking raycasts and input.
  group.blocksRaycasts=group.interactable=false;
  bool ready=updates.State==HubUpdateState.Ready,available=updates.State==HubUpdateState.Available,busy=updates.State==HubUpdateState.Downloading||updates.State==HubUpdateState.Verifying;
  updateTitle.text=ready?"Your update is ready.":available||busy?"A new adventure awaits.":"Central Hub updates";
  updateStatus.text=updates.Status;
  updateNotes.text="Installed "+HubBuildInfo.ReleaseVersion+(updates.Release==null?"":"\nNew version "+updates.Release.version+"\n\n"+updates.Release.title);
  // Ready maps to "Install and restart", Available to "OK", and any other state to "Check for
  // updates". The button is off while updates.Busy is true.
  primaryUpdateText.text=ready?"Install and restart":available?"OK":"Check for updates";primaryUpdate.interactable=!updates.Busy;
  cancelUpdate.gameObject.SetActive(updates.State==HubUpdateState.Downloading);
  secondaryUpdateText.text=available?"Remind me next time":busy?"Continue using the app":"Later";
  var selectedUpdateTarget=EventSystem.current?.currentSelectedGameObject;
  // Keeps keyboard focus inside the dialog by selecting the secondary button whenever the
  // selection lies elsewhere.
  if(selectedUpdateTarget==null||!selectedUpdateTarget.transform.IsChildOf(updateCanvas.transform))secondaryUpdate.Select();
 }
}
}
