/*
 * Dark styling for Windows Forms menus. DarkColors supplies the palette that the professional
 * renderer reads, and DarkRenderer passes that palette to its base renderer and sets the text and
 * arrow colors on each paint.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CrazySound
{
    class DarkColors : ProfessionalColorTable
    {
        /// <summary>
        /// One background and one highlight color serve every override below, so each gradient
        /// property returns a flat color.
        /// </summary>
        static Color bg = Color.FromArgb(26, 28, 36), sel = Color.FromArgb(48, 42, 88);
        public override Color ToolStripDropDownBackground { get { return bg; } }
        public override Color ImageMarginGradientBegin { get { return bg; } }
        public override Color ImageMarginGradientMiddle { get { return bg; } }
        public override Color ImageMarginGradientEnd { get { return bg; } }
        public override Color MenuBorder { get { return Theme.Border; } }
        public override Color MenuItemBorder { get { return sel; } }
        public override Color MenuItemSelected { get { return sel; } }
        public override Color MenuItemSelectedGradientBegin { get { return sel; } }
        public override Color MenuItemSelectedGradientEnd { get { return sel; } }
        public override Color SeparatorDark { get { return Theme.Border; } }
        public override Color SeparatorLight { get { return bg; } }
    }

    class DarkRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// With RoundedEdges off, the base renderer draws square corners.
        /// </summary>
        public DarkRenderer() : base(new DarkColors()) { RoundedEdges = false; }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items take the fainter theme color, and the base call then draws the text
            // in whichever color was set.
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Faint;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Theme.Dim;
            base.OnRenderArrow(e);
        }
    }
}
