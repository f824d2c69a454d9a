using System;
using System.Windows.Forms;
using System.Threading;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// Helpers for running a delegate on the .NET thread pool or on a control's UI thread.
	/// </summary>
	public class AsyncCall
	{
		private class MethodCallInfo
		{
			private Delegate method;
			private object[] args;
			public MethodCallInfo(Delegate method, object[] args)
			{
				this.method = method;
				this.args = args;
			}
			public Delegate Method {get{return method;}}
			public object[] Args {get{return args;}}
		}

		/// <summary>
		/// Returns at once. No result, exception or completion signal reaches the caller.
		/// </summary>
		public static void Begin(Delegate method, object[] args)
		{
			// Use the thread pool if available and dynamically
			// call the method when the work item starts executing:
			ThreadPool.QueueUserWorkItem(new WaitCallback(DynamicCall),
				new MethodCallInfo(method, args));
		}

		private static void DynamicCall(object obj)
		{
			MethodCallInfo info = obj as MethodCallInfo;
			try
			{
				// Exceptions from the method are discarded here, so a failing call is silent.
				info.Method.DynamicInvoke(info.Args);
			}
			catch(Exception) { }
		}

		/// <summary>
		/// On the control's own thread the method runs inline and synchronously, whatever async
		/// says.
		/// </summary>
		public static void AutoInvoke(Control control, bool async,
			Delegate method, object[] args)
		{
			if (control.IsDisposed)
				return;

			// If this thread doesn't own the control directly, use async or sync invoke
			if (control.InvokeRequired)
			{
				if (async)
					control.BeginInvoke(method, args);
				else
					control.Invoke(method, args);
			}
			else
			{
				// If we own the control, just execute the method directly
				method.DynamicInvoke(args);
			}
		}
	}
}
