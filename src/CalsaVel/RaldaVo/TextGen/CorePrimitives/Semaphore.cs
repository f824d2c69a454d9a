using System.Threading;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
	public class Semaphore
	{
		private int count;
		public Semaphore(int count)
		{
			this.count = count;
		}

		public void Wait()
		{
			lock(this)
			{
				// The loop rechecks count, because a woken thread may find the slot already taken.
				while (count <= 0)
				{
					// wait for any other threads to exit this blocking call
					Monitor.Wait(this);
				}
				// allow one less thread to enter this blocking call
				count--;
			}
		}

		public void Release()
		{
			lock(this)
			{
				{
					// allow one more thread to enter this blocking call
					count++;
					// tell any blocked threads to wake up
					Monitor.Pulse(this);
				}
			}
		}

		/// <summary>
		/// Takes a slot without blocking or pulsing, so count can drop below zero. Wait then blocks
		/// until enough Release calls lift it above zero.
		/// </summary>
		public void RemoveCount()
		{
			lock(this)
			{
				// allow one less thread to enter this blocking call
				count--;
			}
		}
	}
}
