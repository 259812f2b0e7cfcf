/*
 * A RichTextBox subclass that shows text without letting the user focus it, select text or type in
 * it. WndProc intercepts the mouse-activation and focus messages before the base control sees
 * them, and the key and mouse event overrides drop any input that still reaches the control.
 */
#pragma warning disable CA1416
using System;
using System.Windows.Forms;

namespace LanbeLio.Excel.Trace
{
    /// <summary>
    /// A read-only RichTextBox that doesn't accept selection or mouse input.
    /// </summary>
    internal sealed class NonSelectableRichTextBox : RichTextBox
    {
        private const int WM_SETFOCUS = 0x0007;
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int MA_NOACTIVATE = 3;
        private const int MA_NOACTIVATEANDEAT = 4;
        private const int HTVSCROLL = 7;
        private const int HTHSCROLL = 6;

        public NonSelectableRichTextBox()
        {
            ReadOnly = true;
            TabStop = false;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_MOUSEACTIVATE)
            {
                // The low word of LParam holds the hit-test code, and the short cast sign-extends
                // it. On a scroll bar, MA_NOACTIVATE lets the click through so scrolling still
                // works without activating the window. Everywhere else, MA_NOACTIVATEANDEAT also
                // throws the click away.
                int hitTest = (short)(m.LParam.ToInt64() & 0xFFFF);
                if (hitTest == HTVSCROLL || hitTest == HTHSCROLL)
                {
                    m.Result = new IntPtr(MA_NOACTIVATE);
                    return;
                }

                m.Result = new IntPtr(MA_NOACTIVATEANDEAT);
                return;
            }

            // Returning before base.WndProc means the underlying edit control never processes the
            // arrival of focus.
            if (m.Msg == WM_SETFOCUS)
            {
                // Explicitly block RichTextBox from grabbing focus.
                return;
            }

            base.WndProc(ref m);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // base.OnKeyDown is not called, so handlers attached to KeyDown on this control are
            // never raised either.
            e.Handled = true;
        }

        /// <summary>
        /// None of the three mouse overrides calls its base method, so MouseDown, MouseMove and
        /// MouseUp subscribers on this control are never notified.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Swallow mouse input completely.
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Ignore hover to avoid focus/selection.
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Ignore mouse up to avoid caret movement.
        }
    }
}
#pragma warning restore CA1416
