/*
 * Shows list items as a grid of rows × columns icons; the sizes come from the skin's IconView
 * node, and the window starts at visibleStartIndex. Most paths keep that start at a row boundary,
 * a multiple of columns. Arrow keys move the pending index by one item or one row, the page keys
 * move it by a whole grid, and the window shifts one row or one grid at a time. GetRenderList
 * commits the selection, places cached UiStatic elements by row and column from the IconItem
 * origin, and rebuilds the click map. While the animating flag is set and animation is enabled,
 * arrow keys are queued and replayed once it clears.
 */
using NorveRix;
using NorveRix.Controls;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using Svg.Skia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Xml;
using static NorveRix.Controls.UiList;

namespace NorveRix.Controls.ListRenderers
{
    public class UiListVerticallIcons : UiListBase
    {

        /// <summary>
        /// RIGHT slides items left over time and LEFT slides them right; NONE adds no offset.
        /// </summary>
        private enum AnimationDirection
        {
            LEFT,
            NONE,
            RIGHT
        }

        private UiStatic backgroundElement;
        private UiStatic metadataElement;
        /// <summary>
        /// Number of items GetRenderList draws. It defaults to rows × columns, and a visibleItems
        /// attribute on the background element replaces it.
        /// </summary>
        private int visibleItems = 7;
        private int visibleStartIndex = 0;
        private String itemElementName;
        private String backgroundElementName;
        private String metadataElementName;
        /// <summary>
        /// Top-left corner of the first grid cell, taken from the IconItem skin element.
        /// </summary>
        private float originalY;
        private float originalX;
        Dictionary<RectangleF, int> clickableItems = new Dictionary<RectangleF, int>();
        private UiStatic positionInfoElement;
        /// <summary>
        /// Recomputed in the constructor as twice the grid size.
        /// </summary>
        private int VISIBLE_CACHE_MAXITEMS = 50;
        private int rows = 3;
        private int columns = 7;
        private bool animationEnabled = false;

        private AnimationDirection animationDirection = AnimationDirection.NONE;
        private DateTime animationStartTime = DateTime.Now;
        private int animationDurationMS = 150;
        /// <summary>
        /// Arrow key held back while animating; GetRenderList replays it afterwards.
        /// </summary>
        private KeyEventArgs queuedKey = null;
        private bool animating = false;



        public UiListVerticallIcons(IUiListCallback callback, String backgroundName, String itemName, SkinHelper skinHelper, Hashtable args) : base(callback, skinHelper)
        {
            backgroundElementName = "Icon" + backgroundName;
            itemElementName = "Icon" + itemName;
            metadataElementName = "IconSelectionMetaData";
            backgroundElement = new UiStatic(backgroundElementName, args, skinHelper);
            metadataElement = new UiStatic(metadataElementName, args, skinHelper);
            // Animation defaults to on when the setting is absent.
            animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);

            XmlNode iconViewNode = skinHelper.GetElementNode("IconView");
            // The IconView node is dereferenced without a null check, so the skin must define it.
            if (iconViewNode.Attributes.GetNamedItem("rows") != null)
            {
                rows = int.Parse(iconViewNode.Attributes.GetNamedItem("rows").InnerText);
            }
            if (iconViewNode.Attributes.GetNamedItem("columns") != null)
            {
                columns = int.Parse(iconViewNode.Attributes.GetNamedItem("columns").InnerText);
            }
            // For example, 3 rows of 7 give visibleItems 21 and a cache limit of 42.
            VISIBLE_CACHE_MAXITEMS = rows * columns * 2;
            visibleItems = rows * columns;

            originalY = skinHelper.GetElementLocation("IconItem").Y;
            originalX = skinHelper.GetElementLocation("IconItem").X;

            // The background element can set visibleItems.
            XmlNode viewNode = skinHelper.GetElementNode(backgroundElementName);
            if (viewNode != null)
            {
                if (viewNode.Attributes.GetNamedItem("visibleItems") != null)
                {
                    visibleItems = int.Parse(viewNode.Attributes.GetNamedItem("visibleItems").InnerText);
                }
            }

            if (skinHelper.ElementIsDefined("IconPosition"))
            {
                positionInfoElement = new UiStatic("IconPosition", args, skinHelper);
            }
        }

