using System;
using System.Windows.Forms;
using System.Drawing;

namespace Sony.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// Class to handle Popup windows.  this class tracks the owner for the
	/// popup, and will monitor the appropriate window messages to know when
	/// to close the window.
	/// </summary>
	public class Popup : NativeWindow
	{
		#region constants

		/// <summary>
		/// These are Win32 message ids. For WM_ACTIVATE, a WParam of WA_INACTIVE means the window
		/// is losing activation.
		/// </summary>
		private const int WM_ACTIVATE = 0x001C;
		private const int WA_INACTIVE = 0;
		private const int WM_NCLBUTTONDOWN = 0x00A1;
		private const int WM_NCRBUTTONDOWN = 0x00A4;
		private const int WM_NCMBUTTONDOWN = 0x00A7;
		private const int WM_LBUTTONDOWN = 0x0201;
		private const int WM_RBUTTONDOWN = 0x0204;
		private const int WM_MBUTTONDOWN = 0x0207;

		#endregion

		#region types

		/// <summary>
		/// The class to handle the window messaage during death.
		/// </summary>
		internal class PopupCancelFilter : IMessageFilter
		{
			#region members

			/// <summary>
			/// the popup to cancel
			/// </summary>
			private Popup popup;

			#endregion

			#region constructors

			/// <summary>
			/// The constructor
			/// </summary>
			/// <param name="popup"></param>
			public PopupCancelFilter(Popup popup)
			{
				this.popup = popup;
			}

			#endregion

			#region methods

			/// <summary>
			/// Add ourselves as a message filter
			/// </summary>
			public void Attach()
			{
				Application.AddMessageFilter(this);
			}

			/// <summary>
			/// Remove ourselves as a message filter
			/// </summary>
			public void Detach()
			{
				Application.RemoveMessageFilter(this);
			}

			/// <summary>
			/// The filtering method that determines if we want to cancel the
			/// popup.  This function is called before each message is dispatched
			/// and if this function hanldes the message, I can stop.  Returning true
			/// says that we stop filtering, and false returns the executable to the
			/// message loop.
			/// </summary>
			/// <param name="message"></param>
			public bool PreFilterMessage(ref Message message)
			{
				// Sees the mouse-down messages, both client and non-client, before they are
				// dispatched, and dismisses the popup as external when the cursor is outside it.
				// It always returns false, so every message still reaches its window.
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
							Point pt = Cursor.Position;
							if (!popup.PopupForm.Bounds.Contains(pt))
								popup.OnClose(true);
							break;
						default:
							break;
					}
				}
				return false;
			}

			#endregion
		}

		#endregion
		#region delegates

		/// <summary>
		/// The delegate used for the PopupDismissedHandler event.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="popup"></param>
		/// <param name="external"></param>
		public delegate void PopupDismissedHandler(object sender, Form popup, bool external);
		#endregion

		#region events

		/// <summary>
		/// The event that is fired whenever a popup has been dismissed.
		/// </summary>
		private event PopupDismissedHandler PopupDissmissed;

		#endregion

		#region members

		private readonly Form Parent;	// the window the the 'owner' of this popup
		private readonly Form PopupForm;	// the new popup window

		private PopupCancelFilter filter;

		#endregion

		#region constructors

		/// <summary>
		/// The constructor
		/// </summary>
		/// <param name="parent"></param>
		/// <param name="form"></param>
		/// <param name="handler"></param>
		public Popup(Form parent, Form form, PopupDismissedHandler handler)
		{
			this.Parent = parent;
			this.PopupForm = form;
			// The handler is attached for the lifetime of this Popup and is never removed.
			this.PopupDissmissed += handler;
		}

		#endregion

		#region methods

		/// <summary>
		/// This function shows the popup window.
		/// </summary>
		/// <param name="pt"></param>
		public void Show(Point pt)
		{
			PopupForm.StartPosition = FormStartPosition.Manual;
			PopupForm.Location = pt;
			// Closing the form by any route comes back through OnClose(false), so owner cleanup
			// and the dismissed event run either way.
			PopupForm.Closed += new EventHandler(PopupForm_Closed);
			// The owned form minimizes and closes with the parent and stays above it.
			Parent.AddOwnedForm(PopupForm);
			PopupForm.Show();
			PopupForm.Activate();
			// Taking the form's handle routes its messages, WM_ACTIVATE among them, to WndProc.
			AssignHandle(PopupForm.Handle);
			// The filter is created only after Show, and it also marks the popup as open. OnClose
			// and WndProc act only while it is non-null.
			filter = new PopupCancelFilter(this);
			filter.Attach();
		}

		/// <summary>
		/// This function is called to dismiss the popup.
		/// </summary>
		public void OnClose(bool external)
		{
			// A non-null filter makes this run at most once per Show. Close below fires Closed,
			// which calls back here, and nothing happens on that second call.
			if (filter != null)
			{
				if (PopupDissmissed != null)
				{
					//we need to know the state and potential change
					PopupDissmissed(this, PopupForm, external);
				}
				Parent.RemoveOwnedForm(PopupForm);
				filter.Detach();
				filter = null;
				ReleaseHandle();
				// Close raises Closed, which calls OnClose again; the filter is already cleared,
				// so that call does nothing.
				PopupForm.Close();
			}
		}

		/// <summary>
		/// The handler for when the popup form is close.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void PopupForm_Closed(object sender, EventArgs e)
		{
			OnClose(false);
		}

		/// <summary>
		/// override this function to monitor the WM_ACTIVATE messages
		/// </summary>
		/// <param name="m"></param>
		protected override void WndProc(ref Message m)
		{
			// Here WM_ACTIVATE is checked only when Windows routes messages through this
			// NativeWindow.
			base.WndProc(ref m);
			if (filter != null)
			{
				if (m.Msg == WM_ACTIVATE)
				{
					// Losing activation closes the popup as an external dismissal.
					if ((int)m.WParam == WA_INACTIVE)
					{
						this.OnClose(true);
					}
				}
			}
		}
		#endregion
	}
}
