/*
 * Renders a list as one column of skin-defined rows and scrolls a window of visibleRows items over
 * listObjects. Every skin element name is built as prefixName + "List…", so a skin can hold
 * several differently prefixed lists. Key, click and drag handlers move nextSelectedItemIndex and
 * visibleStartIndex. NeedsRendering or GetRenderList then copies the pending index into
 * selectedItemIndex and calls CheckForSelectionChanged. GetRenderList rebuilds the click map on
 * each call, so clicks are tested against the rows last drawn. Row elements are reused from a
 * hash-keyed cache in most-recently-used order.
 */
using NorveRix;
using NorveRix.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using static NorveRix.Controls.UiList;

namespace NorveRix.Controls.ListRenderers
{
    public class UiListList : UiListBase
    {
        private string prefixName;
        private UiStatic backgroundElement;
        private UiStatic metadataElement;
        private UiStatic metadataElement2;
        private UiStatic positionInfoElement;

        /// <summary>
        /// Window height in rows. It defaults to 12 and is replaced by the visibleRows attribute of
        /// the &lt;prefix&gt;ListView node when that attribute exists.
        /// </summary>
        private int visibleRows = 12;
        private int visibleStartIndex = 0;
        /// <summary>
        /// Position of the selection inside the window, in the range 0 to visibleRows−1;
        /// GetRenderList reassigns it from the row it actually draws as selected.
        /// </summary>
        private int selectedRowIndex = 0;
        /// <summary>
        /// Maps the bounds of each drawn row to its list index; replaced with a new map on every
        /// GetRenderList call.
        /// </summary>
        private Dictionary<RectangleF, int> clickableItems = new Dictionary<RectangleF, int>();
        /// <summary>
        /// Eviction starts only when more than 40 elements are cached, so the cache can hold 41
        /// elements at most.
        /// </summary>
        private const int VISIBLE_CACHE_MAXITEMS = 40;
        private String backgroundElementName;
        private String metadataElementName;
        private String metadataElementName2;

        /// <summary>
        /// Set during PageUp and PageDown so that the repeated Up or Down steps neither call ExitUp
        /// nor run CheckForSelectionChanged before the page move ends.
        /// </summary>
        private bool disableUpdate = false;


        public UiListList(String prefixName, IUiListCallback callback, String backgroundName, String itemName, SkinHelper skinHelper, Hashtable args) : base(callback, skinHelper)
        {
            this.prefixName = prefixName;
            if (this.prefixName == null)
            {
                this.prefixName = "";
            }
            backgroundElementName = prefixName + "List" + backgroundName;
            metadataElementName = prefixName + "ListSelectionMetaData";
            metadataElementName2 = prefixName + "ListSelectionMetaData2";

            // The background and the first metadata element are always created. The position and
            // second metadata elements exist only if the skin defines them, and the rest of the
            // class checks them for null.
            backgroundElement = new UiStatic(backgroundElementName, args, skinHelper);

            metadataElement = new UiStatic(metadataElementName, args, skinHelper);
            XmlNode viewNode = skinHelper.GetElementNode(prefixName + "ListView");
            if (viewNode != null)
            {
                if (viewNode.Attributes.GetNamedItem("visibleRows") != null)
                {
                    // int.Parse throws FormatException if the skin attribute is not an integer.
                    visibleRows = int.Parse(viewNode.Attributes["visibleRows"].InnerText);
                }
            }

            if (skinHelper.ElementIsDefined(prefixName + "ListPosition"))
            {
                positionInfoElement = new UiStatic(prefixName + "ListPosition", args, skinHelper);
            }
            if (skinHelper.ElementIsDefined(metadataElementName2))
            {
                metadataElement2 = new UiStatic(metadataElementName2, args, skinHelper);
            }

            selectedRowIndex = 0;
        }

        /// <summary>
        /// Puts the window back at the top and then scrolls only if the initial selection lies
        /// beyond the first page. In that case the selected item becomes the top row: with 12 rows
        /// and selectedItemIndex 20, visibleStartIndex becomes 20.
        /// </summary>
        public override void SetListObjects(List<ListObject> listObjects, int selectedItemIndex)
        {
            visibleStartIndex = 0;
            base.SetListObjects(listObjects, selectedItemIndex);
            if (selectedItemIndex >= visibleStartIndex + visibleRows)
            {
                visibleStartIndex = selectedItemIndex;
            }
        }