        /// <summary>
        /// Snaps the window to the row containing the index whenever the index falls outside the
        /// grid. With 7 columns, a 21-item grid, start 0 and index 30, the start becomes 28.
        /// </summary>
        public override void SetSelectionIndex(int index)
        {
            base.SetSelectionIndex(index);
            this.selectedItemIndex = index;
            if (index < visibleStartIndex)
            {
                visibleStartIndex = ((selectedItemIndex / columns) * columns);
                return;
            }
            if (index >= visibleStartIndex + (rows * columns))
            {
                visibleStartIndex = ((selectedItemIndex / columns) * columns);
                if (visibleStartIndex < 0) visibleStartIndex = 0;
            }
        }

        public override int GetVisibleIndex()
        {
            return visibleStartIndex;
        }

        /// <summary>
        /// Rounds down to a row start: index 10 with 7 columns gives 7. Negatives end at 0.
        /// </summary>
        public override void SetVisibleIndex(int index)
        {
            this.visibleStartIndex = index;
            if (index != 0)
            {
                visibleStartIndex = (index / columns) * columns;
            }
            if (visibleStartIndex < 0) visibleStartIndex = 0;
        }

        /// <summary>
        /// With a 21-item grid, 7 columns and an initial selection of 25, the window starts at 21.
        /// </summary>
        public override void SetListObjects(List<ListObject> listObjects, int selectedItemIndex)
        {
            visibleStartIndex = 0;
            base.SetListObjects(listObjects, selectedItemIndex);
            if (selectedItemIndex >= visibleStartIndex + (rows * columns))
            {
                // This divides by columns, so the start lies at a row boundary.
                visibleStartIndex = (selectedItemIndex / columns) * columns;
            }
        }

        protected override void UpdateSelectedMetadata(ListObject selectedObject)
        {
            metadataElement.Args = selectedObject.properties;
            metadataElement.Visible = true;
        }

        protected override void ClearSelectedMetadata()
        {
            metadataElement.Visible = false;
        }

