// The example plays the server's part: it sets up the stand-in in stubs/, loads the plug-in,
// and completes and reopens the tasks of a Linear flow, printing their statuses after each step.
using System;
using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Plugins.Workflow;
using SelraNia.Server.Logic;

namespace SelraNia.Example
{
	public static class Program
	{
		/// <summary>
		/// Static so that AddTask and PrintStatuses work on the same parent; the tests expect a
		/// parent with flow None to leave its children alone, so the Linear flow is what gives the
		/// plug-in something to do.
		/// </summary>
		static readonly Doc parent = new Doc { EntityID = 10, Subject = "Order", Status = StatusEnum.Published, FlowType = FlowType.Linear, From = 2 };

		public static void Main()
		{
			// The server logic and the thread session are set before the plug-in is loaded, in the
			// same order as the tests' Load.
			GlobalSettings.Logic = new ServerLogic();
			CommonSessionInfo.SetThreadSession(new CommonSessionInfo(1));

			DocCache.Add(parent);
			AddTask(11, "Check the order", StatusEnum.Published);
			AddTask(12, "Approve the order", StatusEnum.Pooled);
			AddTask(13, "Ship the order", StatusEnum.Received);

			WorkflowPlugin plugin = new WorkflowPlugin();
			plugin.OnLoad();

			TaskLogic taskLogic = GlobalSettings.Logic.TaskLogic;
			// A default TaskComplete carries CompleteAction.Complete, so 11 becomes Done; going by
			// the tests, the Pooled 12 then becomes Reopened, and completing 12 turns the Received
			// 13 into Published.
			taskLogic.CompleteTask(new long[] { 11 }, new TaskComplete[] { new TaskComplete() }, false);
			PrintStatuses("After completing 11:");
			taskLogic.CompleteTask(new long[] { 12 }, new TaskComplete[] { new TaskComplete() }, false);
			PrintStatuses("After completing 12:");
			// Going by the tests, reopening 11 turns the Done 12 and the Published 13 back to
			// Pooled.
			taskLogic.ReopenTask(11, "", "", null, null, false);
			PrintStatuses("After reopening 11:");

			plugin.OnUnload();
		}

		static void AddTask(long id, string subject, StatusEnum status)
		{
			Doc task = new Doc { EntityID = id, Subject = subject, Status = status, CreatedBy = 3 };
			DocCache.Add(task);
			parent.AddChild(task);
		}

		static void PrintStatuses(string step)
		{
			Console.WriteLine(step);
			foreach (Doc child in parent.ChildDocs)
				Console.WriteLine("  " + child.EntityID + " " + child.Subject + ": " + child.Status);
		}
	}
}
