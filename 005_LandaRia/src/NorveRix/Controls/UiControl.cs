using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace NorveRix.Controls
{
    /// <summary>
    /// Base ui class use for many controls
    /// </summary>
    public class UiControl : IDisposable
    {
        /// <summary>
        /// Current skin helper, allows ui functionalty
        /// </summary>
        protected SkinHelper skinHelper;

        /// <summary>
        /// name, usd for search
        /// </summary>
        protected string name;

        /// <summary>
        /// arguments, used to generate hash from
        /// </summary>
        protected Hashtable t;

        /// <summary>
        /// the position
        /// </summary>
        protected RectangleF location;

        /// <summary>
        /// indicates we are active, used for argument hash so reactives control
        /// </summary>
        protected bool selected;

        /// <summary>
        /// Indicates we are visible
        /// </summary>
        protected bool visible = true;

        /// <summary>
        /// Global control alpha
        /// </summary>
        protected uint alpha = 255;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="args"></param>
        /// <param name="skinHelper"></param>
        protected UiControl(string name, Hashtable args, SkinHelper skinHelper)
        {
            // The args table is kept by reference, so later changes made through the caller's
            // reference show up in the hash.
            this.name = name;
            t = args;
            this.skinHelper = skinHelper;
        }

        /// <summary>
        /// Get/Set the control selection status
        /// </summary>
        public virtual bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                selected = value;
                // Goes through the virtual Args setter with the same table, so an override can
                // react to the change; selected, visible and alpha are all part of the argument
                // hash.
                Args = t;
            }
        }

        /// <summary>
        /// Gets and sets whether the control is visible or not
        /// </summary>
        public virtual bool Visible
        {
            get
            {
                return visible;
            }
            set
            {
                visible = value;
                Args = t;
            }
        }

        /// <summary>
        /// Gets and sets control alpha blend value
        /// </summary>
        public virtual uint Alpha
        {
            get
            {
                return alpha;
            }
            set
            {
                alpha = value;
                Args = t;
            }
        }

        /// <summary>
        /// Get and set current screen location
        /// </summary>
        public virtual RectangleF Location
        {
            get
            {
                return location;
            }
            set
            {
                // Location is not part of the argument hash, so unlike the other setters this one
                // does not pass through Args.
                location = value;
            }
        }

        /// <summary>
        /// Get/Set arguments, used to generate hash for resource caching
        /// </summary>
        public virtual Hashtable Args
        {
            get
            {
                return t;
            }

            set
            {
                t = value;
            }
        }

        /// <summary>
        /// Gets or sets the control name, can be used to find controls and read control metadata from
        /// active controls
        /// </summary>
        public virtual string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary>
        /// always returns true unless overridden
        /// </summary>
        /// <returns></returns>
        public virtual bool NeedsRendering()
        {
            return true;
        }

        /// <summary>
        /// Retrieve a list of all elements ready to be rendered
        /// </summary>
        /// <returns></returns>
        public virtual List<UiElement> GetRenderList()
        {
            return new List<UiElement>();
        }

        /// <summary>
        /// base implementation, used to notify the control of a click event in the claiming ui
        /// if you override the control then dont call the base implementation unless you like calling the control twice
        /// </summary>
        /// <param name="point">the point in screen coordinates that the control was clicked</param>
        /// <returns>True if ui needs notified</returns>
        public virtual bool OnClick(PointF point)
        {
            // RectangleF.Contains counts the left and top edges but not the right and bottom ones,
            // and a zero-width or zero-height location never matches.
            if (location.Contains(point))
                return true;

            return false;
        }

        /// <summary>
        ///  base implementation, used to notify the control of a double click event in the claiming ui
        /// </summary>
        /// <param name="point">the point in screen coordinates that the control was clicked</param>
        /// <returns>True if ui needs notified</returns>
        public virtual bool OnDblClick(PointF point)
        {
            if (location.Contains(point))
                return true;

            return false;
        }
        /// <summary>
        /// Debug log function
        /// </summary>
        public void LogHash()
        {
            // Throws if Args is null, because GetArgHash locks on it.
            Logger.Debug("hash: " +  GetArgHash(Args));
        }

        /// <summary>
        /// performs a brief formatting of arguments so we can generate a hash for caching and look up
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected string GetArgHash(Hashtable args)
        {
            string hash = "";

            // Throws if args is null. The lock stops code that locks the same table from changing
            // it mid-loop, since changing a Hashtable while enumerating it throws.
            lock (args)
            {
                // Every key must be a string or the cast throws. Keys come in the table's own
                // enumeration order, not sorted.
                foreach (string key in args.Keys)
                {
                    //ignore texture image hooks, if software is generating them we dont need them
                    if (key == "OBJECT_IMAGE")
                        continue;

                    // A null value adds nothing after the underscore. Example: {"TEXT": "Rec"}
                    // with alpha 255, not selected and visible gives "TEXT_Rec|255|False|True|".
                    hash += key + "_" + args[key] + "|";
                }

                hash += alpha.ToString() + "|";
                hash += selected.ToString() + "|";
                hash += visible.ToString() + "|";
            }            
            return hash;
        }
        
        /// <summary>
        /// Dispose the control
        /// </summary>
        public virtual void Dispose()
        {

        }
    }
}