        /// <summary>
        /// Ctrl combinations are unhandled. Arrow keys are queued instead of applied while
        /// animating. Page keys and Return act immediately.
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
                case Keys.Up:
                    {
                        // From the first row, Up hands focus to the callback, where the plugin
                        // opens its strip. Otherwise it moves up one row and scrolls the window up
                        // a row when the target lies above it.
                        if (selectedItemIndex >= columns)
                        {
                            if (!animating)
                            {
                                if (selectedItemIndex >= columns)
                                {
                                    nextSelectedItemIndex = selectedItemIndex;
                                    nextSelectedItemIndex = nextSelectedItemIndex - columns;
                                }
                                if (nextSelectedItemIndex < visibleStartIndex)
                                    visibleStartIndex = visibleStartIndex - columns;
                            }
                            else
                            {
                                queuedKey = e;
                            }
                        }
                        else
                        {
                            callback.ExitUp();
                        }
                        break;
                    }
                case Keys.Down:
                    {
                        if (!animating)
                        {
                            // Moves down only when a full row exists below. With 20 items and 7
                            // columns, index 12 moves to 19, but index 13 stays because 13 < 13
                            // fails.
                            if (selectedItemIndex < listObjects.Count - columns)
                            {
                                nextSelectedItemIndex = selectedItemIndex;
                                nextSelectedItemIndex = nextSelectedItemIndex + columns;
                                if ((nextSelectedItemIndex >= visibleStartIndex + (rows * columns)))
                                {
                                    visibleStartIndex = visibleStartIndex + columns;
                                }
                            }
                        }
                        else
                        {
                            queuedKey = e;
                        }
                        break;
                    }
                case Keys.PageUp:
                    {
                        nextSelectedItemIndex = selectedItemIndex;
                        nextSelectedItemIndex = nextSelectedItemIndex - (rows * columns);
                        if (nextSelectedItemIndex < 0)
                        {
                            nextSelectedItemIndex = 0;
                        }
                        // Paging moves the window a whole grid. The forward page clamps to the
                        // last item, then rounds down to a row start.
                        visibleStartIndex = visibleStartIndex - (rows * columns);
                        if (visibleStartIndex < 0)
                        {
                            visibleStartIndex = 0;
                        }
                        break;
                    }
                case Keys.PageDown:
                    {
                        // With 50 items, a 21-item grid and 7 columns, a window at 42 would move
                        // to 63. That exceeds 49, so it clamps to 49 and rounds to 42, and the
                        // pending index clamps to 49.
                        nextSelectedItemIndex = selectedItemIndex;
                        nextSelectedItemIndex = nextSelectedItemIndex + (rows * columns);
                        if (nextSelectedItemIndex > (listObjects.Count - 1))
                        {
                            nextSelectedItemIndex = listObjects.Count - 1;
                        }
                        visibleStartIndex = visibleStartIndex + (rows * columns);
                        if (visibleStartIndex > (listObjects.Count - 1))
                        {
                            visibleStartIndex = listObjects.Count - 1;
                            visibleStartIndex = (visibleStartIndex / columns) * columns;
                        }
                        break;
                    }
                case Keys.Right:
                    {
                        if (!animating)
                        {
                            // Increments the pending index, so presses made before a commit
                            // accumulate. The index is linear, so moving right past a row's end
                            // wraps to the next row and scrolls the window when needed.
                            if (selectedItemIndex < listObjects.Count - 1)
                            {
                                nextSelectedItemIndex++;
                                if (nextSelectedItemIndex >= visibleStartIndex + (rows * columns))
                                {
                                    visibleStartIndex = visibleStartIndex + columns;

                                }
                            }
                        }
                        else
                        {
                            queuedKey = e;
                        }
                        break;
                    }
                case Keys.Left:
                    {
                        if (!animating)
                        {
                            // Mirror of Right: steps back linearly and scrolls up a row when the
                            // target precedes the window.
                            if (selectedItemIndex > 0)
                            {
                                nextSelectedItemIndex--;
                                if (nextSelectedItemIndex < visibleStartIndex)
                                {
                                    visibleStartIndex = visibleStartIndex - columns;
                                }
                            }
                        }
                        else
                        {
                            queuedKey = e;
                        }
                        break;
                    }
                case Keys.Return:
                    {
                        // Enter on an empty grid has nothing to activate.
                        if (selectedItemIndex >= 0 && selectedItemIndex < listObjects.Count)
                            callback.ActivateItem(listObjects[selectedItemIndex]);
                        break;
                    }
                default:
                    {
                        handled = false;
                        break;
                    }
            }
            // Runs after every key, including unhandled ones and queued ones.
            this.CheckForSelectionChanged();
            return handled;
        }

        /// <summary>
        /// Sets the pending index to the hit cell from the last drawn frame; the commit happens in
        /// NeedsRendering or GetRenderList.
        /// </summary>
        public override bool OnClick(PointF point)
        {
            foreach (RectangleF bounds in clickableItems.Keys)
            {
                if (bounds.Contains(point))
                {
                    nextSelectedItemIndex = clickableItems[bounds];
                    CheckForSelectionChanged();
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Activates the hit cell directly. nextSelectedItemIndex is left as is, and NeedsRendering
        /// copies it back into selectedItemIndex whenever the two differ.
        /// </summary>
        public override bool OnDblClick(PointF point)
        {
            foreach (RectangleF bounds in clickableItems.Keys)
            {
                if (bounds.Contains(point))
                {
                    selectedItemIndex = clickableItems[bounds];
                    callback.ActivateItem(listObjects[selectedItemIndex]);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps requesting frames for as long as the animating flag is set, so the slide advances
        /// even without input.
        /// </summary>
        public override bool NeedsRendering()
        {
            if (selectedItemIndex != nextSelectedItemIndex)
            {
                selectedItemIndex = nextSelectedItemIndex;
                CheckForSelectionChanged();
            }

            if (animating)
                return true;
            if (base.NeedsRendering()) return true;

            return false;
        }

        public override List<UiElement> GetRenderList()
        {
            this.NeedsRendering();
            List<UiElement> elementList = new List<UiElement>();
            this.forceRender = false;

            elementList.AddRange(backgroundElement.GetRenderList());
            clickableItems = new Dictionary<RectangleF, int>();
            visibleListItems = new List<int>();
            int itemsToRender = visibleItems;

            // Time elapsed since animationStartTime; it drives both the end of the animation and
            // the slide offset.
            TimeSpan timeSpan = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
            if (animationEnabled && animating)
            {
                // After the duration has passed, the pending selection is committed and animation
                // stops. Before that, two extra items are drawn so that cells slide into view.
                if (timeSpan.TotalMilliseconds > animationDurationMS)
                {
                    selectedItemIndex = nextSelectedItemIndex;
                    CheckForSelectionChanged();
                    animating = false;
                }
                else
                {
                    itemsToRender = itemsToRender + 2;
                }
            }
            else
            {
                selectedItemIndex = nextSelectedItemIndex;
                CheckForSelectionChanged();
            }

            if (positionInfoElement != null)
            {
                Hashtable hashtable = new Hashtable();
                hashtable["@positionInfo"] = (selectedItemIndex + 1).ToString() + "/" + listObjects.Count.ToString();
                positionInfoElement.Args = hashtable;
                elementList.AddRange(positionInfoElement.GetRenderList());
            }
            // Walks items linearly from the window start and stops at the list's end.
            int itemIndex = visibleStartIndex;
            for (int i = 0; i < itemsToRender; i++)
            {
                if (itemIndex >= 0 && itemIndex < listObjects.Count)
                {
                    bool selected = false;
                    if (itemIndex == selectedItemIndex)
                    {
                        selected = true;
                    }
                    // @selected is written into the item's properties before hashing, alongside
                    // the selected argument passed to GetArgHash.
                    listObjects[itemIndex].properties["@selected"] = selected;

                    String hash = GetArgHash(listObjects[itemIndex].properties, selected);
                    UiStatic element = null;
                    if (itemUiCache.ContainsKey(hash))
                    {
                        element = itemUiCache[hash];
                        itemUiCacheAging.Remove(element);
                        itemUiCacheAging.Insert(0, element);
                    }
                    else
                    {
                        // Same policy as the list view: over the limit, the least recently used
                        // element is unlinked and given this item's arguments.
                        if (itemUiCacheAging.Count > VISIBLE_CACHE_MAXITEMS)
                        {
                            element = itemUiCacheAging[itemUiCacheAging.Count - 1];
                            String key = itemUiElementHashMap[element];
                            itemUiCache.Remove(key);
                            itemUiElementHashMap.Remove(element);
                            itemUiCacheAging.RemoveAt(itemUiCacheAging.Count - 1);
                            element.Args = listObjects[itemIndex].properties;
                        }
                        else
                        {
                            element = new UiStatic(itemElementName, listObjects[itemIndex].properties, skinHelper);
                        }
                        itemUiCache[hash] = element;
                        itemUiCacheAging.Remove(element);
                        itemUiCacheAging.Insert(0, element);
                        itemUiElementHashMap[element] = hash;
                    }

                    if (element != null)
                    {
                        // Cells are spaced by width + 0.1 across and height + 0.3 down. With a
                        // 100×150 cell, column 2 of row 1 lands at originalX + 200.2 and originalY
                        // + 150.3.
                        float xDistance = element.Location.Width + 0.1f;
                        float workingX = originalX;
                        // Row and column come from the offset inside the window; an offset of 9
                        // with 7 columns gives row 1, column 2.
                        int row = (itemIndex - visibleStartIndex) / columns;
                        int col = (itemIndex - visibleStartIndex) % columns;
                        element.Location = new RectangleF(workingX + (col * xDistance), originalY + (element.Location.Height + 0.3f) * row, element.Location.Width, element.Location.Height);

                        if (animationEnabled && animating)
                        {

                            // During a slide, x comes from the loop counter i instead of the
                            // column, shifted by a fraction of one cell width that grows with
                            // elapsed time. At 75 ms of 150, the shift is half of xDistance.
                            if (animationDirection == AnimationDirection.RIGHT)
                            {
                                element.Location = new RectangleF(workingX + ((i * xDistance)) - (float)(xDistance / animationDurationMS * timeSpan.TotalMilliseconds), element.Location.Y, element.Location.Width, element.Location.Height);
                            }
                            else if ((animationDirection == AnimationDirection.LEFT))
                            {
                                element.Location = new RectangleF(workingX + (i * xDistance) + (float)(xDistance / animationDurationMS * timeSpan.TotalMilliseconds), element.Location.Y, element.Location.Width, element.Location.Height);
                            }
                        }
                        // Without an active slide, the plain grid position is applied again.
                        if (!animating || !animationEnabled)
                        {
                            element.Location = new RectangleF(workingX + (col * xDistance), originalY + (element.Location.Height + 0.3f) * row, element.Location.Width, element.Location.Height);
                        }
                        // Putting the hash in the element name gives each distinct argument set
                        // its own name.
                        element.ElementName = "ui-list-item:" + hash;
                        elementList.AddRange(element.GetRenderList());
                        // The click map is keyed by the final position, including any slide
                        // offset.
                        clickableItems[element.Location] = itemIndex;
                        visibleListItems.Add(itemIndex);
                    }

                }
                itemIndex++;
                if (itemIndex >= listObjects.Count) break;
            }

            elementList.AddRange(metadataElement.GetRenderList());
            // The held key is replayed only after the animating flag clears, or at once when
            // animation is off, and then discarded.
            if ((!animating && queuedKey != null) || ((!animationEnabled && queuedKey != null)))
            {
                OnKeyDown(queuedKey);
                queuedKey = null;
            }
            return elementList;
        }
    }
}
