/*
 * Draws a clickable label as one of two pre-rendered skin images, a normal one and a selected one.
 * The inherited selected flag picks between them each time the render list is built. Both images
 * are rendered once in the constructor from the same args, so the selection can flip without a
 * re-render. The Location and Alpha setters keep the pair in step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using NorveRix.Controls;
using SkiaSharp;

namespace NorveRix.Controls
{
    public class UiButton : UiControl

    {
        UiElement uiNormalElement;
        UiElement uiSelectedElement;

        string lastHash = "";

        public UiButton(string normalElementName, string selectedElementName, string name, Hashtable args, SkinHelper skinHelper)
            : base(name, args, skinHelper)
        {
            alpha = skinHelper.GetElementAlpha(name);

            // The caller's hashtable is changed here so both templates render the button's own
            // name as its text.
            args["@buttonText"] = name;

            location = skinHelper.GetRelativeElementRectangle(normalElementName);

            uiNormalElement = new UiElement(normalElementName, location, skinHelper.RenderElement(null, normalElementName, args), alpha);
            uiSelectedElement = new UiElement(selectedElementName, location, skinHelper.RenderElement(null, selectedElementName, args), alpha);
            lastHash = GetArgHash(args);

            // The suffix tells apart instances that share one skin element; for example, element
            // "Btn" for button "Play" becomes "Btn-Play".
            uiNormalElement.name = uiNormalElement.name + "-" + name;
            uiSelectedElement.name = uiSelectedElement.name + "-" + name;
        }

        UiElement GetCurrentElement()
        {
            if (selected)
                return uiSelectedElement;
            else
                return uiNormalElement;
        }

        public override bool NeedsRendering()
        {
            // Only the element being shown is checked, so a refresh pending on the other one is
            // not reported until the selection flips.
            if (GetCurrentElement().forceRefresh == true)
                return true;
            return false;
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> ret = new List<UiElement>();

            if (visible)
                ret.Add(GetCurrentElement());

            return ret;
        }

        public override RectangleF Location
        {
            set
            {
                location = value;

                uiNormalElement.SetRect(location);
                uiSelectedElement.SetRect(location);
            }
            get
            {
                return location;
            }
        }

        public override uint Alpha
        {
            get
            {
                return alpha;
            }
            set
            {
                alpha = value;
                uiNormalElement.alpha = alpha;
                uiSelectedElement.alpha = alpha;
            }
        }

        public override void Dispose()
        {
            uiNormalElement.Dispose();
            uiSelectedElement.Dispose();
        }
    }
}
