/*
 * Draws a list as a grid of icons filled column by column: item i sits in row (i -
 * visibleStartIndex) % rows and column (i - visibleStartIndex) / rows. The setters and the
 * constructor round visibleStartIndex down to a multiple of rows, so the first drawn item starts a
 * column. Keyboard and click handlers mostly write nextSelectedItemIndex, and NeedsRendering or
 * GetRenderList later copy it into selectedItemIndex and call CheckForSelectionChanged.
 * GetRenderList rebuilds each frame from the background, optional position text, cached item
 * elements and the metadata element, then replays any key queued while animating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;

namespace NorveRix.Controls.ListRenderers
{
    public class UiListHorizontalIcons : UiListBase
    {
        /// <summary>
        /// Added to each item's width to get the horizontal step between columns, so neighbouring
        /// icons keep a small gap.
        /// </summary>
        private const float LOCATION_PADDING = 0.1f;
        /// <summary>
        /// The constructor replaces this with two screens of items, e.g. 3 rows by 7 columns gives
        /// 42. An element is reused only when the aging list holds more than this many.
        /// </summary>
        private int VISIBLE_CACHE_MAXITEMS = 50;
        /// <summary>
        /// The way items slide while animating: RIGHT moves them left by the elapsed offset and
        /// LEFT moves them right by it.
        /// </summary>
        private enum AnimationDirection
        {
            LEFT,
            NONE,
            RIGHT
        }

        private UiStatic backgroundElement;
        private UiStatic metadataElement;

        private string itemElementName;
        private string backgroundElementName;
        private string metadataElementName;

        /// <summary>
        /// The number of items GetRenderList draws per frame. It starts as rows * columns but a
        /// visibleItems attribute on the background node can replace it.
        /// </summary>
        private int visibleItems = 7;
        private int rows = 3;
        private int columns = 7;
        /// <summary>
        /// Index of the first drawn item, kept a multiple of rows by SetSelectionIndex,
        /// SetVisibleIndex and the horizontal keys so it starts a column.
        /// </summary>
        private int visibleStartIndex = 0;

        /// <summary>
        /// Maps each drawn item's rectangle to its list index. It is rebuilt on every
        /// GetRenderList, so clicks are tested against the last frame drawn.
        /// </summary>
        private Dictionary<RectangleF, int> clickableItems = new Dictionary<RectangleF, int>();

        private UiStatic positionInfoElement;

        /// <summary>
        /// Top-left of the grid, taken from the IconItem skin element. Every item position is an
        /// offset from it.
        /// </summary>
        private float originalY, originalX;

        private int animationDurationMS = 150;
        private AnimationDirection animationDirection = AnimationDirection.NONE;
        /// <summary>
        /// Start time for the slide. GetRenderList measures elapsed milliseconds from it to decide
        /// the offset and when the animation ends.
        /// </summary>
        private DateTime animationStartTime = DateTime.Now;

        private bool animationEnabled;

        private bool animating = false;

        /// <summary>
        /// Holds a key that arrived during an animation. Only the latest is kept, and GetRenderList
        /// replays it once animating is false.
        /// </summary>
        private KeyEventArgs queuedKey;

        public UiListHorizontalIcons(UiList.IUiListCallback callback, string backgroundName, string itemName, SkinHelper skinHelper, Hashtable args) : base(callback, skinHelper)
        {
            // The "Icon" prefix makes the background and item elements resolve to icon-specific
            // skin tags.
            this.backgroundElementName = @"Icon" + backgroundName;
            this.itemElementName = @"Icon" + itemName;
            this.metadataElementName = @"IconSelectionMetaData";

            /**
             * get the backgrond from the tag backgroundElementName
             */
            backgroundElement = new UiStatic(backgroundElementName, args, skinHelper);
            /**
             * get this from the tag IconSelectionMetaData. This is the text metadata under the background
             */
            metadataElement = new UiStatic(metadataElementName, args, skinHelper);

            /**
             * get user settings for animation
             */
            animationEnabled = SettingsHelper.GetInstance().GetSetting(@"/Settings/General/EnableAnimation", true);

            // load the layout of the items
            // ICONVIEW
            // - rows = 3 ... number of rows of icons
            // - columns = 7 ... number of columns

            XmlNode node = skinHelper.GetElementNode("IconView");
            // Rows and columns keep their defaults of 3 and 7 when the IconView node lacks the
            // attribute. A value that is not an integer makes int.Parse throw.
            if(node.Attributes.GetNamedItem("rows") != null)
            {
                this.rows = int.Parse(node.Attributes.GetNamedItem("rows").InnerText);
            }

            if (node.Attributes.GetNamedItem("columns") != null)
            {
                this.columns = int.Parse(node.Attributes.GetNamedItem("columns").InnerText);
            }

            // With 3 rows and 7 columns this gives 21 visible items and a cache limit of 42.
            this.VISIBLE_CACHE_MAXITEMS = rows * columns * 2;
            this.visibleItems = rows * columns;

            originalY = skinHelper.GetElementLocation("IconItem").Y;
            originalX = skinHelper.GetElementLocation("IconItem").X;

            XmlNode backgroundNode = skinHelper.GetElementNode(backgroundElementName);
            if (backgroundNode != null)
            {
                if (backgroundNode.Attributes.GetNamedItem("visibleItems") != null)
                {
                    // Read after visibleItems is set from rows * columns, so this attribute wins.
                    // Paging and scroll checks still use rows * columns.
                    this.visibleItems = int.Parse(backgroundNode.Attributes.GetNamedItem("visibleItems").InnerText);
                }
            }

            //positionInfoElement
            if(skinHelper.ElementIsDefined("IconPosition"))
            {
                // Optional. While this stays null, GetRenderList draws no position text.
                positionInfoElement = new UiStatic("IconPosition", args, skinHelper);
            }
        }

        public override void SetSelectionIndex(int index)
        {
            base.SetSelectionIndex(index);

            selectedItemIndex = index;

            // Selection moved above the window: the start is rounded down to the selected item's
            // column. With 3 rows and index 10, the start becomes 10 / 3 * 3 = 9.
            if(index < visibleStartIndex)
            {
                // backup
                visibleStartIndex = selectedItemIndex / rows;
                visibleStartIndex = visibleStartIndex * rows;
                
            }
            else if (index >= visibleStartIndex + (rows * columns))
            {
                // forward
                visibleStartIndex = (selectedItemIndex / rows);
                // The selected column becomes the first visible one. With 3 rows by 7 columns,
                // start 0 and index 25, the start becomes 24.
                visibleStartIndex = visibleStartIndex * rows;
                if (visibleStartIndex < 0)
                {
                    visibleStartIndex = 0;
                }
            }
        }

        public override int GetVisibleIndex()
        {
            return visibleStartIndex;
        }

        public override void SetVisibleIndex(int index)
        {
            this.visibleStartIndex = index;

            // Any index is rounded down to its column start, e.g. 8 becomes 6 with 3 rows. Index 0
            // is already a column start and skips the division.
            if (index != 0)
            {
                this.visibleStartIndex = index / rows;
                this.visibleStartIndex = visibleStartIndex * rows;
            }

            // Catches negative input. With 3 rows, -4 gives -3, which is then clamped to 0.
            if (visibleStartIndex < 0)
            {
                visibleStartIndex = 0;
            }
        }
        
        public override void SetListObjects(List<UiList.ListObject> listObjects, int selectedItemIndex)
        {
            // The window is reset before the base call so a new list opens at its first page. It
            // jumps only when the selected index lies beyond that page.
            this.visibleStartIndex = 0;
            base.SetListObjects(listObjects, selectedItemIndex);
            if (selectedItemIndex >= visibleStartIndex + (rows * columns))
            {
                // forward
                visibleStartIndex = (selectedItemIndex / rows);
                visibleStartIndex = visibleStartIndex * rows;
            }
        }

        protected override void UpdateSelectedMetadata(UiList.ListObject selectedObject)
        {
            // The metadata element shows the selected object's own properties, and
            // ClearSelectedMetadata hides it again.
            metadataElement.Args = selectedObject.properties;
            metadataElement.Visible = true;
        }

        protected override void ClearSelectedMetadata()
        {
            metadataElement.Visible = false;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = true;
            // Control-modified keys return early, so nothing changes and CheckForSelectionChanged
            // is not called.
            if (e.Control)
            {
                return false; // unhandled
            }

            switch (e.KeyCode)
            {
                case Keys.Up:
                    // Up moves within the current column. From the top row (index % rows == 0)
                    // control leaves the list through callback.ExitUp, even during an animation.
                    if (selectedItemIndex % rows > 0)
                    {
                        if (animating == false)
                        {
                            if (selectedItemIndex > 0)
                            {
                                nextSelectedItemIndex = selectedItemIndex;
                                nextSelectedItemIndex--;
                            }
                        }
                        else
                        {
                            // queue it
                            queuedKey = e;
                        }
                    }
                    else
                    {
                        callback.ExitUp();
                    }
                    break;
                case Keys.Down:
                    // From the bottom row control leaves through callback.ExitDown. The inner
                    // Count check stops at the last item of a short final column without exiting.
                    if (selectedItemIndex % rows < rows - 1)
                    {
                        if (animating == false)
                        {
                            if (selectedItemIndex < listObjects.Count - 1)
                            {
                                nextSelectedItemIndex = selectedItemIndex;
                                nextSelectedItemIndex++;
                            }
                        }
                        else
                        {
                            // queue it
                            queuedKey = e;
                        }
                    }
                    else
                    {
                        callback.ExitDown();
                    }
                    break;

                case Keys.Prior:
                    // Page up moves both the selection and the window back one screen, clamped at
                    // 0. With 3 by 7, selection 30 and start 27 become 9 and 6. Unlike the arrow
                    // keys, paging is not queued during an animation.
                    nextSelectedItemIndex = selectedItemIndex;
                    nextSelectedItemIndex -= (rows * columns); // page
                    if(nextSelectedItemIndex < 0)
                    {
                        nextSelectedItemIndex = 0;
                    }
                    visibleStartIndex -= (rows * columns);      // page
                    if(visibleStartIndex < 0)
                    {
                        visibleStartIndex = 0;
                    }
                    break;

                case Keys.Next:
                    nextSelectedItemIndex = selectedItemIndex + (rows * columns);   // page
                    // The selection is clamped to the last item. If the window would start past
                    // the end, it is set to the last item's column: with 50 items and 3 rows, 63
                    // becomes 49 / 3 * 3 = 48.
                    if(nextSelectedItemIndex > listObjects.Count - 1)
                    {
                        nextSelectedItemIndex = listObjects.Count - 1;
                    }
                    visibleStartIndex += (rows * columns);      // page
                    if(visibleStartIndex > listObjects.Count - 1)
                    {
                        visibleStartIndex = listObjects.Count - 1;
                        visibleStartIndex = visibleStartIndex / rows;
                        visibleStartIndex = visibleStartIndex * rows;
                    }
                    break;

                case Keys.Right:
                    if (animating == false)
                    {
                        // Right steps one whole column (rows items) and only when that index
                        // exists. When the new index falls past the window, the window scrolls by
                        // one column.
                        if (selectedItemIndex < listObjects.Count - rows)
                        {
                            nextSelectedItemIndex = selectedItemIndex;
                            nextSelectedItemIndex = nextSelectedItemIndex + rows;
                            if (nextSelectedItemIndex >= (visibleStartIndex + (rows * columns)))
                            {
                                visibleStartIndex += rows;
                            }
                        }
                    }else
                    {
                        // queue it
                        queuedKey = e;
                    }

                    break;
                case Keys.Left:
                    if (animating == false)
                    {
                        // Left works only outside the first column (index >= rows). It scrolls
                        // back one column when the new index is before the window.
                        if (selectedItemIndex > rows - 1)
                        {
                            nextSelectedItemIndex = selectedItemIndex;
                            nextSelectedItemIndex = nextSelectedItemIndex - rows;
                            if (nextSelectedItemIndex < visibleStartIndex)
                            {
                                visibleStartIndex -= rows;
                            }
                        }
                    }else
                    {
                        // queue it
                        queuedKey = e;
                    }

                    break;
                // Nothing is activated when the list is empty.
                case Keys.Return:
                    if (listObjects.Count > 0)
                    {
                        callback.ActivateItem(listObjects[selectedItemIndex]);
                    }
                    break;
                default:
                    handled = false;
                    break;
            }

            // Runs after every key that reaches the switch, handled or not, so listeners see any
            // selection change made above.
            CheckForSelectionChanged();

            return handled;
        }
        
        public override bool OnClick(PointF point)
        {
            // A single click only marks the hit item as the next selection. Activation happens on
            // double-click or Return.
            foreach(RectangleF rect in clickableItems.Keys)
            {
                if(rect.Contains(point))
                {
                    nextSelectedItemIndex = clickableItems[rect];
                    CheckForSelectionChanged();
                    return true;
                }
            }
            return false;
        }
        
        public override bool OnDblClick(PointF point)
        {
            foreach (RectangleF rect in clickableItems.Keys)
            {
                if (rect.Contains(point))
                {
                    // A double-click sets the selection directly, skipping nextSelectedItemIndex,
                    // and activates the hit item at once.
                    selectedItemIndex = clickableItems[rect];
                    callback.ActivateItem(listObjects[selectedItemIndex]);
                    return true;
                }
            }
            return false;
        }

        public override bool NeedsRendering()
        {
            // Has a side effect: a pending selection is committed here, which is why GetRenderList
            // calls this first.
            if(selectedItemIndex != nextSelectedItemIndex)
            {
                selectedItemIndex = nextSelectedItemIndex;
                CheckForSelectionChanged();
            }

            if(animating)
            {
                return true;
            }
            if (base.NeedsRendering())
            {
                return true;
            }
            return false;
        }

        public override List<UiElement> GetRenderList()
        {
            NeedsRendering();

            var renderList = new List<UiElement>();

            // Cleared here because the list is being rebuilt now.
            forceRender = false;

            renderList.AddRange(backgroundElement.GetRenderList());

            // New collections each frame, so no stale rectangles or indices remain from items that
            // scrolled away.
            clickableItems = new Dictionary<RectangleF, int>();
            visibleListItems = new List<int>();

            int numItems = visibleItems;

            var currTime = DateTime.Now;
            var span = new TimeSpan(currTime.Ticks - animationStartTime.Ticks);

            if (animationEnabled && animating)
            {
                // Once the duration has passed, the pending selection is committed and the slide
                // ends, so this frame draws the plain grid.
                if (span.TotalMilliseconds > animationDurationMS)
                {
                    this.selectedItemIndex = this.nextSelectedItemIndex;
                    CheckForSelectionChanged();
                    animating = false;
                }
                else
                {
                    // During a slide, two more items are drawn so icons entering from either edge
                    // are visible.
                    numItems = numItems + 2; // add an item to each direction
                }
            }
            else
            {
                this.selectedItemIndex = this.nextSelectedItemIndex;
                CheckForSelectionChanged();
            }

            // add position info
            if(positionInfoElement != null)
            {
                var pArgs = new Hashtable();
                // Shown one-based, e.g. the first of 20 items reads "1/20".
                var pos = selectedItemIndex + 1;
                pArgs["@positionInfo"] = pos  + "/" + listObjects.Count;

                positionInfoElement.Args = pArgs;
                renderList.AddRange(positionInfoElement.GetRenderList());
            }

            // Walks from the window start and stops at the end of the list even if fewer than
            // numItems were drawn.
            int i = this.visibleStartIndex;
            for (int k = 0; k < numItems; k++)
            {
                if (i >= 0 && i < listObjects.Count)
                {
                    var isSelected = false;
                    if (i == this.selectedItemIndex)
                    {
                        isSelected = true;
                    }

                    // The selection flag is written into the properties before hashing, so
                    // selected and unselected looks of an item get different cache keys.
                    listObjects[i].properties[@"@selected"] = isSelected;
                    var argHash = GetArgHash(listObjects[i].properties, isSelected);


                    UiStatic objectElement = null;
                    // Cache hit: the element moves to the front of the aging list, keeping the
                    // least recently used one at the end.
                    if (itemUiCache.ContainsKey(argHash) == true)
                    {
                        objectElement = itemUiCache[argHash];
                        itemUiCacheAging.Remove(objectElement);
                        itemUiCacheAging.Insert(0, objectElement);
                    }
                    else
                    {
                        UiStatic entryToRemove = null;
                        // Cache miss: once the aging list exceeds the limit, its last element is
                        // unmapped and reused with this item's properties. Otherwise a new element
                        // is built.
                        if (itemUiCacheAging.Count > VISIBLE_CACHE_MAXITEMS)
                        {
                            entryToRemove = itemUiCacheAging[(itemUiCacheAging.Count - 1)];

                            var uiHash = itemUiElementHashMap[entryToRemove];
                            itemUiCache.Remove(uiHash);
                            itemUiElementHashMap.Remove(entryToRemove);
                            itemUiCacheAging.RemoveAt((itemUiCacheAging.Count - 1));

                            entryToRemove.Args = listObjects[i].properties;

                        }
                        else
                        {
                            entryToRemove = new UiStatic(itemElementName, listObjects[i].properties, skinHelper);
                        }

                        objectElement = entryToRemove;

                        itemUiCache[argHash] = objectElement;
                        itemUiCacheAging.Remove(objectElement);
                        itemUiCacheAging.Insert(0, objectElement);

                        itemUiElementHashMap[objectElement] = argHash;
                    }

                    if (objectElement != null)
                    {
                        // Horizontal step per column: item width plus padding.
                        var widthEx = (objectElement.Location.Width + LOCATION_PADDING);
                        var x = originalX;

                        // With 3 rows, start 9 and i = 14 the offset is 5, giving row 2 and column
                        // 1.
                        var fRows = (i - visibleStartIndex) % rows;
                        var fColumns = (i - visibleStartIndex) / rows;

                        // Rows are spaced by item height plus 0.3.
                        objectElement.Location = new RectangleF(x + (fColumns * widthEx), (originalY + ((objectElement.Location.Height + 0.3f) * fRows)), objectElement.Location.Width, objectElement.Location.Height); // aspect ratio maybe wrong
     
                        if (animationEnabled && animating)
                        {
                            if (animationDirection == AnimationDirection.RIGHT)
                            {
                                // The slide offset grows linearly with elapsed time, e.g. halfway
                                // through the duration it is half of widthEx. This x uses the draw
                                // counter k, not the column.
                                objectElement.Location = new RectangleF(x + (k * widthEx) - (float)(widthEx / animationDurationMS * span.TotalMilliseconds), objectElement.Location.Y, objectElement.Location.Width, objectElement.Location.Height); // aspect ratio maybe wrong
                            }
                            else if (animationDirection == AnimationDirection.LEFT)
                            {
                                objectElement.Location = new RectangleF(x + (k * widthEx) + (float)(widthEx / animationDurationMS * span.TotalMilliseconds), objectElement.Location.Y, objectElement.Location.Width, objectElement.Location.Height); // aspect ratio maybe wrong
                            }
                        }

                        // Without a slide the selection is committed and the item gets its plain
                        // grid slot.
                        if (!animating || !animationEnabled)
                        {
                            this.selectedItemIndex = this.nextSelectedItemIndex;
                            CheckForSelectionChanged();

                            objectElement.Location = new RectangleF(x + ((fColumns * widthEx)), (originalY + ((objectElement.Location.Height + 0.3f) * fRows)), objectElement.Location.Width, objectElement.Location.Height); // aspect ratio maybe wrong
                        }

                        // The name includes the cache key, so each drawn element has a distinct
                        // name tied to its properties.
                        objectElement.ElementName = @"ui-list-item:" + argHash; // weird
                        renderList.AddRange(objectElement.GetRenderList());

                        // The final rectangle is what clicks are tested against. visibleListItems
                        // records which indices were drawn.
                        clickableItems[objectElement.Location] = i;
                        visibleListItems.Add(i);
                    }
                }
                i++;
                // Stops the loop once the list is exhausted.
                if (i >= listObjects.Count)
                {
                    break; // bail
                }
            }

            // Added after the items, so it renders over them.
            renderList.AddRange(metadataElement.GetRenderList());

            // A key queued during a slide is replayed once animating is false or animations are
            // off. Its new selection is committed on the next NeedsRendering or GetRenderList.
            if ((animating == false && queuedKey != null) ||
                (animationEnabled == false && queuedKey != null))
            {
                OnKeyDown(queuedKey);
                queuedKey = null;
            }

            return renderList;
        }

    }
}
