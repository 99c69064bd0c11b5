/*
 * Wraps a list of property bags behind one of four interchangeable render helpers, chosen by view
 * mode, and forwards input, selection and rendering to whichever helper is current. Items are
 * ListObject hashtables whose keys feed skin templates. SetListObjects stamps each item with its
 * position and the control's focus state before passing the list to the helper. Changing the view
 * mode disposes the old helper and builds a new one from the same elements, callback and t.
 * Clicks, double clicks, keys and rendering are ignored while the control is hidden, but mouse
 * down, up and move are forwarded regardless.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using NorveRix.Controls.ListRenderers;
using SkiaSharp;

namespace NorveRix.Controls 
{
    public class UiList : UiControl
    {
        /// <summary>
        /// List and Icons are aliases with the same values as LIST and VERTICAL_ICON, so either
        /// spelling compares equal.
        /// </summary>
        public enum ViewMode
        {
            LIST,
            COVERS,
            HORIZONTAL_ICON,
            VERTICAL_ICON,
            List = LIST,
            Icons = VERTICAL_ICON
        }

        /// <summary>
        /// Implementing IEnumerable with an Add method allows collection-initializer syntax;
        /// enumerating yields the Hashtable's DictionaryEntry pairs in no fixed order.
        /// </summary>
        public class ListObject : IEnumerable
        {
            public Hashtable properties = new Hashtable();
            public void Add(string key, object value)
            {
                this.properties[key] = value;
            }
            public IEnumerator GetEnumerator()
            {
                return this.properties.GetEnumerator();
            }
            public object this[string key]
            {
                get
                {
                    return this.properties[key];
                }
                set
                {
                    this.properties[key] = value;
                }
            }
        }

        public class ListItem : ListObject
        {
           
        }

        public class ListContainer : ListObject
        {
        }

        /// <summary>
        /// Passed unchanged to whichever render helper SetViewMode creates.
        /// </summary>
        public interface IUiListCallback
        {
            void ActivateItem(ListObject selectedObject);
            void SelectedItem(ListObject selectedObject);
           

            void ExitLeft();
            void ExitRight();
            void ExitUp();
            void ExitDown();
        }

        UiListBase renderHelper;

        List<ListObject> listObjects;

        IUiListCallback callback;

        string backgroundElement;
        string itemElement;

        string prefixName;

        /// <summary>
        /// The initial value matters only for the first SetViewMode call, which builds a helper
        /// regardless because renderHelper is still null.
        /// </summary>
        ViewMode viewMode = ViewMode.COVERS;


        /// <summary>
        /// This overload leaves prefixName null, and that null is what the LIST helper receives.
        /// </summary>
        public UiList(IUiListCallback callback, string backgroundElement, string itemElement, Hashtable args, SkinHelper skinHelper, ViewMode initialView)
            : base(backgroundElement, args, skinHelper)
        {
           
            this.backgroundElement = backgroundElement;
            this.itemElement = itemElement;
            this.callback = callback;

            alpha = skinHelper.GetElementAlpha(backgroundElement);

            SetViewMode(initialView);
        }

        public UiList(IUiListCallback callback, string namePrefix, string backgroundElement, string itemElement, Hashtable args, SkinHelper skinHelper, ViewMode initialView)
            : base(backgroundElement, args, skinHelper)
        {
            this.backgroundElement = backgroundElement;
            this.itemElement = itemElement;
            this.callback = callback;
            prefixName = namePrefix;

            alpha = skinHelper.GetElementAlpha(backgroundElement);

            SetViewMode(initialView);
        }

        public ViewMode GetViewMode()
        {
            return viewMode;
        }
        
        /// <summary>
        /// Does nothing if no helper exists yet.
        /// </summary>
        public void UseLazyMetaData(bool useLazyMetadata)
        {
            if (renderHelper != null)
            {
                renderHelper.UseLazyMetaData(useLazyMetadata);
            }
        }
        
        public ListObject GetSelectedObject()
        {
            return renderHelper.GetSelectedObject();
        }

        public void SetViewMode(ViewMode viewMode)
        {
            // Calling again with the same mode while a helper exists is a no-op, so repeated calls
            // keep the existing helper.
            if (this.viewMode == viewMode && renderHelper != null)
                return;

            if (this.viewMode != viewMode && renderHelper != null)
                renderHelper.Dispose();

            // Horizontal icons fall back to LIST when the skin has no "IconView" element. The old
            // helper was already disposed above, because the requested mode differed.
            if (viewMode == ViewMode.HORIZONTAL_ICON && !skinHelper.ElementIsDefined("IconView"))
                viewMode = ViewMode.LIST;

            this.viewMode = viewMode;

            // The new helper is built without the current objects; objects reach a helper only
            // through SetListObjects.
            if (viewMode == ViewMode.COVERS)
            {
                renderHelper = new UiListCovers(callback, backgroundElement, itemElement, skinHelper, t);
            }
            else if (viewMode == ViewMode.LIST)
            {
                renderHelper = new UiListList(prefixName, callback, backgroundElement, itemElement, skinHelper, t);
            }
            else if (viewMode == ViewMode.HORIZONTAL_ICON)
            {
                renderHelper = new UiListHorizontalIcons(callback, backgroundElement, itemElement, skinHelper, t);
            }
            else if (viewMode == ViewMode.VERTICAL_ICON)
            {
                renderHelper = new UiListVerticallIcons(callback, backgroundElement, itemElement, skinHelper, t);
            }
        }

        public void SetListObjects(List<ListObject> listObjects)
        {
            SetListObjects(listObjects, 0);
        }

        public void SetListObjects(List<ListObject> listObjects, int selectedItemIndex)
        {
            this.listObjects = listObjects;

            // Negative indexes are clamped to 0; the upper bound is left to the helper.
            if (selectedItemIndex < 0)
                selectedItemIndex = 0;

            int i = 1;
            foreach (ListObject listObject in listObjects)
            {
                // Position text is 1-based, so the third of five objects gets "3/5" and "(3/5)".
                listObject.properties["@positionInfo"] = i.ToString() + "/" + listObjects.Count.ToString();
                listObject.properties["@positionInfoBrackets"] = "(" + i.ToString() + "/" + listObjects.Count.ToString() + ")";
                i++;

                // The focus flags are written as an opposite pair so templates can test either
                // one; the Selected setter rewrites them when focus changes later.
                if (Selected)
                {
                    listObject.properties["@controlSelected"] = true;
                    listObject.properties["@controlNotSelected"] = false;
                }
                else
                {
                    listObject.properties["@controlSelected"] = false;
                    listObject.properties["@controlNotSelected"] = true;
                }
            }

            // The stamped objects are the caller's own instances, so the caller's list also
            // carries the new keys.
            renderHelper.SetListObjects(listObjects, selectedItemIndex);
        }

        public bool ObjectIsVisisble(ListObject listObject)
        {
            return renderHelper.ObjectIsVisisble(listObject);
        }

        public Dictionary<int, ListObject> GetVisibleObjects()
        {
            return renderHelper.GetVisibleObjects();
        }

        public override bool NeedsRendering()
        {
            return renderHelper.NeedsRendering();
        }


        public override bool OnClick(PointF point)
        {
            // A hidden list reports the click as unhandled. When it is visible, a helper hit wins
            // and the base handler runs only on a miss.
            if (!visible)
                return false;
            if (renderHelper.OnClick(point))
                return true;
            return base.OnClick(point);
        }

        /// <summary>
        /// Unlike OnClick, an unhandled double click does not fall back to the base class.
        /// </summary>
        public override bool OnDblClick(PointF point)
        {
            if (!visible)
                return false;
            if (renderHelper.OnDblClick(point))
                return true;
            return false;
        }


        /// <summary>
        /// Mouse down, up and move skip the visibility check that the click and key handlers make.
        /// </summary>
        public bool OnMouseDown(PointF location)
        {
            return renderHelper.OnMouseDown(location);
        }

        public bool OnMouseUp(PointF location)
        {
            return renderHelper.OnMouseUp(location);
        }

        public bool OnMouseMove(PointF location)
        {
            return renderHelper.OnMouseMove(location);
        }

        public List<ListObject> GetListObjects()
        {
            return this.listObjects;
        }

        public bool OnKeyDown(KeyEventArgs e)
        {
            // Keys are refused while the list is hidden, so the helper never sees them then.
            if (!visible)
                return false;

            return renderHelper.OnKeyDown(e);
        }

        public int GetSelectionIndex()
        {
            return renderHelper.GetSelectionIndex();
        }

        public void SetSelectionIndex(int index)
        {
            renderHelper.SetSelectionIndex(index);
        }

        public virtual int GetVisibleIndex()
        {
            return renderHelper.GetVisibleIndex();
        }

        public virtual void SetVisibleIndex(int index)
        {
            renderHelper.SetVisibleIndex(index);
        }


        /// <summary>
        /// Returns an empty list while hidden, so nothing from the helper is drawn.
        /// </summary>
        public virtual List<UiElement> GetRenderList()
        {
            List<UiElement> ret = new List<UiElement>();

            if (visible)
                ret.AddRange(renderHelper.GetRenderList());
           

            return ret;
        }

        public override void Dispose()
        {
            base.Dispose();
            if (renderHelper != null)
                renderHelper.Dispose();
        }

        public override bool Selected
        {
            get
            {
                return base.Selected;
            }
            set
            {
                base.Selected = value;

                // listObjects stays null until SetListObjects runs, so a focus change before that
                // touches no items.
                if (listObjects != null)
                {
                    foreach (ListObject listObject in listObjects)
                    {
                        if (Selected)
                        {
                            listObject.properties["@controlSelected"] = true;
                            listObject.properties["@controlNotSelected"] = false;
                        }
                        else
                        {
                            listObject.properties["@controlSelected"] = false;
                            listObject.properties["@controlNotSelected"] = true;
                        }
                    }
                }
            }
        }
    }
}
