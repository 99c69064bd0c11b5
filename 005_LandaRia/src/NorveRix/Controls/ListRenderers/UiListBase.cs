/*
 * Base list renderer that holds the list objects, the current, pending and last-reported selection
 * indices, and a cache of item elements keyed by a hash of each item's properties. Subclasses
 * override the rendering, input and metadata hooks, which here do nothing or return false. The
 * shared piece they rely on is CheckForSelectionChanged, which notifies the callback and refreshes
 * selection metadata when the selected index or the selected item's properties change. With lazy
 * metadata on, that refresh is deferred, and NeedsRendering performs it once the selection has
 * been stable for a delay. The three cache collections are added to and removed from together, and
 * ClearCache empties all three in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace NorveRix.Controls.ListRenderers
{
    public class UiListBase
    {
        /// <summary>
        /// Items shown by the renderer; the indices in the selection fields and in visibleListItems
        /// are positions in this list.
        /// </summary>
        protected List<UiList.ListObject> listObjects = new List<UiList.ListObject>();
        protected SkinHelper skinHelper;
        /// <summary>
        /// selectedItemIndex is the item currently treated as selected; nextSelectedItemIndex is
        /// where input wants the selection to go, copied into selectedItemIndex by subclasses when
        /// they render; lastSelectedItemIndex is the index last reported to the callback, with -1
        /// meaning none, so the next check always reports.
        /// </summary>
        protected int selectedItemIndex = 0;
        protected int lastSelectedItemIndex = -1;
        protected int nextSelectedItemIndex = 0;

        protected UiList.IUiListCallback callback;
        /// <summary>
        /// When true, CheckForSelectionChanged only timestamps a change, and NeedsRendering updates
        /// the metadata after a delay.
        /// </summary>
        protected bool useLazyMetadata = false;
        protected bool forceRender = false;
        /// <summary>
        /// Property hash of the selected item at the last metadata update, compared to detect
        /// property changes while the selected index stays the same.
        /// </summary>
        protected string selectedMetadataHash = "";
        /// <summary>
        /// DateTime.MinValue means no lazy metadata update is pending.
        /// </summary>
        protected DateTime lastSelectionChangeTimeStamp = DateTime.MinValue;

        protected Dictionary<string, UiStatic> itemUiCache = new Dictionary<string, UiStatic>(); // makes it a tad faster as strings become object refs
        /// <summary>
        /// The front of the list is the most recently used element; eviction and ClearCache take
        /// from the back.
        /// </summary>
        protected List<UiStatic> itemUiCacheAging = new List<UiStatic>(); // track what is being actively viewed
        /// <summary>
        /// Reverse lookup from an element to its key in itemUiCache, so an element leaving the
        /// aging list can also be removed from the cache.
        /// </summary>
        protected Dictionary<UiStatic, string> itemUiElementHashMap = new Dictionary<UiStatic, string>(); // hashmap of item to hash

        /// <summary>
        /// Indices of the items placed during the last render; subclasses rebuild it on each
        /// render.
        /// </summary>
        protected List<int> visibleListItems = new List<int>();

        public UiListBase(UiList.IUiListCallback callback, SkinHelper skinHelper)
        {
            this.skinHelper = skinHelper;
            this.callback = callback;
        }

        public void UseLazyMetaData(bool useLazyMetadata)
        {
            this.useLazyMetadata = useLazyMetadata;
        }

        /// <summary>
        /// Disposes the cached item elements but leaves the cache collections as they are.
        /// </summary>
        public virtual void Dispose()
        {
            // clear it out
            foreach (var entry in itemUiCache.Values)
            {
                entry.Dispose();
            }
        }

        /// <summary>
        /// True only when the object is in the list and its index was placed during the last
        /// render; IndexOf uses the list's equality comparison.
        /// </summary>
        public virtual bool ObjectIsVisisble(UiList.ListObject listObject)
        {
            var index = listObjects.IndexOf(listObject);
            if (index != -1)
            {
                if(visibleListItems.Contains(index))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Works from the least recently used end, removing each element from all three collections
        /// and disposing it; every element in the aging list needs an entry in
        /// itemUiElementHashMap, or the lookup throws.
        /// </summary>
        public virtual void ClearCache()
        {
            // clear out any old items

            while (itemUiCacheAging.Count > 0)
            {
                var oldItem = itemUiCacheAging[(itemUiCacheAging.Count - 1)];

                var uiHash = itemUiElementHashMap[oldItem];
                itemUiCache.Remove(uiHash);
                itemUiElementHashMap.Remove(oldItem);
                itemUiCacheAging.RemoveAt((itemUiCacheAging.Count - 1));
                oldItem.Dispose();
            }
        }

        // this is handy for the client if they need to do look aheads, so they can "precache" data to speed things up
        public Dictionary<int, UiList.ListObject> GetVisibleObjects()
        {
            var ret = new Dictionary<int, UiList.ListObject>();

            foreach (int v in visibleListItems)
            {
                ret.Add(v, listObjects[v]);
            }

            return ret;
        }

        public virtual void SetListObjects(List<UiList.ListObject> listObjects, int selectedItemIndex)
        {
            // Cached elements are discarded because their hashes belong to the old items.
            ClearCache();
            visibleListItems = new List<int>();

            // An index equal to Count is kept here; GetSelectedObject, called from
            // CheckForSelectionChanged, then clamps the field to Count - 1, while the metadata
            // update below is skipped for it.
            if (selectedItemIndex > listObjects.Count)
            {
                selectedItemIndex = 0;
            }

            this.listObjects = listObjects;
            this.selectedItemIndex = selectedItemIndex;
            this.nextSelectedItemIndex = selectedItemIndex;
            // Clearing the timestamp cancels any pending lazy update for the old list, and -1
            // makes CheckForSelectionChanged treat the selection as new and notify the callback.
            lastSelectionChangeTimeStamp = DateTime.MinValue;
            lastSelectedItemIndex = -1;
            CheckForSelectionChanged();

            // Metadata is refreshed here even in lazy mode, so a newly set list shows its
            // selection's details at once.
            if (listObjects != null && listObjects.Count > selectedItemIndex)
            {
                UpdateSelectedMetadata(listObjects[selectedItemIndex]);
            }
        }

        /// <summary>
        /// Only the upper bound is clamped, so on an empty list the index becomes -1. Setting the
        /// pending index as well stops a later render, which copies next into selected, from
        /// undoing the change.
        /// </summary>
        public virtual void SetSelectionIndex(int index)
        {
            if (index >= listObjects.Count)
            {
                index = listObjects.Count - 1;
            }
            this.selectedItemIndex = index;
            this.nextSelectedItemIndex = index;
            CheckForSelectionChanged();
        }

        /// <summary>
        /// As a side effect, clamps the stored index into range before returning; for example,
        /// index 9 on a 5-item list becomes 4. Returns null for a null or empty list.
        /// </summary>
        public UiList.ListObject GetSelectedObject()
        {
            if (listObjects != null && listObjects.Count > 0)
            {
                if (selectedItemIndex < 0)
                {
                    selectedItemIndex = 0;
                }

                if (selectedItemIndex >= listObjects.Count)
                {
                    selectedItemIndex = listObjects.Count - 1;
                }

                return listObjects[selectedItemIndex];
            }
            else
            {
                return null;
            }
        }

        public virtual List<UiElement> GetRenderList()
        {
            return new List<UiElement>();
        }

        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            return false;
        }

        public int GetSelectionIndex()
        {
            return this.selectedItemIndex;
        }

        public virtual int GetVisibleIndex()
        {
            // no-op
            return 0;
        }


        public virtual void SetVisibleIndex(int index)
        {
            // no-op
        }

        public virtual bool OnClick(PointF point)
        {
            return false;
        }

        public virtual bool OnDblClick(PointF point)
        {
            return false;
        }

        protected virtual void UpdateSelectedMetadata(UiList.ListObject selectedObject)
        {
            // no ops here
        }

        protected virtual void ClearSelectedMetadata()
        {

        }

        /// <summary>
        /// Handles three cases. A new index on a non-empty list is reported to the callback and
        /// timestamped, with metadata refreshed at once unless lazy. The same index rechecks the
        /// selected item's property hash. A null or empty list hides the metadata.
        /// </summary>
        protected void CheckForSelectionChanged()
        {
            var curSelectedObj = GetSelectedObject();

            if (lastSelectedItemIndex != selectedItemIndex && listObjects != null && listObjects.Count != 0)
            {
                // An exception from the callback or from the metadata update is swallowed before
                // lastSelectedItemIndex is set, so the same change is tried again on the next
                // call.
                try
                {
                    if (selectedItemIndex >= listObjects.Count)
                    {
                        // actually should never happen, but just in-case
                        selectedItemIndex = listObjects.Count - 1;
                    }

                    if (callback != null)
                    {
                        callback.SelectedItem(listObjects[selectedItemIndex]);
                    }

                    lastSelectionChangeTimeStamp = DateTime.Now;
                    if (!useLazyMetadata)
                    {
                        forceRender = true;
                        UpdateSelectedMetadata(listObjects[selectedItemIndex]);
                    }
                    lastSelectedItemIndex = selectedItemIndex;
                }
                catch(Exception)
                {
                }
                
            }
            else if (curSelectedObj != null)
            {
                // Catches changes to the selected item's own properties while its index stays the
                // same.
                string args = GetArgHash(curSelectedObj.properties, true);
                if (args != selectedMetadataHash && !useLazyMetadata)
                {
                    forceRender = true;
                    UpdateSelectedMetadata(curSelectedObj);
                    selectedMetadataHash = args;
                }
            }
            else if (listObjects == null || listObjects.Count == 0)
            {
                this.ClearSelectedMetadata();
            }
        }

        public virtual bool NeedsRendering()
        {
            const int timer = 600;
            const int mvpTimer = 850;

            int ticks = timer;
            // MVP mode lengthens the lazy delay from 600 to 850 ms.
            bool mvpmode = SettingsHelper.GetInstance().GetSetting(@"/MVPMode", false);

            if(mvpmode)
            {
                ticks = mvpTimer;
            }

            // Example: the selection changes at t, and a call at t+700 ms in normal mode finds
            // t+600 earlier than now, so it refreshes the metadata once and clears the stamp;
            // later calls then depend only on forceRender.
            if (lastSelectionChangeTimeStamp != DateTime.MinValue && lastSelectionChangeTimeStamp.AddMilliseconds(ticks) < DateTime.Now && useLazyMetadata)
            {
                if (listObjects != null && listObjects.Count != 0)
                {
                    this.UpdateSelectedMetadata(listObjects[selectedItemIndex]);
                }
                lastSelectionChangeTimeStamp = DateTime.MinValue;
                return true;
            }
            else if (forceRender)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a cache key from key_value| for each property, in the Hashtable's enumeration
        /// order, and appends "True" when selected. For example, a single property title = A,
        /// selected, gives "title_A|True". A null value contributes an empty value, and a key that
        /// is not a string makes the foreach cast throw.
        /// </summary>
        protected string GetArgHash(Hashtable args, bool selected)
        {
            string ret = "";

            foreach (string k in args.Keys)
            {
                ret = ret + k + "_" + args[k]?.ToString() + "|";
            }

            if (selected)
            {
                ret += selected;
            }

            return ret;
        }

        public virtual bool OnMouseMove(PointF location)
        {
            return false;
        }

        public virtual bool OnMouseDown(PointF location)
        {
            return false;
        }

        public virtual bool OnMouseUp(PointF location)
        {
            return false;
        }

    }
}
