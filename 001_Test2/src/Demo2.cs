/*
 * Adds an extra static display element to a SimpleButtonPlugin with three buttons. Initialise
 * builds the element with a starting "@message", HandleCommand swaps its arguments when either of
 * the first two buttons is pressed, and GetRenderList adds its elements to the base list.
 * Initialise must run before the other two methods, because the field starts out null.
 */
using System.Collections;
using System.Collections.Generic;
using NorveRix;
using NorveRix.Controls;
using NorveRix.Base;

namespace Test2
{
    /// <summary>
    /// This is a simple example of how to derive from the SimpleButtonPlugin.
    /// </summary>
    public class Demo2 : SimpleButtonPlugin
    {
        public override string GetName()
        {
            return "Demo2";
        }

        protected override void Initialise()
        {
            // Base initialisation runs before skinHelper is used to build the extra element.
            base.Initialise();
            Hashtable args = new Hashtable();
            args["@message"] = "some information";
            someExtraDisplayData = new UiStatic("SomeData", args, skinHelper);
        }

        protected override SkinHelper GetSkinHelper()
        {
            return new SkinHelper(@"Demo2\skin.xml");
        }

        protected override string[] GetButtonList()
        {
            // These labels are also the command strings checked in HandleCommand; "Main Menu" has
            // no case there, so it goes to the base handler.
            return new string[] {"Some Button 1", "Some Button 2", "Main Menu"};
        }

        protected override void HandleCommand(string command)
        {
            Hashtable args;
            switch (command)
            {
                case "Some Button 1":
                    args = new Hashtable();
                    args["@message"] = "user clicked 'some button 1'";
                    // A new Hashtable is assigned each time, which replaces the displayed message.
                    someExtraDisplayData.Args = args;
                    break;

                case "Some Button 2":
                    args = new Hashtable();
                    args["@message"] = "user clicked 'some button 2'";
                    someExtraDisplayData.Args = args;
                    break;

                default:
                    base.HandleCommand(command);
                    break;

            }
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> renderList = base.GetRenderList();
            // The extra element's items are placed after the base items.
            renderList.AddRange(someExtraDisplayData.GetRenderList());
            return renderList;
        }

        /// <summary>
        /// Stays null until Initialise runs.
        /// </summary>
        private UiStatic someExtraDisplayData = null;
    }
}
