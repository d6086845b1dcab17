/*
 * Drives the workflow plug-in through the server's task events and checks the statuses it leaves
 * on the tasks of a flow. Each test first calls Load for a fresh ServerLogic, a thread session for
 * account 1 and two parent-item templates, then builds its docs with Task and Parent, which put
 * them in the static DocCache. It then completes or reopens a task through TaskLogic, or calls
 * HandleGrandchildren directly.
 */
using System;
using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.Logic;
using Xunit;

namespace SelraNia.Plugins.Workflow.Tests
{
	// The tests share the server's static state, so they stay in one class, whose tests xunit
	// runs one at a time. Each builds its docs and loads the plug-in as the example does.
	public class WorkflowPluginTests
	{
		const long User = 1;
		/// <summary>
		/// Tasks made without a template keep ID 0, which no test adds, so
		/// TemplateCache.GetTemplate returns null for them.
		/// </summary>
		const int ParentItem = 1;
		const int ConcurrentParentItem = 2;

		/// <summary>
		/// xunit makes a new instance of the class for each test, so each test loads its own
		/// plug-in.
		/// </summary>
		readonly WorkflowPlugin plugin = new WorkflowPlugin();

		void Load()
		{
			// A new ServerLogic brings a TaskLogic with no handlers, which drops the throwing
			// handlers that earlier tests attach; without it they would fire in later tests.
			GlobalSettings.Logic = new ServerLogic();
			CommonSessionInfo.SetThreadSession(new CommonSessionInfo(User));
			TemplateCache.Add(new Template { ID = ParentItem, IsParentItem = true });
			TemplateCache.Add(new Template { ID = ConcurrentParentItem, IsParentItem = true, ConcurrentPublish = true });
			plugin.OnLoad();
		}

		static Doc Task(long id, StatusEnum status, int templateID = 0)
		{
			Doc task = new Doc { EntityID = id, Subject = "Task " + id, Status = status, CustomTemplateID = templateID, From = 2, CreatedBy = 3 };
			DocCache.Add(task);
			return task;
		}

		static Doc Parent(FlowType flowType, params Doc[] children)
		{
			// Every parent takes ID 100, and DocCache.Add replaces by ID, so a second Parent call
			// replaces the earlier parent in the cache, while the earlier object keeps its
			// children.
			Doc parent = Task(100, StatusEnum.Published);
			parent.FlowType = flowType;
			foreach (Doc child in children)
				parent.AddChild(child);
			return parent;
		}

		static void Complete(long id)
		{
			// A default TaskComplete has CompleteAction.Complete, the enum's first member, so the
			// server sets the task to Done.
			GlobalSettings.Logic.TaskLogic.CompleteTask(new long[] { id }, new TaskComplete[] { new TaskComplete() }, false);
		}

		static void Reopen(long id)
		{
			GlobalSettings.Logic.TaskLogic.ReopenTask(id, "", "", null, null, false);
		}

		[Fact]
		public void UnloadStopsThePlugInFromReacting()
		{
			Load();
			plugin.OnUnload();
			// The docs are built after the unload, so nothing the plug-in did while loaded can
			// account for their statuses.
			Doc pooled = Task(2, StatusEnum.Pooled), done = Task(3, StatusEnum.Done);
			Parent(FlowType.Linear, Task(1, StatusEnum.Published), pooled, done);

			Complete(1);
			Reopen(1);

			Assert.Equal(StatusEnum.Pooled, pooled.Status);
			Assert.Equal(StatusEnum.Done, done.Status);
		}

		[Fact]
		public void CompletingATaskReopensThePooledTaskAfterIt()
		{
			Load();
			Doc next = Task(2, StatusEnum.Pooled), afterNext = Task(3, StatusEnum.Pooled);
			Parent(FlowType.Linear, Task(1, StatusEnum.Published), next, afterNext);

			Complete(1);

			// Only the first Pooled task after the completed one is expected to reopen.
			Assert.Equal(StatusEnum.Reopened, next.Status);
			Assert.Equal(StatusEnum.Pooled, afterNext.Status);
			Assert.Equal(User, CommonSessionInfo.GetThreadSession().AccountID);

			// A reopen that throws leaves the caller's session in place.
			Parent(FlowType.Linear, Task(4, StatusEnum.Published), Task(5, StatusEnum.Pooled));
			// The server raises OnAfterReopenTask only from ReopenTask, so Complete(4) throwing
			// means the test expects the plug-in to reopen task 5 through TaskLogic.
			GlobalSettings.Logic.TaskLogic.OnAfterReopenTask += (sender, args) => throw new InvalidOperationException();
			Assert.Throws<InvalidOperationException>(() => Complete(4));
			Assert.Equal(User, CommonSessionInfo.GetThreadSession().AccountID);
		}

		[Fact]
		public void ReopeningATaskFreezesTheStartedTasksAfterIt()
		{
			Load();
			// Reopening 1 is expected to freeze the Done and Published tasks after it to Pooled,
			// and to leave the Received 4 and the earlier 0 alone.
			Doc before = Task(0, StatusEnum.Done), done = Task(2, StatusEnum.Done), started = Task(3, StatusEnum.Published), received = Task(4, StatusEnum.Received);
			Parent(FlowType.Linear, before, Task(1, StatusEnum.Done), done, started, received);

			Reopen(1);

			Assert.Equal(StatusEnum.Done, before.Status);
			Assert.Equal(StatusEnum.Pooled, done.Status);
			Assert.Equal(StatusEnum.Pooled, started.Status);
			Assert.Equal(StatusEnum.Received, received.Status);

			// A reopen of a following task that throws leaves the caller's session in place.
			Parent(FlowType.Linear, Task(5, StatusEnum.Done), Task(6, StatusEnum.Done));
			GlobalSettings.Logic.TaskLogic.OnAfterReopenTask += (sender, args) => throw new InvalidOperationException();
			Assert.Throws<InvalidOperationException>(() => Reopen(5));
			Assert.Equal(User, CommonSessionInfo.GetThreadSession().AccountID);
		}

