/*
 * Builds the "My Memories" screens: a full-screen photo or movie viewer, the trip-book library
 * shelf with paging, the animated pickup that opens a book, and the empty-book page, plus helpers
 * for packed theme controls, checklist rows and the reduced-motion switch. Handlers change shared
 * fields such as state.memoryBooks, activeMemoryBookId, libraryPage and message, then call Save()
 * and/or Draw(). The viewer turns off the screen's CanvasGroup while open, and CloseMemoryPhoto
 * turns it back on. Reduced motion is read when controls are packed, and again across the whole
 * screen one frame after the switch changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace Zalmevel.CentralHub {
    public sealed partial class HubApp : MonoBehaviour {
        /// <summary>
        /// Returns at once if a viewer already exists, so only one overlay is ever open; the
        /// overlay and the gate it disables are both kept in fields for CloseMemoryPhoto.
        /// </summary>
        void OpenMemoryItem(MemoryMedia item) {
            if (memoryLightbox) return;
            // The screen's CanvasGroup, added if missing, is made non-interactable so controls
            // behind the viewer cannot be used while it is open.
            memoryGate = screen.GetComponent<CanvasGroup>();
            if (!memoryGate) memoryGate = screen.gameObject.AddComponent<CanvasGroup>();
            memoryGate.interactable = false;
            RectTransform overlay = Rect(screen, "Memory photo viewer", 0,0,1440,900);
            memoryLightbox = overlay.gameObject;
            // The overlay is a child of screen, so without ignoreParentGroups the gate's
            // interactable=false would also disable the overlay's own close and play buttons.
            var canvasGroup = overlay.gameObject.AddComponent<CanvasGroup>();
            canvasGroup.ignoreParentGroups = true;
            var shade = overlay.gameObject.AddComponent<Image>();
            shade.color = new Color(.025f,.040f,.030f,.95f);
            // The near-opaque shade is a raycast target so clicks on empty overlay space stop here
            // instead of reaching the screen behind.
            shade.raycastTarget = true;
            // Any item with a non-empty video path gets the movie layout; the photo layout below
            // only runs for items without one.
            if (!string.IsNullOrEmpty(item.video)) {
                OpenMemoryMovie(overlay, item);
                return;
            }

            Flat(overlay, "Enlarged photo border", 375,35,690,770, HubTheme.Hex("FAF1D7"));
            MediaPhoto(overlay, item, 390,50,660,660);
            Label(overlay, item.caption, 400,725,640,49,29,HubTheme.Hex("334332"),true);
            var close = PaperMenuButton(overlay, "Close memory photo",
                "Close photograph  ×", 1090,45,290,48, CloseMemoryPhoto, ivory);
            // Selecting Close gives keyboard and gamepad focus a starting point inside the viewer.
            close.Select();
            Label(overlay, "YOUR PHOTO / ESC TO CLOSE", 400,782,640,30,13,HubTheme.Hex("334332"));
        }

        /// <summary>
        /// Builds the movie layout, then hands the picture, status label and play button to a
        /// MemoryMoviePlayer; if the file cannot be found, no player is added.
        /// </summary>
        void OpenMemoryMovie(RectTransform overlay, MemoryMedia item) {
            Label(overlay, item.caption, 80,30,1000,55,32,ivory,true);
            // The movie is its own frame. No hidden cover may capture play/close.
            var movieScreen = Flat(overlay, "Movie screen", 80,110,1280,620,Color.black);
            var image = Rect(movieScreen.rectTransform, "Movie picture", 0,0,1280,620)
                .gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;
            var status = Label(overlay, "Loading movie…", 400,775,650,45,21,ivory);
            var play = PaperMenuButton(overlay, "Play pause movie",
                "Loading…", 80,775,270,48, delegate { }, ivory);
            var close = PaperMenuButton(overlay, "Close memory photo",
                "Close movie  ×", 1110,36,270,48, CloseMemoryPhoto, ivory);
            close.Select();
            // A null path means VideoStore could not find the stored video name, so the viewer
            // shows a message and disables play.
            string path = VideoStore().Resolve(item.video);
            if (path == null) {
                status.text = "This movie is missing from this device.";
                play.interactable = false;
                return;
            }
            // The player lives on the overlay, so destroying the viewer GameObject also destroys
            // the player.
            overlay.gameObject.AddComponent<MemoryMoviePlayer>()
                .Configure(path, image, status, play);
        }

        /// <summary>
        /// Also works when no viewer is open: it then only re-enables the gate and sets
        /// focusPending.
        /// </summary>
        void CloseMemoryPhoto() {
            if (memoryLightbox) {
                // Destroy takes effect later in the frame, so SetActive(false) hides the overlay
                // immediately.
                memoryLightbox.SetActive(false);
                Destroy(memoryLightbox);
                memoryLightbox = null;
            }
            if (memoryGate) memoryGate.interactable = true;
            focusPending = true;
        }

        /// <summary>
        /// Find returns null when no book has activeMemoryBookId, including when that id is null;
        /// EmptyMemoryBook reads .title, so it must only be drawn while a book is active.
        /// </summary>
        MemoryBook ActiveMemoryBook => state.memoryBooks.Find(b => b.id == activeMemoryBookId);
        /// <summary>
        /// Does nothing without "My Memories" access or with a null or whitespace title. The id is
        /// a GUID in "N" form (32 hex digits), the title is trimmed (e.g. "  Lake week " becomes
        /// "Lake week") and the date is local yyyy-MM-dd. The new book becomes active at page 0,
        /// then is saved and redrawn.
        /// </summary>
        public void CreateMemoryBook(string title) {
            if (!Access.Allows("My Memories") || string.IsNullOrWhiteSpace(title)) return;
            var book = new MemoryBook {id=Guid.NewGuid().ToString("N"), title=title.Trim(),
                created=DateTime.Now.ToString("yyyy-MM-dd")};
            state.memoryBooks.Add(book);
            activeMemoryBookId = book.id;
            state.memoryPage = 0;
            message = null;
            Save();
            Draw();
        }

        /// <summary>
        /// Draws a full-width strip from a thin band of the picnic-table image: uvRect shows the
        /// slice from 42% to 56% of its height. The tint (.16,.19,.16) multiplies the texture, so
        /// the strip is much darker.
        /// </summary>
        void MemoryQuietWood(string name, float y, float height) {
            var b = Rect(screen, name, 0,y,1440,height).gameObject.AddComponent<RawImage>();
            b.texture = Resources.Load<Texture2D>("Artwork/picnic-table");
            b.uvRect = new Rect(0,.42f,1,.14f);
            b.color = new Color(.16f,.19f,.16f); b.raycastTarget = false;
        }

        /// <summary>
        /// Shared frame for the library and book screens: wood background, darker header and
        /// navigation strips, title, subtitle, module navigation and bottom bar.
        /// </summary>
        void MemoryLibraryShell(string subtitle) {
            // Parented to screen.parent rather than screen and stretched to fill it by anchors
            // 0..1 with zero offsets; SetAsFirstSibling draws it behind its siblings, including
            // screen.
            var wood = Rect(screen.parent, "Trip library picnic table", 0,0,1440,900)
                .gameObject.AddComponent<RawImage>();
            wood.texture = Resources.Load<Texture2D>("Artwork/picnic-table");
            wood.raycastTarget = false;
            wood.rectTransform.anchorMin = Vector2.zero;
            wood.rectTransform.anchorMax = Vector2.one;
            wood.rectTransform.offsetMin = wood.rectTransform.offsetMax = Vector2.zero;
            wood.transform.SetAsFirstSibling();
            wood.gameObject.AddComponent<PicnicTableCrop>();
            MemoryQuietWood("Quiet header backing", 0, 132);
            MemoryQuietWood("Quiet navigation backing", 780, 120);
            var logo = Rect(screen, "Official ZALMEVEL logo", 60,30,222,61)
                .gameObject.AddComponent<RawImage>();
            logo.texture = Resources.Load<Texture2D>("Brand/zalmevel-white");
            logo.raycastTarget = false;
            Label(screen, "My Memories", 330,26,550,53,37,ivory,true);
            Label(screen, subtitle, 332,82,730,28,15,ivory);
            PaperMenuButton(screen, "Welcome", "Back to the map", 1110,36,270,46,
                delegate { Navigate("Welcome"); }, ivory);
            // Only modules that Access allows get a button. Width is min(156, 1000/count): 8
            // modules give 125 each (121 drawn, 4 gap), 3 give 156. Max(1, ...) avoids dividing by
            // zero when none are visible, and the loop then runs zero times.
            string[] visible = Array.FindAll(Modules, m => Access.Allows(m));
            float width = Mathf.Min(156, 1000.0f/Mathf.Max(1, visible.Length));
            for (int i=0;i<visible.Length;i++) {
                // Declared inside the loop so each click delegate captures its own module name
                // rather than a shared index.
                string target = visible[i];
                PaperMenuButton(screen, target, target, 55+i*width,793,width-4,37, delegate { Navigate(target); }, ivory);
            }
            PaperMenuButton(screen, "Back to the map", "Back to the map", 1100,793,283,37, delegate { Navigate("Welcome"); }, ivory);
            WindowControl(screen, 55,847,220,38);
            Label(screen, "Saved here. Ready offline.",306,850,560,32,18,ivory);
            Button(screen,"Styles  /  "+theme.displayName,906,847,277,38,
                delegate { SwapTheme(); });
            Button(screen,"Settings",1200,847,183,38,delegate { Navigate("Settings"); });
        }

        void MemoryLibrary() {
            MemoryLibraryShell("YOUR TRIP BOOKS / ONE ADVENTURE AT A TIME");
            var dark = HubTheme.Hex("354237");
            var panel = Rect(screen, "Start a trip book", 55,155,370,590);
            var paper = panel.gameObject.AddComponent<RawImage>();
            paper.texture = Resources.Load<Texture2D>("Artwork/memory-stationery");
            paper.raycastTarget = false;
            Label(panel, "Good trips.\nGreat stories.", 45,100,265,85,31,dark,true);
            Label(panel, "Start a scrapbook for your next adventure. Bring the good days home.",
                45,205,260,75,19,dark);
            Label(panel, "TRIP BOOK NAME", 45,290,260,25,13,dark,true);
            var nameField = Flat(panel, "Trip book name", 45,330,260,57, new Color(1,1,1,.65f));
            var rt = nameField.rectTransform;
            // The name field is built on the translucent Flat: its text and placeholder are labels
            // inside it, and input is capped at 64 characters.
            var input = rt.gameObject.AddComponent<InputField>();
            input.textComponent = Label(rt, "", 10,5,240,47,22,dark);
            input.targetGraphic = nameField;
            input.targetGraphic.raycastTarget = true;
            input.characterLimit = 64;
            input.placeholder = Label(rt, "Name your trip…", 10,5,240,47,18,HubTheme.Hex("586052"));
            var create = PaperMenuButton(panel, "Create trip book", "+ Create trip book",
                45,410,260,54, delegate { CreateMemoryBook(input.text); }, dark);
            // Create starts disabled and is enabled only while the text is non-whitespace,
            // matching CreateMemoryBook's own check.
            create.interactable = false;
            input.onValueChanged.AddListener(v => create.interactable = !string.IsNullOrWhiteSpace(v));
            if (state.memoryBooks.Count>0)
                Label(panel, "A new chapter starts here.", 45,485,260,45,18,dark);

            // Three books per page, so the last page index is (count-1)/3: 7 books give pages 0 to
            // 2. With 0 books, -1/3 truncates to 0. This clamp also corrects the unchecked ++/--
            // of the paging buttons on the next draw.
            libraryPage = Mathf.Clamp(libraryPage, 0,
                Mathf.Max(0,(state.memoryBooks.Count-1)/3));
            // With no books, a tilted sample cover is drawn in place of the shelf.
            if (state.memoryBooks.Count==0) {
                // One real tilted scrapbook, not an empty shelf. Its cover is an
                // honest invitation, while the caption names what the action does.
                var cover=Rect(screen,"Your first scrapbook",620,180,365,530);
                cover.localRotation=Quaternion.Euler(0,0,-7);
                var image=cover.gameObject.AddComponent<RawImage>();
                image.texture=Resources.Load<Texture2D>("Artwork/closed-trip-book");
                image.raycastTarget=false;
                Label(cover,"Your next\nadventure",80,100,215,85,31,
                    dark,true).alignment=TextAnchor.MiddleCenter;
                var coverLogo=Rect(cover,"ZALMEVEL cover mark",110,366,160,44)
                    .gameObject.AddComponent<RawImage>();
                coverLogo.texture=Resources.Load<Texture2D>("Brand/zalmevel-white");
                coverLogo.raycastTarget=false;
                Label(panel,"Your library is empty.\nName a trip to begin.",45,485,260,55,18,dark);
            }
            // Shows up to three books starting at libraryPage*3; with 5 books, page 1 shows
            // indices 3 and 4 only.
            for (int i=0;i<3 && libraryPage*3+i<state.memoryBooks.Count;i++) {
                var book=state.memoryBooks[libraryPage*3+i];
                var cover=Rect(screen,"Open trip book "+book.id,453+i*309,205,297,429);
                var image=cover.gameObject.AddComponent<RawImage>();
                image.texture=Resources.Load<Texture2D>("Artwork/closed-trip-book");
                image.raycastTarget=false;
                var cap=Label(cover,book.title,65,80,177,70,25,dark);
                cap.alignment=TextAnchor.MiddleCenter;
                cap.font=BookTypeface(book, true);
                var covermark=Rect(cover,"Book ZALMEVEL logo",85,297,135,37)
                    .gameObject.AddComponent<RawImage>();
                covermark.texture=Resources.Load<Texture2D>("Brand/zalmevel-white");
                covermark.raycastTarget=false;
                // Raycasting was cleared a few lines up and is turned back on so the cover image
                // can serve as the Button's target and receive clicks.
                image.raycastTarget=true;
                var button=cover.gameObject.AddComponent<Button>();
                button.targetGraphic=image;
                // book and cover are per-iteration locals, so each cover opens its own book.
                button.onClick.AddListener(()=>OpenTripBook(book, cover));
                var feedback=cover.gameObject.AddComponent<MenuFeedback>();
                feedback.reducedMotion=state.reducedMotion;
                feedback.accent=ivory;
                // Counts personal memories whose bookId matches; the label uses "page" for exactly
                // 1 and "pages" otherwise.
                int pages=state.personalMemories.FindAll(m=>m.bookId==book.id).Count;
                var captionBack=Rect(screen,"Book caption",473+i*309,645,270,61);
                var caption=captionBack.gameObject.AddComponent<RawImage>();
                caption.texture=Resources.Load<Texture2D>("Artwork/scrapbook-hd");
                caption.uvRect=new Rect(.12f,.40f,.25f,.18f);
                caption.raycastTarget=false;
                Label(captionBack,pages+(pages==1?" page  /  Open book":" pages  /  Open book"),
                    14,8,242,44,19,dark,true);
            }
            // Paging buttons appear only when there are more than three books.
            if (state.memoryBooks.Count>3) {
                PaperMenuButton(screen,"Previous books","< Previous books",472,725,250,40,
                    delegate { libraryPage--; Draw(); },ivory);
                PaperMenuButton(screen,"Next books","More books >",1080,725,260,40,
                    delegate { libraryPage++; Draw(); },ivory);
            }
            if (styleGallery) DrawStyleGallery();
            // The name field is the first control to focus on the library screen.
            firstControl=input;
            focusPending=true;
        }

        /// <summary>
        /// openBook does the actual switch into the book. Under reduced motion it runs at once;
        /// otherwise a pickup animation is built over the source cover and openBook is passed to
        /// ScrapbookOpening.Begin.
        /// </summary>
        void OpenTripBook(MemoryBook book, RectTransform source) {
            Action openBook = delegate {
                // Access is checked when the delegate runs, not when the cover is clicked.
                if (!Access.Allows("My Memories")) return;
                activeMemoryBookId=book.id;
                state.memoryPage=0;
                message=null;
                Draw();
            };
            if (state.reducedMotion) { openBook(); return; }
            // An existing ScrapbookOpening on the screen means an opening is already in progress,
            // so further clicks are ignored.
            if (screen.GetComponent<ScrapbookOpening>()) return;
            var lighting=Flat(screen,"Pickup lighting",0,0,1440,900,new Color(.025f,.035f,.025f));
            var darkness=lighting.gameObject.AddComponent<CanvasGroup>();
            darkness.alpha=0;
            // The stage copies the source cover's position and size, with y negated to match the
            // downward y used by these layout calls.
            var stage=Rect(screen,"Scrapbook pickup",source.anchoredPosition.x,
                -source.anchoredPosition.y,source.sizeDelta.x,source.sizeDelta.y);
            // Each layer fills the stage, and its pivot (0,.5) sits at the left edge so it hinges
            // there when scaled or rotated.
            Func<string,Texture2D,Rect,RectTransform> pageLayer=delegate(string n,Texture2D texture,Rect uv){
                var layer=Rect(stage,n,0,0,1,1);
                layer.anchorMin=new Vector2(0,0); layer.anchorMax=new Vector2(1,1);
                layer.pivot=new Vector2(0,.5f); layer.offsetMin=layer.offsetMax=Vector2.zero;
                var image=layer.gameObject.AddComponent<RawImage>();
                image.texture=texture; image.uvRect=uv; image.raycastTarget=false; return layer; };
            var outer=Resources.Load<Texture2D>("Artwork/scrapbook-hd");
            // Shows the right half of the open-scrapbook texture (u from .5, width .5).
            var reveal=pageLayer("Uncovered pages",outer,new Rect(.5f,0,.5f,1));
            var cover=pageLayer("Leather cover hinge",
                Resources.Load<Texture2D>("Artwork/closed-trip-book"),new Rect(0,0,1,1));
            var coverText=Label(cover,book.title,65,80,177,70,25,HubTheme.Hex("354237"),true);
            coverText.alignment=TextAnchor.MiddleCenter;
            coverText.font=BookTypeface(book, true);
            coverText.rectTransform.anchorMin=new Vector2(.22f,.65f);
            coverText.rectTransform.anchorMax=new Vector2(.82f,.81f);
            coverText.rectTransform.offsetMin=coverText.rectTransform.offsetMax=Vector2.zero;
            var coverMark=Rect(cover,"ZALMEVEL opening cover",0,0,1,1).gameObject.AddComponent<RawImage>();
            coverMark.texture=Resources.Load<Texture2D>("Brand/zalmevel-white");
            coverMark.raycastTarget=false;
            coverMark.rectTransform.anchorMin=new Vector2(.29f,.22f);
            coverMark.rectTransform.anchorMax=new Vector2(.74f,.31f);
            coverMark.rectTransform.offsetMin=coverMark.rectTransform.offsetMax=Vector2.zero;
            // A negative uv width samples u from .5 back to 0, so this is the left half mirrored;
            // it starts inactive.
            var insideCover=pageLayer("Inside cover hinge",outer,new Rect(.5f,0,-.5f,1));
            insideCover.gameObject.SetActive(false);
            var opening=screen.gameObject.AddComponent<ScrapbookOpening>();
            // Books that already hold memories get a page scale of .9; empty books get 1.
            opening.pageScale=state.personalMemories.Exists(
                m=>m.bookId==book.id)?.9f:1;
            opening.Begin(source,stage,cover,insideCover,reveal,darkness,openBook);
        }

        /// <summary>
        /// Needs an active book, since ActiveMemoryBook.title is read directly.
        /// </summary>
        void EmptyMemoryBook() {
            MemoryLibraryShell(ActiveMemoryBook.title);
            scrapbookUndo=PaperMenuButton(screen,"Undo scrapbook","↶ Undo",855,34,115,42,
                delegate { StepBookHistory(false); },ivory);
            scrapbookRedo=PaperMenuButton(screen,"Redo scrapbook","↷ Redo",980,34,115,42,
                delegate { StepBookHistory(true); },ivory);
            // Runs after both history buttons are assigned so it can update each of them.
            UpdateHistoryButtons();
            var book=Rect(screen,"Empty trip scrapbook",65,143,1310,637);
            var image=book.gameObject.AddComponent<RawImage>();
            image.texture=Resources.Load<Texture2D>("Artwork/scrapbook-hd");
            image.raycastTarget=false;
            var dark=HubTheme.Hex("354237");
            Label(book,ActiveMemoryBook.title,110,135,490,100,38,
                dark).font=ScrapbookFont(true);
            Label(book,"The beginning of a good story.",115,260,475,60,24,dark);
            Label(book,"Your photographs and notes will fill these pages.\nNothing here until you add it.",
                735,130,450,110,25,dark);
            firstControl=PaperMenuButton(book,"Import photos","+ Add photos / movies",
                735,291,450,52, delegate { PickMemoryPhotos(); }, dark);
            PaperMenuButton(book,"New trip memory","+ Start a page",
                735,370,450,52, delegate { AddTripMemory(); }, dark);
            Label(book,"On Mac, choose Photos in the file picker sidebar\nto browse Apple Photos and iCloud Photos.\nOr select photos and MP4 / MOV / M4V movies.",
                735,445,450,100,16,dark);
            // Clearing the active id makes ActiveMemoryBook null before the redraw, which leaves
            // the book.
            PaperMenuButton(screen,"Close trip book","< All trip books",55,100,230,38,
                delegate { activeMemoryBookId=null; Draw(); },ivory);
            // Shows the pending message, or nothing when it is null; creating or opening a book
            // clears it.
            status=Label(book,message??"",735,550,450,28,13,dark);
            if (styleGallery) DrawStyleGallery();
            focusPending=true;
        }

        /// <summary>
        /// Instantiates a themed prefab under parent (worldPositionStays false) and places it from
        /// the parent's top-left with y downward: x=12, y=7 gives anchoredPosition (12,-7). It then
        /// applies automatic navigation and the motion settings.
        /// </summary>
        RectTransform PackControl(GameObject prefab,Transform parent,string name,float x,float y,float w,float h){
            var go=Instantiate(prefab,parent,false); go.name=name;
            var r=(RectTransform)go.transform;
            r.anchorMin=r.anchorMax=r.pivot=new Vector2(0,1);
            r.anchoredPosition=new Vector2(x,-y); r.sizeDelta=new Vector2(w,h);
            r.localScale=Vector3.one;
            foreach(var s in go.GetComponentsInChildren<Selectable>(true))
                s.navigation=new Navigation{mode=Navigation.Mode.Automatic};
            // Unscaled time keeps animations running even when Time.timeScale is 0. Speed comes
            // from state, and under reduced motion each animator is disabled.
            foreach(var a in go.GetComponentsInChildren<Animator>(true)) {
                a.updateMode=AnimatorUpdateMode.UnscaledTime;
                a.speed=state.animationSpeed;
                a.enabled=!state.reducedMotion;
            }
            // For Button prefabs without a Switch, every Graphic including the root's has
            // raycasting cleared, and reduced motion swaps the transition to a colour tint.
            // Prefabs with a Switch are left as they are.
            var button=go.GetComponent<Button>();
            if (button && !go.GetComponent<UltimateClean.Switch>()) {
                foreach (var g in go.GetComponentsInChildren<Graphic>(true))
                    g.raycastTarget=false;
                if (state.reducedMotion) button.transition=Selectable.Transition.ColorTint;
            }
            return r;
        }

        /// <summary>
        /// The whole row is a button that flips the toggle. The toggle itself is taken out of
        /// navigation so focus stops on the row. index must be a valid position in state.checklist.
        /// </summary>
        void ChecklistToggle(Transform parent,int index,string caption,float x,float y,float w,float h){
            var row=Panel(parent,"Checklist row",x,y,w,h,theme.background,false);
            var toggle=PackControl(theme.toggleControl,row,"Checklist toggle "+index,12,7,34,34)
                .GetComponent<Toggle>();
            // Sets the initial value without firing onValueChanged, so building the row does not
            // save.
            toggle.SetIsOnWithoutNotify(state.checklist[index]);
            toggle.navigation=new Navigation{mode=Navigation.Mode.None};
            if(toggle.graphic) toggle.graphic.color=theme.accent;
            Label(row,caption,60,0,w-110,h,20,theme.text);
            var done=Label(row,state.checklist[index]?"Ready":"",w-84,0,70,h,15,theme.muted);
            var rowButton=row.gameObject.AddComponent<Button>();
            rowButton.targetGraphic=row.GetComponent<Image>();
            rowButton.targetGraphic.raycastTarget=true;
            row.name=(state.checklist[index]?"[x]  ":"[ ]  ")+caption;
            rowButton.onClick.AddListener(()=>toggle.isOn=!toggle.isOn);
            // Each change writes the state, renames the row with an [x] or [ ] prefix, updates the
            // "Ready" text and saves.
            toggle.onValueChanged.AddListener(delegate(bool value) {
                state.checklist[index]=value;
                row.name=(value?"[x]  ":"[ ]  ")+caption;
                done.text=value?"Ready":"";
                Save();
            });
        }

        /// <summary>
        /// Builds the labelled switch and brings it into line with the saved setting. The change
        /// handler is attached afterwards, so the sync toggle here does not save or reapply motion.
        /// </summary>
        void MotionSwitch(Transform parent, float x, float y) {
            Label(parent,"Reduced motion",x,y,420,35,24,theme.text,true);
            Label(parent,"Keep focus feedback; skip movement and panel transitions.",
                x,y+37,700,30,16,theme.muted);
            var switchControl = PackControl(theme.switchControl,parent,
                "Reduced motion switch",x+740,y+4,160,50);
            var motionSwitch=switchControl.GetComponent<UltimateClean.Switch>();
            if (motionSwitch.IsToggled()!=state.reducedMotion) motionSwitch.Toggle();
            var value=Label(parent,state.reducedMotion?"On":"Off",x+940,y,70,50,18,theme.text);
            motionSwitch.OnSwitchChange += (bool reduced) => {
                state.reducedMotion=reduced;
                value.text=reduced?"On":"Off";
                // Saves, then reapplies motion settings to the whole screen one frame later.
                Save(); StartCoroutine(ApplyMotionNextFrame());
            };
            StartCoroutine(SettleSwitch(switchControl.GetComponent<Animator>()));
        }

        /// <summary>
        /// Snaps the switch's animator to the end (normalized time 1) of the state matching the
        /// setting. Update(0) applies that pose at once, and the animator is then left disabled
        /// under reduced motion.
        /// </summary>
        IEnumerator SettleSwitch(Animator animator) {
            yield return null; // let the control's private receiver subscribe
            // Stops when the switch has no Animator or it was destroyed during the wait.
            if(!animator) yield break;
            animator.enabled=true;
            animator.Play(state.reducedMotion?"Enabled":"Disabled",0,1);
            animator.Update(0);
            animator.enabled=!state.reducedMotion;
        }
        /// <summary>
        /// After one frame, updates every animator under screen, including inactive ones. Under
        /// reduced motion each is advanced one second, disabled and reset to unit scale; otherwise
        /// each is re-enabled. Speed is set in both cases.
        /// </summary>
        IEnumerator ApplyMotionNextFrame(){
            yield return null;
            foreach(var a in screen.GetComponentsInChildren<Animator>(true)){
                if (state.reducedMotion) {
                    a.Update(1); a.enabled=false; a.transform.localScale=Vector3.one;
                } else a.enabled=true;
                a.speed=state.animationSpeed;
            }
            // These searches omit inactive objects, unlike the animator pass above, so only active
            // atmosphere and feedback components get the new flag.
            foreach(var f in screen.GetComponentsInChildren<LauncherAtmosphere>())
                f.reducedMotion=state.reducedMotion;
            foreach(var f in screen.GetComponentsInChildren<MenuFeedback>())
                f.reducedMotion=state.reducedMotion;
            // Animated buttons without a Switch get a colour-tint transition under reduced motion
            // and the animation transition otherwise.
            foreach(var b in screen.GetComponentsInChildren<Button>()) {
                if(b.GetComponent<Animator>() && !b.GetComponent<UltimateClean.Switch>())
                    b.transition=state.reducedMotion?Selectable.Transition.ColorTint:Selectable.Transition.Animation;
            }
        }
    }
}
