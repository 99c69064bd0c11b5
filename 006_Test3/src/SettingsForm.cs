using System.Windows.Forms;

using NorveRix;

namespace Test3 {
	/// <summary>
	/// The sample plug-in's settings page: it has nothing to set, and says so.
	/// </summary>
	public class SettingsForm : SettingsPage {
		public SettingsForm() {
			Label label = new Label();
			label.Text = "Test 3 has no settings.";
			label.AutoSize = true;
			Controls.Add(label);
		}
	}
}
