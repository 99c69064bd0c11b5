/*
 * A screen plugin that adds a list beside its buttons and a two-state focus deciding which control
 * gets key presses. Initialise creates the list after the base setup and then calls PopulateList,
 * so the list exists when that hook runs. Rendering joins the list's elements with the base ones.
 * Clicks and double-clicks reach the list only when the base does not consume them. Right moves
 * focus from the buttons to a visible list, and the list's ExitLeft callback moves it back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

using NorveRix;
using NorveRix.Controls;

using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace NorveRix.Base
{
    /// <summary>
    /// This sets up a simple plugin with a list of buttons and a list.
    /// Make sure you set buttons and list up in PopulateList()  
    /// </summary>
   public class SimpleButtonListPlugin : SimpleButtonPlugin, UiList.IUiListCallback
    {
        protected enum Focus
        {
            FOCUS_ON_BUTTONS, FOCUS_ON_LIST
        }

        /// <summary>
        /// Each change of focus sets the list's and the buttons' Selected flags together, one true
        /// and one false.
        /// </summary>
        protected Focus focus = Focus.FOCUS_ON_BUTTONS;

        protected UiList uiList;

        protected virtual void PopulateList()
        {
        }

        protected override void Initialise()
        {
            base.Initialise();

            // This plugin is the list's callback target, so the list reports activation, selection
            // and exits to the methods below.
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);
          
            PopulateList();

         

        }

        public override bool NeedsRendering()
        {
            // With ||, base.NeedsRendering is not called when the list already needs a redraw.
            return uiList.NeedsRendering() || base.NeedsRendering();
        }

        public override List<UiElement> GetRenderList()
        {
            // The local shadows the field, hence this.uiList; the list's elements come before the
            // base's in the result.
            List<UiElement> uiList = this.uiList.GetRenderList();

            uiList.AddRange(base.GetRenderList());

            return uiList;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // With list focus the list sees the key first, and only keys it declines fall through.
            if ((focus == Focus.FOCUS_ON_LIST) && uiList.OnKeyDown(e))
            {
                return true;
            }

            // Right moves focus only while the list is visible.
            if ((focus == Focus.FOCUS_ON_BUTTONS) && (e.KeyCode == Keys.Right) && (uiList.Visible))
            {
                focus = Focus.FOCUS_ON_LIST;
                uiList.Selected = true;
                uiButtonList.Selected = false;
                return true;
            }

            return base.OnKeyDown(e);
        }

        public override bool OnClick(PointF location)
        {
            // A click that the list takes also moves focus to it.
            if (base.OnClick(location))
            {
                return true;
            }

            if (uiList.OnClick(location))
            {
                focus = Focus.FOCUS_ON_LIST;
                uiList.Selected = true;
                uiButtonList.Selected = false;
                return true;
            }

            return false;
        }

        public override bool OnDblClick(PointF location)
        {
            if (base.OnDblClick(location))
            {
                return true;
            }

            if (uiList.OnDblClick(location))
            {
                focus = Focus.FOCUS_ON_LIST;
                uiList.Selected = true;
                uiButtonList.Selected = false;
                return true;
            }

            return false;
        }

        #region UiList.IUiListCallback

        public virtual void ActivateItem(UiList.ListObject selectedObject)
        {
        }

        public virtual void SelectedItem(UiList.ListObject selectedObject)
        {
        }

        /// <summary>
        /// Called by the list when the user leaves it to the left, returning focus and selection to
        /// the buttons.
        /// </summary>
        public void ExitLeft()
        {
            focus = Focus.FOCUS_ON_BUTTONS;
            uiList.Selected = false;
            uiButtonList.Selected = true;
        }

        public void ExitRight()
        {
            
        }

        public void ExitUp()
        {
            
        }

        public void ExitDown()
        {
            
        }

        #endregion
    }
}
