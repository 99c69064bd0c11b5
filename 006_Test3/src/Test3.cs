using System.Collections.Generic;

using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;
using static NorveRix.Controls.UiList;

namespace Test3 {
	public class Test3:
#if NETFRAMEWORK
		NewStyleButtonListPlugin,
		IPluginConfiguration {
#else
		NewStyleButtonListPlugin {
#endif
		public override string GetName() {
			return "Test 3";
		}

		public override string GetDescription() {
			return "New-Style Test Plugin";
		}

		protected override string[] GetButtonList() {
			return new string[]{
				"Back",
				"Test1",
				"View",
			};
		}
		protected override NorveRix.SkinHelper GetSkinHelper() {
			return new SkinHelper("Test3" + "\\" + "skin.xml");
		}
		protected override bool HandleCommand(string command) {
			switch (command) {
			case "Test1":
				PluginHelperFactory.GetPluginHelper().ShowMessage("Do some test #1");
				return true;
			case "View":
				if (uiList.GetViewMode() == UiList.ViewMode.List) {
					uiList.SetViewMode(UiList.ViewMode.Icons);
				} else {
					uiList.SetViewMode(UiList.ViewMode.List);
				}
				// Repopulates after switching mode so the items are rebuilt and shown in the new
				// view; without it the old contents stay as they were.
				PopulateList();
				return true;
			default:
				// Any other button, including "Back", falls through to the base plugin's handling.
				return base.HandleCommand(command);
			}
		}
		protected override void PopulateList() {
			List<UiList.ListObject> listContents = new List<UiList.ListObject>();
			for (int i = 0; i < 20; i++) {
				UiList.ListItem item = new UiList.ListItem();
				item["@name"] = "item #" + i;
				listContents.Add(item);
			}
			// Replaces the whole list with twenty items named "item #0" to "item #19".
			uiList.SetListObjects(listContents, 0);
		}
		
		protected override void Initialise() {
			base.Initialise();
		}

		public override void ActivateItem(UiList.ListObject selectedObject) {
			// Relies on every list object carrying a string "@name", which holds for the items
			// built here.
			PluginHelperFactory.GetPluginHelper().ShowMessage((string)selectedObject["@name"]);
		}
		
#if NETFRAMEWORK
		// -=IPluginConfiguration Interface Implementation=-
		public SettingsPage GetSettingsPage() {
			return new SettingsForm();
		}
#endif
	}
}
