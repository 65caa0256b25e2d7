using System;
using Priridex.Logging;
using Priridex.Actions.XmlSerializerClasses;
using System.Threading;
using Priridex.Comm;
using Priridex.Messaging;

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
			CommResult result = CommResult.UNKNOWN;
			numTries = (numTries <= 0 ? 1 : numTries);

			for (int i = 0; ((result != CommResult.SUCCESS) && !Cancelled && (i < numTries)); i++, result = Comm.Comm.SendEmptyMessage(ResponseUrl))
			{
				// after first attempt wait until it's time for another
				if (i > 0)
				{
					WaitBeforeRetry(secondsBeforeRetry);
				}
			}
			return (result == CommResult.SUCCESS) && !Cancelled;
		}

		protected void WaitBeforeRetry(int seconds)
		{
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
