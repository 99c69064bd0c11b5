/*
 * Draws one skin element as a single cached image that is re-rendered only when its args change.
 * The constructor renders the image once. After that, the Args setter compares GetArgHash of the
 * new table with the last hash and, when they differ, flags the element. The next GetRenderList
 * call then renders into the existing image, and NeedsRendering reports true until then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SkiaSharp;

namespace NorveRix.Controls
{
    public class UiStatic : UiControl
    {
        UiElement uiElement;
        /// <summary>
        /// Set when the args change, and cleared once GetRenderList has rendered the new content.
        /// </summary>
        bool flagRender = false;
        string elementName;

        string lastHash = "";

        public UiStatic(string name, Hashtable args, SkinHelper skinHelper)
            : base(name, args,skinHelper)
        {
            alpha = skinHelper.GetElementAlpha(name);

            location = skinHelper.GetRelativeElementRectangle(name);

            // The constructor passes null as the first argument and keeps the returned image,
            // while GetRenderList passes the existing image and ignores the return value.
            uiElement = new UiElement(name, skinHelper.GetRelativeElementRectangle(name), skinHelper.RenderElement(null, name, args), alpha);
            lastHash = GetArgHash(args);

           
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> ret = new List<UiElement>();

            if(visible)
            {
                if (flagRender)
                {
                    skinHelper.RenderElement(uiElement.image, name, t);
                    
                    flagRender = false;
                }

                // The rectangle is reapplied on every call, so a new location takes effect without
                // a re-render.
                uiElement.SetRect(location);
                ret.Add(uiElement);
            }

            return ret;
        }

        public override bool NeedsRendering()
        {
            
            if (uiElement.forceRefresh || flagRender)
                return true;
            return false;
        }

        public string ElementName
        {
            get
            {
                return uiElement.name;
            }
            set
            {
               uiElement.name = value;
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
                uiElement.alpha = alpha;
                uiElement.forceRefresh = true;
               
            }
        }

        public override bool Selected
        {
            set
            {
                selected = value;

                Args = t;
                uiElement.forceRefresh = true;
            }
            get
            {

                return selected;
            }
        }

        public override Hashtable Args
        {
            set
            {
                t = value;
                string hash = GetArgHash(t);
                // Equal hashes leave both flags alone, so reassigning unchanged args costs no
                // render.
                if (lastHash != hash)
                {
                    try
                    {
                        flagRender = true;
                        uiElement.forceRefresh = true;
                        lastHash = hash;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            get
            {
                return t;
            }
        }


        public override void Dispose()
        {
            uiElement.Dispose();
          
            
            // The image is disposed and set to null after the element, so a second Dispose skips
            // it.
            if (uiElement.image != null)
            {
                uiElement.image.Dispose();
                uiElement.image = null;
            }
           
        }
       
    }
}
