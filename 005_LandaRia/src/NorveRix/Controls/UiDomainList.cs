/*
 * A control that steps through a fixed array of string values. It shows them through two UiStatic
 * children, one for the normal state and one for the selected state, both built from the same
 * argument table holding "@optionName" and "@optionValue". Left/Right keys, or clicks on the
 * ActionLeft/ActionRight sub-elements of the selected skin element, move the index within the
 * array's bounds. Each move refreshes both children and reports the new value to the optional
 * callback. While locked, clicks and keys are ignored.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using SkiaSharp;

namespace NorveRix.Controls
{
    public class UiDomainList : UiControl
    {
        /// <summary>
        /// Receives the index and string of the current value: once from the constructor, then
        /// after each handled Left or Right key.
        /// </summary>
        public interface IUiDomainListCallback
        {
            void SelectedDomainValue(UiDomainList sender, int selectedValueIndex, string selectedValue);
           
        }

        UiStatic uiStaticNormal;
        UiStatic uiStaticSelected;
        string selectedElementName;
        string[] possibleValues;
        int selectedValueIndex;
        IUiDomainListCallback callback;

        bool locked = false;

        public UiDomainList(string normalElementName, string selectedElementName, string optionName, string[] possibleValues, int selectedValueIndex, Hashtable args, SkinHelper skinHelper, IUiDomainListCallback callback)
            : base(optionName, args, skinHelper)
        {
            this.callback = callback;
            this.possibleValues = possibleValues;
            this.selectedValueIndex = selectedValueIndex;
            this.selectedElementName = selectedElementName;

            alpha = skinHelper.GetElementAlpha(name);
            location = skinHelper.GetRelativeElementRectangle(name);

            // Clamps an index past the end to the last entry, so index 7 with five values becomes
            // 4. The parameter is reassigned as well because the lines below read it rather than
            // the field.
            if (selectedValueIndex >= possibleValues.Length)
                this.selectedValueIndex = selectedValueIndex = possibleValues.Length - 1;

            args["@optionName"] = optionName + ":";
            args["@optionValue"] = possibleValues[selectedValueIndex];

            uiStaticNormal = new UiStatic(normalElementName, args, skinHelper);
            uiStaticSelected = new UiStatic(selectedElementName, args, skinHelper);

            if (callback != null)
            {
                // Reports the starting value, so the callback fires before the constructor
                // returns.
                callback.SelectedDomainValue(this, selectedValueIndex, possibleValues[selectedValueIndex]);
            }
        }

        public void Lock()
        {
            locked = true;
        }

        public void Unlock()
        {
            locked = false;
        }

        /// <summary>
        /// Only one child is rendered, chosen by the inherited selected flag.
        /// </summary>
        public override List<UiElement> GetRenderList()
        {
            if(selected)
                return uiStaticSelected.GetRenderList();

            return uiStaticNormal.GetRenderList();
        }


        public override RectangleF Location
        {
            set
            {
                location = value;
                uiStaticNormal.Location = location;
                uiStaticSelected.Location = location;
            }
            get
            {
                // Reads back from the normal child rather than the stored location field; the
                // setter keeps both children equal to that field.
                return uiStaticNormal.Location;
            }
        }

        public int SelectedIndex
        {
            set
            {
                selectedValueIndex = value;
                // Both children are given t after each change so the normal and selected
                // renderings show the same value.
                t["@optionValue"] = possibleValues[selectedValueIndex];
                uiStaticNormal.Args = t;
                uiStaticSelected.Args = t;
            }
            get
            {
                return selectedValueIndex;
            }
        }

        public string GetSelectedValue()
        {
            return (string)t["@optionValue"];
        }

        /// <summary>
        /// Changes only the displayed text; selectedValueIndex and the callback are left untouched.
        /// </summary>
        public void SetSelectedValue(string value)
        {
            t["@optionValue"] = value;

            uiStaticNormal.Args = t;
            uiStaticSelected.Args = t;
            
           
        }


        public string[] PossibleValues
        {
            set
            {
                // If the current index does not fit the new array it restarts at 0, so index 4
                // with a new three-value array becomes 0.
                if (selectedValueIndex >= value.Length)
                    selectedValueIndex = 0;

                possibleValues = value;

                t["@optionValue"] = possibleValues[selectedValueIndex];

                uiStaticNormal.Args = t;
                uiStaticSelected.Args = t;
            }
            get
            {
                return possibleValues;
            }
        }

        public override bool OnClick(PointF point)
        {
            if (locked)
                return false;

            // Converts the click to a percentage of the selected child's rectangle. For X=100,
            // Width=200 and point.X=150, the result is (100/200)*50 = 25.
            float xpercentage = (100.0f / uiStaticSelected.Location.Width) * (point.X - uiStaticSelected.Location.X);
            float ypercentage = (100.0f / uiStaticSelected.Location.Height) * (point.Y - uiStaticSelected.Location.Y);

            string element = skinHelper.GetNamedSubElementAtPoint(selectedElementName, new PointF(xpercentage, ypercentage));
            if (element != null)
            {
                if (element == "ActionLeft")
                {
                    OnKeyDown(new KeyEventArgs(Keys.Left));
                }
                else if (element == "ActionRight")
                {
                    OnKeyDown(new KeyEventArgs(Keys.Right));
                }
            }

            // The base handler still runs after a sub-element action.
            return base.OnClick(point);
        }

        public bool OnKeyDown(KeyEventArgs e)
        {
            if (locked)
                return false;

            bool ret = true;
            switch (e.KeyCode)
            {
                case Keys.Left:
                    // At either end the index stays put, but the value is still rewritten and the
                    // callback still fires, since ret stays true.
                    if (selectedValueIndex > 0)
                        selectedValueIndex--;
                    t["@optionValue"] = possibleValues[selectedValueIndex];
                    uiStaticNormal.Args = t;
                    uiStaticSelected.Args = t;
                    break;

                case Keys.Right:
                    if (selectedValueIndex < possibleValues.Length - 1)
                        selectedValueIndex++;
                    t["@optionValue"] = possibleValues[selectedValueIndex];
                    uiStaticNormal.Args = t;
                    uiStaticSelected.Args = t;
                    break;

                default:
                    // Any other key is reported as unhandled and does not notify the callback.
                    ret = false;
                    break;
            }

            if (ret && callback != null)
                callback.SelectedDomainValue(this, selectedValueIndex, possibleValues[selectedValueIndex]);

            return ret;
        }

        public override void Dispose()
        {
            // The base is disposed first, then both children.
            base.Dispose();
            uiStaticNormal.Dispose();
            uiStaticSelected.Dispose();
        }
    }
}
