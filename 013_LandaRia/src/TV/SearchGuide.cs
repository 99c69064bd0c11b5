/*
 * A screen plugin that, on its first activation, loads the Search skin and builds a vertical list
 * with one item per character of a translated alphabet string. It renders only that list. Key
 * presses are passed to the list only while it is selected, and every other input handler and list
 * callback does nothing. GetRenderList relies on Activate having run first, because the list is
 * only created during initialisation.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using NorveRix;
using NorveRix.Controls;
using LandaRia;

namespace LandaRia.TV
{
  /// <summary>
  /// Search Guide Screen Implementation
  /// </summary>
  public class SearchGuide : IScreenPlugin, UiList.IUiListCallback
  {
    #region members

    /// <summary>
    /// Tag names handed to UiList along with the skin helper.
    /// </summary>
    const string LIST_VIEW_TAG = "View";
    const string LIST_ITEM_TAG = "Item";

    /// <summary>
    /// Set once the list is built, so that later Activate calls reuse the existing list.
    /// </summary>
    bool initialised = false;
    SkinHelper skinHelper = null;
    UiList listFirstLetter;

    #endregion

    #region IScreenPlugin Members

    public string GetName()
    {
      return "Search";
    }

    public string GetDescription()
    {
      return "Search for your favourite shows";
    }

    public void Activate()
    {
      if (!initialised)
      {
        Initialise();
      }
    }

    private void Initialise()
    {
      skinHelper = new SkinHelper(@"Search\Search.xml");

      listFirstLetter = new UiList(this, LIST_VIEW_TAG, LIST_ITEM_TAG, new Hashtable(), skinHelper, UiList.ViewMode.vertical);
      List<UiList.ListObject> items = new List<UiList.ListObject>();
      // One list item is made per character of the returned string, so the list length always
      // equals that string's length.
      String letters = skinHelper.GetTranslation("ABCDEFGHIJKLMNOPQRSTUVWXYZ");
      for (int i = 0; i<letters.Length; i++)
      {
        UiList.ListItem item = new UiList.ListItem();
        // Each item stores a single character as a string under "@letter", for example "A".
        item["@letter"] = letters[i].ToString();
        items.Add(item);
      }
      listFirstLetter.SetListObjects(items, 0);
      // Marking the list selected lets OnKeyDown forward keys to it.
      listFirstLetter.Selected = true;
      initialised = true;
    }

    public void Deactivate()
    {
    }

    public bool NeedsRendering()
    {
      return false;
    }

    public List<NorveRix.UiElement> GetRenderList()
    {
      List<UiElement> renderItems = new List<UiElement>();
      renderItems.AddRange(listFirstLetter.GetRenderList());
      return renderItems;
    }

    public bool OnClick(PointF location)
    {
      return false;
    }

    public bool OnDblClick(PointF location)
    {
      return false;
    }

    public bool OnKeyDown(KeyEventArgs e)
    {
      if (listFirstLetter.Selected)
      {
        // The list gets the key event, but this method reports false whatever the list did with
        // it.
        listFirstLetter.OnKeyDown(e);
      }
      return false;
    }

    public void OnMouseWheel(MouseEventArgs e)
    {
    }

    public bool OnMouseMove(PointF location)
    {
      return false;
    }

    public void SetPluginCallback(IPluginCallback callback)
    {
    }

    public void Dispose()
    {
    }

    #endregion

    #region IUiListCallback Members

    public void ActivateItem(UiList.ListObject selectedObject)
    {
    }

    public void SelectedItem(UiList.ListObject selectedObject)
    {
    }

    public void ExitLeft()
    {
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
