/*
 * Polls every 15 seconds on the dispatcher for meetings that are due, with a ReminderTracker
 * passing the current time to the store's FindDue. Start checks once at once and then starts the
 * timer. A non-empty result goes to notify, and any exception goes to failed instead of escaping
 * the tick.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using SalesAssistant.Core;

namespace SalesAssistant.Desktop;

public sealed class ReminderService
{
	private readonly ReminderTracker tracker;
	private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(15) };
	private readonly Action<List<Meeting>> notify;
	private readonly Action<Exception> failed;

	public ReminderService(RecordStore store, Action<List<Meeting>> notify, Action<Exception> failed)
	{
		tracker = new ReminderTracker(() => DateTimeOffset.Now, (time, shown) => store.FindDue(time, true, shown));
		this.notify = notify;
		this.failed = failed;
		timer.Tick += (_, _) => Check();
	}
	public void Start()
	{
		Check();
		timer.Start();
	}

	public void Stop()
	{
		timer.Stop();
	}

	private void Check()
	{
		try
		{
			List<Meeting> due = tracker.CheckDue();
			if (due.Count > 0) notify(due);
		}
		catch (Exception error)
		{
			failed(error);
		}
	}
}
