/*
 * Manages the account's lineups through one shared SchedulesDirectJSONEPGSource, whose calls run
 * synchronously on the UI thread behind a wait cursor. Load and every remove or add reload the
 * list from the service, so it shows what the account holds rather than what was asked. Find fills
 * the drop-down from the country and postcode boxes, and Add sends the entry chosen there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TalneNia
{
  /// <summary>
  /// The Schedules Direct account's lineups: lists them, removes the selected one, and adds one
  /// found by country and postal code. Changes go to the account at once.
  /// </summary>
  public class SchedulesDirectManageLineupsForm : Form
  {
    SchedulesDirectJSONEPGSource source = new SchedulesDirectJSONEPGSource();
    private ListBox listBoxLineups;
    private Button buttonRemove;
    private Label labelCountry;
    private TextBox textBoxCountry;
    private Label labelPostcode;
    private TextBox textBoxPostcode;
    private Button buttonFind;
    private ComboBox comboBoxFound;
    private Button buttonAdd;
    private Button buttonClose;

    public SchedulesDirectManageLineupsForm()
    {
      InitializeComponent();
    }

    /// <summary>
    /// While the service refuses the account, GetExistingLineups returns one entry named with the
    /// refusal message, and it is listed here like a lineup.
    /// </summary>
    private void LoadLineups()
    {
      Cursor = Cursors.WaitCursor;
      listBoxLineups.Items.Clear();
      foreach (SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in source.GetExistingLineups())
      {
        listBoxLineups.Items.Add(lineup);
      }
      Cursor = Cursors.Default;
    }

    private void SchedulesDirectManageLineupsForm_Load(object sender, EventArgs e)
    {
      LoadLineups();
    }

    private void buttonRemove_Click(object sender, EventArgs e)
    {
      if (listBoxLineups.SelectedItem != null)
      {
        source.RemoveLineup((SchedulesDirectJSONEPGSource.SchedulesDirectLineup)listBoxLineups.SelectedItem);
        // A refused removal is only logged by RemoveLineup; the reload shows the lineup still
        // there.
        LoadLineups();
      }
    }

    private void buttonFind_Click(object sender, EventArgs e)
    {
      Cursor = Cursors.WaitCursor;
      comboBoxFound.Items.Clear();
      foreach (SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in source.GetLineupsOptionsForZipCode(textBoxCountry.Text.Trim(), textBoxPostcode.Text.Trim()))
      {
        comboBoxFound.Items.Add(lineup);
      }
      // Preselecting the first match lets Add work at once; with no match or no reply the box
      // stays empty and Add does nothing.
      if (comboBoxFound.Items.Count > 0)
        comboBoxFound.SelectedIndex = 0;
      Cursor = Cursors.Default;
    }

    private void buttonAdd_Click(object sender, EventArgs e)
    {
      if (comboBoxFound.SelectedItem == null)
        return;
      string response;
      source.AddLineup((SchedulesDirectJSONEPGSource.SchedulesDirectLineup)comboBoxFound.SelectedItem, out response);
      // The service's message is given only when it did not add the lineup.
      if (response != null)
        MessageBox.Show(this, response, Text);
      // The list is reloaded even after a refusal, as the account may already hold the lineup.
      LoadLineups();
    }

    private void buttonClose_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void InitializeComponent()
    {
      this.listBoxLineups = new ListBox();
      this.buttonRemove = new Button();
      this.labelCountry = new Label();
      this.textBoxCountry = new TextBox();
      this.labelPostcode = new Label();
      this.textBoxPostcode = new TextBox();
      this.buttonFind = new Button();
      this.comboBoxFound = new ComboBox();
      this.buttonAdd = new Button();
      this.buttonClose = new Button();
      this.SuspendLayout();

      this.listBoxLineups.Location = new Point(10, 10);
      this.listBoxLineups.Size = new Size(360, 121);
      this.buttonRemove.Location = new Point(376, 10);
      this.buttonRemove.Size = new Size(75, 23);
      this.buttonRemove.Text = "Remove";
      this.buttonRemove.Click += new EventHandler(this.buttonRemove_Click);
      this.labelCountry.AutoSize = true;
      this.labelCountry.Location = new Point(10, 146);
      this.labelCountry.Text = "Country:";
      this.textBoxCountry.Location = new Point(65, 143);
      this.textBoxCountry.Size = new Size(50, 20);
      this.textBoxCountry.Text = "USA";
      this.labelPostcode.AutoSize = true;
      this.labelPostcode.Location = new Point(125, 146);
      this.labelPostcode.Text = "Postal code:";
      this.textBoxPostcode.Location = new Point(195, 143);
      this.textBoxPostcode.Size = new Size(80, 20);
      this.buttonFind.Location = new Point(376, 141);
      this.buttonFind.Size = new Size(75, 23);
      this.buttonFind.Text = "Find";
      this.buttonFind.Click += new EventHandler(this.buttonFind_Click);
      this.comboBoxFound.DropDownStyle = ComboBoxStyle.DropDownList;
      this.comboBoxFound.Location = new Point(10, 172);
      this.comboBoxFound.Size = new Size(360, 21);
      this.buttonAdd.Location = new Point(376, 171);
      this.buttonAdd.Size = new Size(75, 23);
      this.buttonAdd.Text = "Add";
      this.buttonAdd.Click += new EventHandler(this.buttonAdd_Click);
      this.buttonClose.Location = new Point(188, 208);
      this.buttonClose.Size = new Size(75, 23);
      this.buttonClose.Text = "Close";
      this.buttonClose.Click += new EventHandler(this.buttonClose_Click);

      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.ClientSize = new Size(461, 241);
      this.Controls.Add(this.listBoxLineups);
      this.Controls.Add(this.buttonRemove);
      this.Controls.Add(this.labelCountry);
      this.Controls.Add(this.textBoxCountry);
      this.Controls.Add(this.labelPostcode);
      this.Controls.Add(this.textBoxPostcode);
      this.Controls.Add(this.buttonFind);
      this.Controls.Add(this.comboBoxFound);
      this.Controls.Add(this.buttonAdd);
      this.Controls.Add(this.buttonClose);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.Text = "Manage Schedules Direct Lineups";
      this.Load += new EventHandler(this.SchedulesDirectManageLineupsForm_Load);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
