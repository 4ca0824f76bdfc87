using System;
using System.Drawing;
using System.Windows.Forms;

namespace VeldaFen
{
    /// <summary>
    /// A picture that acts as a button: it shows its normal, hover or pressed image as the mouse
    /// moves over and presses it.
    /// </summary>
    internal class SITImageButton : PictureBox
    {
        private Image imageNormal;
        private Image imageHover;
        private Image imageDown;

        public void SetImages(Image normal, Image hover, Image down)
        {
            imageNormal = normal;
            imageHover = hover;
            imageDown = down;
            Image = imageNormal;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            Image = imageHover ?? imageNormal;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Image = imageNormal;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Image = imageDown ?? imageNormal;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Image = ClientRectangle.Contains(e.Location) ? (imageHover ?? imageNormal) : imageNormal;
        }
    }
}
