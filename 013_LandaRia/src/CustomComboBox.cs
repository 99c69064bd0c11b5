/*
 * Replaces the standard combo box look with a push-button style face. The constructor turns on
 * owner drawing and user painting, so list entries go through the DrawItem handler and the closed
 * box goes through OnPaint. Items whose text starts with three dots are drawn in blue, and all
 * others in black. OnPaint layers the parent background, a button face, a clipped drop-down arrow
 * at the right edge and the current Text.
 */
namespace LandaRia
{
    /// <summary>
    /// More themable combo box
    /// </summary>
    public class CustomComboBox : System.Windows.Forms.ComboBox
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CustomComboBox()
        {
            // Fixed owner drawing makes the control raise DrawItem for each list entry, with every
            // entry the same height.
            this.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            // With UserPaint set, OnPaint below draws the closed box instead of the native
            // control.
            this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint, true);
            this.SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(System.Windows.Forms.ControlStyles.SupportsTransparentBackColor, true);
            this.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.CustomComboBox_DrawItem);
        }

        /// <summary>
        /// Custom draw item
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">event data</param>
        private void CustomComboBox_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
        {
            e.DrawBackground();
            // An index of -1 means there is no item to draw, so only the background is painted.
            if (e.Index != -1)
            {
                string text = ((System.Windows.Forms.ComboBox)sender).Items[e.Index].ToString();
                System.Drawing.Brush b;
                if (text.StartsWith("..."))
                {
                    b = System.Drawing.Brushes.Blue;
                }
                else
                {
                    b = System.Drawing.Brushes.Black;
                }
                // Text starts at the top-left corner of the item bounds, with no vertical
                // centering or trimming.
                e.Graphics.DrawString(text, ((System.Windows.Forms.Control)sender).Font, b, (float)e.Bounds.X, (float)e.Bounds.Y);
            }
        }

        /// <summary>
        /// Custom paint
        /// </summary>
        /// <param name="e">paint event data</param>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // When visual styles are active, the parent's background is painted first so that any
            // transparent parts of the button show it.
            if (System.Windows.Forms.Application.RenderWithVisualStyles && System.Windows.Forms.VisualStyles.VisualStyleRenderer.IsElementDefined(System.Windows.Forms.VisualStyles.VisualStyleElement.Button.PushButton.Normal))
            {
                System.Windows.Forms.VisualStyles.VisualStyleRenderer visualStyleRenderer = new System.Windows.Forms.VisualStyles.VisualStyleRenderer(System.Windows.Forms.VisualStyles.VisualStyleElement.Button.PushButton.Normal);
                visualStyleRenderer.DrawParentBackground(e.Graphics, this.ClientRectangle, this);
            }
            // The drop-down arrow area is a 17 pixel wide strip along the right edge, at full
            // height.
            System.Drawing.Rectangle dest = new System.Drawing.Rectangle(this.Width - 17, 0, 17, this.Height);
            System.Drawing.Rectangle clientRectangle = this.ClientRectangle;
            // Growing the rectangle by one pixel on every side pushes the button's outer edge past
            // the visible area.
            clientRectangle.Inflate(1, 1);
            System.Windows.Forms.ButtonRenderer.DrawButton(e.Graphics, clientRectangle, System.Windows.Forms.VisualStyles.PushButtonState.Normal);
            System.Drawing.Rectangle r = dest;
            r.Inflate(-2, -2);
            // Clipping to the arrow strip shrunk by 2 pixels keeps only the arrow's inner part:
            // for a 100x21 box, dest (83,0,17,21) becomes (85,2,13,17).
            e.Graphics.SetClip(r);
            // Without visual styles (classic theme, Mono) the renderer throws; the plain button is drawn instead.
            if (System.Windows.Forms.ComboBoxRenderer.IsSupported)
                System.Windows.Forms.ComboBoxRenderer.DrawDropDownButton(e.Graphics, dest, System.Windows.Forms.VisualStyles.ComboBoxState.Normal);
            else
                System.Windows.Forms.ControlPaint.DrawComboButton(e.Graphics, dest, System.Windows.Forms.ButtonState.Normal);
            // The clip is reset so that the text drawn below is not limited to the arrow strip.
            e.Graphics.SetClip(this.ClientRectangle);
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(0, 0, this.Width - 21, this.Height);
            rectangle.Inflate(-1, -3);
            rectangle.Offset(2, 0);
            System.Windows.Forms.DrawItemState state = System.Windows.Forms.DrawItemState.ComboBoxEdit;
            if (!this.Enabled)
            {
                state |= System.Windows.Forms.DrawItemState.Disabled;
            }
            // Text is centered vertically and cut off with an ellipsis when it does not fit.
            System.Drawing.StringFormat format = new System.Drawing.StringFormat
            {
                LineAlignment = System.Drawing.StringAlignment.Center,
                Trimming = System.Drawing.StringTrimming.EllipsisCharacter
            };
            // The text area is inset 4 pixels at the top and bottom and 10 pixels from the right,
            // so a 21 pixel tall box gives a 13 pixel high area starting at y 4.
            e.Graphics.DrawString(this.Text, this.Font, System.Drawing.Brushes.Black, new System.Drawing.Rectangle(this.ClientRectangle.X, this.ClientRectangle.Y + 2 + 2, this.ClientRectangle.Width - 10, this.ClientRectangle.Height - 4 - 4), format);
        }
    }
}
