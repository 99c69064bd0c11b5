/*
 * Settings page listing capture sources. The Device Setup button is enabled only while a row is
 * selected. The priority buttons swap the Priority of the selected source with its neighbour, save
 * both sources and redraw the list. SaveSettings saves every source only after the page's Load has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using LandaRia.Utility;

using TalneNia;
using TalneNia.Visible;

using NorveRix;

namespace LandaRia.Settings
{
  public partial class DevicesSettingsPage : SettingsPage
  {
    private List<CaptureSource> captureSources;
  	/// <summary>
  	/// Set at the end of Load. Until then, SaveSettings does not iterate captureSources.
  	/// </summary>
  	private bool									pageLoaded;



    public DevicesSettingsPage()
    {
      InitializeComponent();
    }

    private void DevicesSettingsPage_Load(object sender, EventArgs e)
    {
      ShowDevices(true);
      // Called with nulls to set the button state for the initial selection.
      listViewDevices_SelectedIndexChanged(null, null);
      
      this.pageLoaded = true;
    }

    public override void SaveSettings()
    {
      base.SaveSettings();

			if (this.pageLoaded==true)
			{ 
				foreach(CaptureSource captureSource in this.captureSources)
				{
					captureSource.Save();
				}
			}
    }

    public override void OnClose()
    {
    }

    private void timer1_Tick(object sender, EventArgs e)
    {
    }

    private void listViewDevices_SelectedIndexChanged(object sender, EventArgs e)
    {
      // The setup button is usable only while at least one row is selected.
      if (listViewDevices.SelectedIndices.Count == 0)
      {
        this.buttonSettings.Enabled = false;
        return;
      }

      this.buttonSettings.Enabled = true;
    }

    private void buttonChannels_Click(object sender, EventArgs e)
    {
      // Takes the first selected row's source and shows its scanning form modally. The list is
      // redrawn after the form closes.
      CaptureSource captureSource = (CaptureSource)listViewDevices.SelectedItems[0].Tag;

      Form scanningForm = captureSource.Recorder.GetScanningForm();
      scanningForm.ShowDialog();

      ShowDevices(false);
    }

    private void OnDeviceDoubleClick(object sender, EventArgs e)
    {
      // A double-click reuses the Device Setup handler.
      buttonSettings_Click(null, null);
    }

    private void buttonPriorityUp_Click(object sender, EventArgs e)
    {
      // Requires exactly one selected row that is not the first. Example: at index 2 with
      // priorities 5 and 3 above it, the values swap and both sources are saved. After the redraw,
      // row 1 is selected.
      if (listViewDevices.SelectedIndices.Count == 1 && listViewDevices.SelectedIndices[0] > 0)
      {
        int index = listViewDevices.SelectedIndices[0];
        CaptureSource currentCaptureSource = (CaptureSource)listViewDevices.Items[index].Tag;
        CaptureSource previousCaptureSource = (CaptureSource)listViewDevices.Items[index-1].Tag;

        int temp = currentCaptureSource.Priority;
        currentCaptureSource.Priority = previousCaptureSource.Priority;
        previousCaptureSource.Priority = temp;

        currentCaptureSource.Save();
        previousCaptureSource.Save();
        ShowDevices(false);

        listViewDevices.Items[index-1].Selected = true;
      }
    }

    private void buttonPriorityDown_Click(object sender, EventArgs e)
    {
      // Mirror of the Up case: it requires one selected row that is not the last, and selects
      // index+1 after the redraw.
      if (listViewDevices.SelectedIndices.Count == 1 && listViewDevices.SelectedIndices[0] < (listViewDevices.Items.Count-1))
      {
        int index = listViewDevices.SelectedIndices[0];
        CaptureSource currentCaptureSource = (CaptureSource)listViewDevices.Items[index].Tag;
        CaptureSource nextCaptureSource = (CaptureSource)listViewDevices.Items[index + 1].Tag;

        int temp = currentCaptureSource.Priority;
        currentCaptureSource.Priority = nextCaptureSource.Priority;
        nextCaptureSource.Priority = temp;

        currentCaptureSource.Save();
        nextCaptureSource.Save();
        ShowDevices(false);

        listViewDevices.Items[index+1].Selected = true;
      }
    }
  }
}