        /// <summary>
        /// Scrolls as little as needed. A selection above the window becomes the top row, and one
        /// below it becomes the bottom row. With 12 rows, start 0 and index 15, the start becomes
        /// 15 − 11 = 4, showing items 4 to 15.
        /// </summary>
        public override void SetSelectionIndex(int index)
        {
            base.SetSelectionIndex(index);
            if (index < visibleStartIndex)
            {
                visibleStartIndex = index;
                return;
            }
            if (index >= visibleStartIndex + visibleRows)
            {
                visibleStartIndex = (index) - (visibleRows - 1);
                if (visibleStartIndex < 0) visibleStartIndex = 0;
            }
        }

        public override int GetVisibleIndex()
        {
            return visibleStartIndex;
        }

        public override void SetVisibleIndex(int index)
        {
            // Negative values clamp to 0; there is no upper clamp.
            visibleStartIndex = index;
            if (visibleStartIndex < 0) visibleStartIndex = 0;
        }

        /// <summary>
        /// Both metadata panels take the selected object's property table as their arguments.
        /// </summary>
        protected override void UpdateSelectedMetadata(ListObject selectedObject)
        {
            metadataElement.Args = selectedObject.properties;
            if (!metadataElement.Visible) metadataElement.Visible = true;

            if (metadataElement2 != null)
            {
                metadataElement2.Args = selectedObject.properties;
                metadataElement2.Visible = true;
            }
        }

        protected override void ClearSelectedMetadata()
        {
            metadataElement.Visible = false;
            if (metadataElement2 != null)
            {
                metadataElement2.Visible = false;
            }
        }

        /// <summary>
        /// Commits a pending keyboard or click selection before asking the base class whether a
        /// redraw is needed.
        /// </summary>
        public override bool NeedsRendering()
        {
            if (selectedItemIndex != nextSelectedItemIndex)
            {
                selectedItemIndex = nextSelectedItemIndex;
                CheckForSelectionChanged();
            }
            if (base.NeedsRendering()) return true;

            return false;
        }

        /// <summary>
        /// Ctrl combinations are left unhandled. Left and Right are passed to the callback, where
        /// the plugin uses Left to open its strip. Up and Down change only the pending index; the
        /// page keys commit it on each step.
        /// </summary>
        public override bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = true;
            if (e.Control)
            {
                handled = false;
                return handled;
            }
            switch (e.KeyCode)
            {
                case Keys.Right:
                    callback.ExitRight();
                    break;
                case Keys.Left:
                    callback.ExitLeft();
                    break;
                case Keys.PageUp:
                    // Runs Up visibleRows times. Copying the pending index into selectedItemIndex
                    // after each step makes the next step move one item further; with 12 rows and
                    // selection 30, this ends at 18. After the flag clears, the outer call runs
                    // CheckForSelectionChanged once.
                    disableUpdate = true;
                    for (int i = 0; i < visibleRows; i++)
                    {
                        this.OnKeyDown(new KeyEventArgs(Keys.Up));
                        selectedItemIndex = nextSelectedItemIndex;
                    }
                    disableUpdate = false;
                    break;
                case Keys.PageDown:
                    disableUpdate = true;
                    for (int i = 0; i < visibleRows; i++)
                    {
                        this.OnKeyDown(new KeyEventArgs(Keys.Down));
                        selectedItemIndex = nextSelectedItemIndex;
                    }
                    disableUpdate = false;
                    break;
                case Keys.Down:
                    // Stops at the last item. The row index moves down until it reaches the bottom
                    // row, and only then does the window scroll by one.
                    if (selectedItemIndex < listObjects.Count - 1)
                    {
                        nextSelectedItemIndex = selectedItemIndex;
                        nextSelectedItemIndex += 1;
                        selectedRowIndex++;
                        if (selectedRowIndex >= visibleRows)
                        {
                            selectedRowIndex = visibleRows - 1;
                            visibleStartIndex++;
                        }
                    }
                    break;
                case Keys.Up:
                    // On the first item, Up hands focus to the callback through ExitUp, but not
                    // while a PageUp is stepping.
                    if (selectedItemIndex > 0)
                    {
                        nextSelectedItemIndex = selectedItemIndex;
                        nextSelectedItemIndex -= 1;
                        selectedRowIndex--;
                        if (selectedRowIndex < 0)
                        {
                            selectedRowIndex = 0;
                            visibleStartIndex--;
                        }
                    }
                    else if (!disableUpdate)
                    {
                        callback.ExitUp();
                    }
                    break;
                case Keys.Return:
                    // Does nothing on an empty or null list.
                    if (listObjects != null && listObjects.Count > 0 && selectedItemIndex < listObjects.Count)
                    {
                        callback.ActivateItem(listObjects[selectedItemIndex]);
                    }
                    break;
                default:
                    handled = false;
                    break;
            }
            if (!disableUpdate)
            {
                this.CheckForSelectionChanged();
            }
            return handled;
        }

