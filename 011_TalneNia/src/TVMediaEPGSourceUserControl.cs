/*
 * Windows Forms control that builds its lineup label and combo box in InitializeComponent. It
 * stores the IEPGSourceCallback given to SetCallback, and its Load handler does nothing.
 */
using System;
using System.Windows.Forms;
using NorveRix;

namespace TalneNia
{
    public partial class TVMediaEPGSourceUserControl : UserControl
    {
        public TVMediaEPGSourceUserControl()
        {
            InitializeComponent();
        }

        private void TVMediaEPGSourceUserControl_Load(object sender, EventArgs e)
        {
        }

        public void SetCallback(IEPGSourceCallback callback)
        {
            this.callback = callback;
        }

        private IEPGSourceCallback callback;
    }
}
