/*
 * Shows a form as a pop-up owned by a parent form and closes it when the user clicks outside it,
 * the application is deactivated, or the form closes itself. Show places and shows the form, takes
 * its window handle so WndProc sees its messages, and attaches an application-wide message filter
 * that checks mouse-downs. All three dismissal paths end in OnClose, which raises the dismissal
 * event once and then undoes the setup from Show. The filter field doubles as the "currently
 * shown" flag that makes OnClose run only once.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    /// <summary>
    /// NativeWindow that closes an owned pop-up form when the application is deactivated or the
    /// form itself closes; while shown it holds the form's handle, so its WndProc sees the form's
    /// messages.
    /// </summary>
    public class Popup : NativeWindow
    {
        readonly Form Parent;
        /// <summary>
        /// The form being popped up; PopupCancelFilter reads its Bounds to decide whether a click
        /// falls outside it.
        /// </summary>
        readonly Form PopupForm;
        public delegate void PopupDismissedHandler(object sender, Form popup, bool external);
        /// <summary>
        /// Non-null only between Show and the first OnClose, so it marks the pop-up as shown.
        /// </summary>
        PopupCancelFilter filter = null;
        private event PopupDismissedHandler PopupDissmissed;

        public Popup(Form parent, Form form, PopupDismissedHandler handler)
        {
            Parent = parent;
            PopupForm = form;
            PopupDissmissed += handler;
        }

        /// <summary>
        /// pt is the form's top-left corner in screen coordinates, because StartPosition is set to
        /// Manual before Location.
        /// </summary>
        public void Show(Point pt)
        {
            PopupForm.StartPosition = FormStartPosition.Manual;
            PopupForm.Location = pt;
            PopupForm.Closed += new EventHandler(PopupForm_Closed);
            Parent.AddOwnedForm(PopupForm);

            PopupForm.Show();
            PopupForm.Activate();
            // The handle is taken after Show so the window exists; from here on WndProc receives
            // the form's messages.
            AssignHandle(PopupForm.Handle);

            filter = new PopupCancelFilter(this);
            filter.Attach();
        }

        /// <summary>
        /// external is true for an outside click or application deactivation and false when the
        /// form closed by itself.
        /// </summary>
        public void OnClose(bool external)
        {
            // The filter is cleared before PopupForm.Close, and Close raises Closed, which calls
            // back into OnClose(false); the null check makes that nested call do nothing, so
            // handlers see one dismissal.
            if (filter != null)
            {
                if (PopupDissmissed != null)
                    PopupDissmissed(this, PopupForm, external);

                // The handler runs before the form is detached and closed, so it can still read
                // the form's state.
                Parent.RemoveOwnedForm(PopupForm);
                filter.Detach();
                filter = null;
                ReleaseHandle();
                PopupForm.Close();
            }

        }

        private void PopupForm_Closed(object sender, EventArgs e)
        {
            OnClose(false);
        }

        /// <summary>
        /// WM_ACTIVATEAPP with a WParam of zero means the application is losing activation, which
        /// dismisses the pop-up as external.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
             // Activate was sent because we were deactivated
            base.WndProc(ref m);
            const int WM_ACTIVATEAPP = 0x001C;
            const int WA_INACTIVE = 0;
            if ((filter != null) && (m.Msg == WM_ACTIVATEAPP) && ((int)m.WParam == WA_INACTIVE))
                OnClose(true);
        }

        /// <summary>
        /// Watches mouse-down messages for the whole application thread while attached, including
        /// those bound for other windows.
        /// </summary>
        internal class PopupCancelFilter : IMessageFilter
        {
            private const int WM_NCLBUTTONDOWN = 0x00A1;
            private const int WM_NCRBUTTONDOWN = 0x00A4;
            private const int WM_NCMBUTTONDOWN = 0x00A7;
            private const int WM_LBUTTONDOWN = 0x0201;
            private const int WM_RBUTTONDOWN = 0x0204;
            private const int WM_MBUTTONDOWN = 0x0207;

            private Popup popup;
            public PopupCancelFilter(Popup popup)
            {
                this.popup = popup;
            }

            public void Attach() { Application.AddMessageFilter(this); }
            public void Detach() { Application.RemoveMessageFilter(this); }

            /// <summary>
            /// A mouse-down outside the pop-up form dismisses it as external, and every message is
            /// passed on.
            /// </summary>
            public bool PreFilterMessage(ref System.Windows.Forms.Message message)
            {

                if (popup != null)
                {
                    switch (message.Msg)
                    {
                        case WM_NCLBUTTONDOWN:
                        case WM_NCRBUTTONDOWN:
                        case WM_NCMBUTTONDOWN:
                        case WM_LBUTTONDOWN:
                        case WM_RBUTTONDOWN:
                        case WM_MBUTTONDOWN:
                            {
                                // Cursor.Position is in screen coordinates, matching the Bounds of
                                // the top-level pop-up form, so a click anywhere inside the form
                                // keeps it open.
                                Point pt = Cursor.Position;
                                if (!popup.PopupForm.Bounds.Contains(pt))
                                    popup.OnClose(true);
                            }
                            break;
                    }
                }


                return false; // this filter does not truncate any message
            }
        }

    }

}