		[Fact]
		public void HandleGrandchildrenPublishesReceivedChildren()
		{
			Load();
			Doc doc = Task(10, StatusEnum.Published), received = Task(11, StatusEnum.Received), done = Task(12, StatusEnum.Done);
			doc.AddChild(received);
			doc.AddChild(done);

			// The Received child becomes Published, the Done one stays Done, and the result is
			// true.
			Assert.True(plugin.HandleGrandchildren(doc, Parent(FlowType.None, doc)));
			Assert.Equal(StatusEnum.Published, received.Status);
			Assert.Equal(StatusEnum.Done, done.Status);
		}

		[Fact]
		public void AnEarlierOpenTaskHoldsTheFlowBackButFinishedTasksAndNonTasksDoNot()
		{
			Load();
			Doc held = Task(3, StatusEnum.Pooled);
			Parent(FlowType.Linear, Task(1, StatusEnum.Published), Task(2, StatusEnum.Published), held);
			Complete(2);
			// Task 1 is still Published ahead of 2, so the Pooled 3 keeps waiting.
			Assert.Equal(StatusEnum.Pooled, held.Status);

			Doc folder = Task(11, StatusEnum.Published), next = Task(15, StatusEnum.Pooled);
			folder.DocType = DocTypeEnum.Folder;
			// The Published 11 is a Folder, not a Task, and 12 and 13 are finished, so nothing
			// holds back 15.
			Parent(FlowType.Linear, folder, Task(12, StatusEnum.Closed), Task(13, StatusEnum.Done), Task(14, StatusEnum.Published), next);
			Complete(14);
			Assert.Equal(StatusEnum.Reopened, next.Status);
		}

		[Fact]
		public void AReceivedTaskThatFollowsIsPublishedAndTheWalkStops()
		{
			Load();
			Doc received = Task(2, StatusEnum.Received), afterReceived = Task(3, StatusEnum.Received);
			Parent(FlowType.Linear, Task(1, StatusEnum.Published), received, afterReceived);

			Complete(1);

			Assert.Equal(StatusEnum.Published, received.Status);
			Assert.Equal(StatusEnum.Received, afterReceived.Status);
			Assert.Equal(User, CommonSessionInfo.GetThreadSession().AccountID);
		}

		[Fact]
		public void ParentItemsLetTheirOwnChildrenFollow()
		{
			Load();
			Doc pooledItem = Task(2, StatusEnum.Pooled, ParentItem), first = Task(3, StatusEnum.Pooled), second = Task(4, StatusEnum.Pooled);
			Parent(FlowType.Linear, Task(1, StatusEnum.Published), pooledItem, first, second);
			// first and second also belong to the item, so each has two parents; with a plain
			// parent-item template only the item and its first child reopen.
			pooledItem.AddChild(first);
			pooledItem.AddChild(second);
			Complete(1);
			Assert.Equal(StatusEnum.Reopened, pooledItem.Status);
			Assert.Equal(StatusEnum.Reopened, first.Status);
			Assert.Equal(StatusEnum.Pooled, second.Status);

			Doc receivedItem = Task(12, StatusEnum.Received, ConcurrentParentItem), child1 = Task(13, StatusEnum.Received), child2 = Task(14, StatusEnum.Received), other = Task(15, StatusEnum.Received);
			Parent(FlowType.Linear, Task(11, StatusEnum.Published), receivedItem, child1, child2, other);
			receivedItem.AddChild(child1);
			receivedItem.AddChild(child2);
			// With ConcurrentPublish on the template, the item and both its children are
			// published, while 15, outside the item, stays Received.
			Complete(11);
			Assert.Equal(StatusEnum.Published, receivedItem.Status);
			Assert.Equal(StatusEnum.Published, child1.Status);
			Assert.Equal(StatusEnum.Published, child2.Status);
			Assert.Equal(StatusEnum.Received, other.Status);
		}

		[Fact]
		public void CompletionMovesUpThroughANestedParentItem()
		{
			Load();
			Doc item = Task(1, StatusEnum.Done, ParentItem), next = Task(3, StatusEnum.Pooled);
			item.AddChild(Task(2, StatusEnum.Published));
			Parent(FlowType.Linear, item, next);

			// Task 2 sits under item, whose own flow is None; the completion is expected to pass
			// up to the Linear parent and reopen 3.
			Complete(2);

			Assert.Equal(StatusEnum.Reopened, next.Status);
		}

		[Fact]
		public void AParentWithFlowNoneDoesNothing()
		{
			Load();
			Doc pooled = Task(2, StatusEnum.Pooled);
			Parent(FlowType.None, Task(1, StatusEnum.Published), pooled);

			Complete(1);

			Assert.Equal(StatusEnum.Pooled, pooled.Status);
		}

		[Fact]
		public void HandleGrandchildrenLooksPastAGrandchildThatPublishesNothing()
		{
			Load();
			Doc doc = Task(10, StatusEnum.Published), withReceived = Task(12, StatusEnum.Published), received = Task(13, StatusEnum.Received);
			doc.AddChild(Task(11, StatusEnum.Done));
			doc.AddChild(withReceived);
			withReceived.AddChild(received);

			// The Done 11 has no children to publish, so the call has to go on to 12 to publish
			// 13.
			Assert.True(plugin.HandleGrandchildren(doc, Parent(FlowType.None, doc)));
			Assert.Equal(StatusEnum.Published, received.Status);
		}
	}
}
