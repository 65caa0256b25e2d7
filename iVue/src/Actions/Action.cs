/*
 * Base for queued actions. It holds the action type, the URL that confirmations go to and a
 * cancellation flag. Cancel only sets the flag; the confirmation loop and the retry wait check it
 * on each pass and stop early.
 */
using System;
using Priridex.Logging;
using System.Threading;

namespace Priridex.Actions
{
	public class Action
	{
		public ActionList.ACTIONTYPE Type { get; set; }
		public String ResponseUrl { get; set; }
		public Boolean Cancelled { get; private set; }

		public Action()
		{
			Type = ActionList.ACTIONTYPE.UNKNOWN;
			Cancelled = false;
			ResponseUrl = String.Empty;
		}

		public void Cancel()
		{
			Cancelled = true;
		}

		public Boolean Run()
		{
			if (Cancelled) return false;
			return true;
		}

		protected Boolean SendConfirmation(int numTries, int secondsBeforeRetry)
		{
			Comm.CommResult result = Comm.CommResult.UNKNOWN;
			numTries = (numTries <= 0 ? 1 : numTries);

			// The send sits in the loop's increment, so numTries 3 gives at most three sends, with
			// a wait before the second and the third.
			for (int i = 0; ((result != Comm.CommResult.SUCCESS) && !Cancelled && (i < numTries)); i++, result = Comm.SendEmptyMessage(ResponseUrl, 0))
			{
				// after first attempt wait until it's time for another
				if (i > 0)
				{
					WaitBeforeRetry(secondsBeforeRetry);
				}
			}
			return (result == Comm.CommResult.SUCCESS) && !Cancelled;
		}

		protected void WaitBeforeRetry(int seconds)
		{
			// Polling every 150 ms lets Cancel end the wait early; zero or negative seconds return
			// at once.
			TimeSpan pulse = new TimeSpan(0, 0, 0, 0, 150);
			DateTime endTime = DateTime.Now;
			endTime = endTime.AddSeconds(seconds);
			while (!Cancelled && (endTime.CompareTo(DateTime.Now) > 0))
			{
				// wait a bit
				Thread.Sleep(pulse);
			}
		}
	}
}