        /// <summary>
        /// Tests the rows drawn by the last GetRenderList. On a hit it sets the pending index and
        /// the row offset within the window, then returns true.
        /// </summary>
        public override bool OnClick(PointF point)
        {
            foreach (RectangleF bounds in clickableItems.Keys)
            {
                if (bounds.Contains(point))
                {
                    nextSelectedItemIndex = clickableItems[bounds];
                    selectedRowIndex = nextSelectedItemIndex - visibleStartIndex;
                    CheckForSelectionChanged();
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// The hit row only decides whether activation happens; the item activated is the one at
        /// selectedItemIndex after CheckForSelectionChanged.
        /// </summary>
        public override bool OnDblClick(PointF point)
        {
            foreach (RectangleF bounds in clickableItems.Keys)
            {
                if (bounds.Contains(point))
                {
                    CheckForSelectionChanged();
                    callback.ActivateItem(listObjects[selectedItemIndex]);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drag anchor and starting row, recorded by OnMouseDown.
        /// </summary>
        PointF dragStartLocation;
        int dragSelectedIndex;
        /// <summary>
        /// A drag begins only when the press lands on a row, which also selects that row.
        /// </summary>
        public override bool OnMouseDown(PointF location)
        {
            if (OnClick(location))
            {
                dragStartLocation = location;
                dragSelectedIndex = selectedRowIndex;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Scrolls by whole rows while dragging. Dragging upward moves the window forward and
        /// dragging downward moves it back. The anchor moves only when a scroll happens, so
        /// movement smaller than a row keeps accumulating. The window start is clamped between 0
        /// and the last item's index.
        /// </summary>
        public override bool OnMouseMove(PointF location)
        {
            var yChange = location.Y - dragStartLocation.Y;
            Logger.Debug("Moved vertically: " + yChange.ToString());
            Logger.Debug("Original: " + dragStartLocation.ToString() + "  Now: " + location.ToString());
            var itemHeight = skinHelper.GetRelativeElementRectangle(prefixName + "ListItemNormal");
            float newHeight = itemHeight.Height;
            // The cast truncates toward zero. With rows 40 high, a move of −95 gives −2.375, which
            // becomes −2, so visibleStartIndex grows by 2.
            int changedItems = (int)(yChange / newHeight);
            Logger.Debug("Moved " + changedItems.ToString() + " rows");
            if (changedItems <= -1)
            {

                if (visibleStartIndex < listObjects.Count - 1)
                {
                    visibleStartIndex -= changedItems;
                    this.dragStartLocation = location;
                    if (visibleStartIndex >= listObjects.Count - 1)
                    {
                        visibleStartIndex = listObjects.Count - 1;
                    }
                    return true;
                }
            }
            else if (changedItems >= 1)
            {

                if (visibleStartIndex > 0)
                {
                    visibleStartIndex -= changedItems;
                    if (visibleStartIndex < 0)
                    {
                        visibleStartIndex = 0;
                    }
                    this.dragStartLocation = location;
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Commits the pending selection, resets the click map and visible-item list, and then
        /// stacks the background, position text, rows and metadata in that order.
        /// </summary>
        public override List<UiElement> GetRenderList()
        {
            NeedsRendering();
            List<UiElement> elementList = new List<UiElement>();
            forceRender = false;
            clickableItems = new Dictionary<RectangleF, int>();
            visibleListItems = new List<int>();

            elementList.AddRange(backgroundElement.GetRenderList());

            if (positionInfoElement != null)
            {
                Hashtable hashtable = new Hashtable();
                // The position text is 1-based, for example "3/10" for the third of ten items.
                hashtable["@positionInfo"] = (selectedItemIndex + 1).ToString() + "/" + listObjects.Count.ToString();
                positionInfoElement.Args = hashtable;
                elementList.AddRange(positionInfoElement.GetRenderList());
            }

            // A value of −1 in either index is treated as 0 for this and later frames.
            if (visibleStartIndex == -1)
            {
                visibleStartIndex = 0;
            }
            if (selectedItemIndex == -1)
            {
                selectedItemIndex = 0;
            }

            for (int i = 0; i < visibleRows; i++)
            {
                // The last page can show fewer than visibleRows rows.
                if (visibleStartIndex + i >= listObjects.Count) break;

                ListObject lo = listObjects[visibleStartIndex + i];

                bool selected = false;
                if ((visibleStartIndex + i) == selectedItemIndex)
                {
                    // Keeps the row offset in step with the window after scrolls that bypassed the
                    // key handlers.
                    selectedRowIndex = i;
                    selected = true;
                }

                // ListItem and ListContainer take the same Normal and Selected element names.
                // OBJECT_IMAGE is written into the object's own properties before GetArgHash reads
                // them.
                Hashtable itemArgs = lo.properties;
                String elementImageName = "";
                if (lo is ListItem)
                {
                    elementImageName = prefixName + "ListItemNormal";
                    if (selected)
                    {
                        elementImageName = prefixName + "ListItemSelected";
                    }
                    lo.properties["OBJECT_IMAGE"] = elementImageName;
                }
                else if (lo is ListContainer)
                {
                    elementImageName = prefixName + "ListItemNormal";
                    if (selected)
                    {
                        elementImageName = prefixName + "ListItemSelected";
                    }
                    lo.properties["OBJECT_IMAGE"] = elementImageName;
                }

                String hash = GetArgHash(itemArgs, selected);
                var itemBounds = skinHelper.GetRelativeElementRectangle(prefixName + "ListItemNormal");
                // Rows are stacked at their skin height plus 0.3. With height 40, row 3 sits 121.2
                // below the first row.
                float oneHeight = itemBounds.Height + 0.3f;
                itemBounds.Y += i * oneHeight;
                UiStatic item = null;
                // On a cache hit, the element moves to the front of the aging list, which is kept
                // most recent first.
                if (itemUiCache.ContainsKey(hash))
                {
                    item = itemUiCache[hash];
                    itemUiCacheAging.Remove(item);
                    itemUiCacheAging.Insert(0, item);
                }
                else
                {
                    // When over the limit, the oldest element (at the end of the aging list) is
                    // unlinked from both maps and reused for this row instead of allocating a new
                    // one.
                    if (itemUiCacheAging.Count > VISIBLE_CACHE_MAXITEMS)
                    {
                        item = itemUiCacheAging[itemUiCacheAging.Count - 1];
                        String key = itemUiElementHashMap[item];
                        itemUiCache.Remove(key);
                        itemUiElementHashMap.Remove(item);
                        itemUiCacheAging.RemoveAt(itemUiCacheAging.Count - 1);

                        item.Name = elementImageName;
                        item.ElementName = elementImageName;
                        item.Args = lo.properties;
                        if (lo.properties.ContainsKey("@name"))
                        {
                            // The item name is appended to the element name, which on a reused
                            // element has first been reset to the base name.
                            item.ElementName += (String)lo["@name"];
                        }
                    }
                    else
                    {
                        item = new UiStatic(elementImageName, lo.properties, skinHelper);
                        if (lo.properties.ContainsKey("@name"))
                        {
                            item.ElementName += (String)lo["@name"];
                        }
                    }
                    itemUiCache[hash] = item;
                    // Removing before inserting keeps each element in the aging list only once,
                    // even when it is a reused element.
                    itemUiCacheAging.Remove(item);
                    itemUiCacheAging.Insert(0, item);
                    itemUiElementHashMap[item] = hash;
                }

                item.Location = itemBounds;
                // The click map is keyed by the row's final on-screen bounds.
                clickableItems[item.Location] = visibleStartIndex + i;
                visibleListItems.Add(visibleStartIndex + i);
                elementList.AddRange(item.GetRenderList());
            }

            elementList.AddRange(metadataElement.GetRenderList());
            if (metadataElement2 != null)
            {
                elementList.AddRange(metadataElement2.GetRenderList());
            }
            return elementList;
        }

        public virtual void ClearCache()
        {
        }
    }
}
