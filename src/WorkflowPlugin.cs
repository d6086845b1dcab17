/*
 * Drives linear workflows by reacting to task completion and reopen events once OnLoad has
 * attached its handlers. When a task is completed, the code walks up through its parents, going
 * higher through parent-item templates, until it finds a parent whose flow type is Linear. Under
 * that parent it reopens or publishes the following children in ordinal order. When a task is
 * reopened, the following children under a Linear parent are reopened where needed and then
 * completed as frozen. Each reopen, complete or publish runs under a swapped thread session, and
 * the caller's session is restored in a finally block.
 */
using System;
using System.Linq;
using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Resources;
using System.Collections.Generic;

namespace SelraNia.Plugins.Workflow
{
	public class WorkflowPlugin : IABServerPlugIn
	{
		/// <summary>
		/// The global TaskLogic is cast to the concrete TaskLogic type, which declares the events
		/// used here; any other implementation makes the cast throw InvalidCastException.
		/// </summary>
		protected TaskLogic ServerTaskLogic
		{
			get
			{
				return (TaskLogic)GlobalSettings.Logic.TaskLogic;
			}
		}

		/// <summary>
		/// Calling OnLoad twice subscribes each handler twice, so every event would be handled
		/// twice until OnUnload is called as often.
		/// </summary>
		public void OnLoad()
		{
			ServerTaskLogic.OnAfterCompleteTask += ServerTaskLogic_OnAfterCompleteTask;
			ServerTaskLogic.OnAfterReopenTask += ServerTaskLogic_OnAfterReopenTask;
		}

		public void OnUnload()
		{
			ServerTaskLogic.OnAfterCompleteTask -= ServerTaskLogic_OnAfterCompleteTask;
			ServerTaskLogic.OnAfterReopenTask -= ServerTaskLogic_OnAfterReopenTask;
		}

		/// <summary>
		/// Each completed task is handled on its own; a null args object is ignored.
		/// </summary>
		void ServerTaskLogic_OnAfterCompleteTask(object sender, AfterCompleteTaskEventArgs args)
		{
			if (args == null)
				return;

			foreach (Doc doc in args.Tasks)
				HandleWorkflow(doc);
		}

		/// <summary>
		/// Returns at the first parent that handles doc. If a parent's flow is None but its
		/// template is a parent item, the parent itself is treated as the finished item one level
		/// up. Example: task T sits in parent-item P, which sits in Linear L; P has flow None, so
		/// HandleWorkflow(P) runs HandleLinearWorkflow(P, L).
		/// </summary>
		private bool HandleWorkflow(Doc doc)
		{
			Log.GetLog().Debug("HandleWorkflow: " + doc.EntityID);

			foreach (Doc parent in doc.ParentDocs)
			{
				if (HandleWorkflow(doc, parent))
				{
					Log.GetLog().Debug("HandleWorkflow doc is part of linearProgress: DocID" + doc.EntityID + ", Parent-DocID: " + parent.EntityID);
					return true;
				}

				// Only the recursion up through parent items is inside this try: failures there
				// are logged with both IDs and rethrown to the completing caller.
				try
				{
					if (parent.CustomTemplateID > 0)
					{
						var t = TemplateCache.GetTemplate(parent.CustomTemplateID);
						if (t != null && t.IsParentItem)
						{
							if (HandleWorkflow(parent))
								return true;
						}
					}
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("HandleWorkflow failed for parent item " + parent.EntityID + " of item " + doc.EntityID, ex);
					throw;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns true only for Linear, so None lets the caller try the next parent; an unknown
		/// flow type throws and stops the loop over parents.
		/// </summary>
		private bool HandleWorkflow(Doc doc, Doc parent)
		{
			FlowType flowType = parent.GetFlowType();

			bool handled = false;

			switch (flowType)
			{
				case FlowType.None:

					break;

				case FlowType.Linear:
					HandleLinearWorkflow(doc, parent);
					handled = true;
					break;
				default:

					throw new NotImplementedException(string.Format("'{0}' isn't implemented.", flowType));
			}

			return handled;
		}

		private void HandleLinearWorkflow(Doc doc, Doc parent)
		{
			//Check done
			if (doc.Status != StatusEnum.Done)
				return;

			//Get job ordinal
			int jobOrdinal = parent.GetChildOrdinal(doc.EntityID);

			//Check for other parallel jobs done or closed
			for (int i = 0; i < parent.ChildDocs.Count; i++)
			{
				// Each entry in parent.ChildDocs is replaced with the copy returned by DocCache,
				// so this check and the later loops read those statuses.
				Doc childLastModified = DocCache.GetDoc(parent.ChildDocs[i].EntityID, true);
				parent.ChildDocs[i] = childLastModified;

				// Any earlier Task that is not Done or Closed blocks activation; with ordinals 1,
				// 2, 3, doc at 2 and ordinal 1 still open, nothing happens.
				if (parent.GetChildOrdinal(childLastModified.EntityID) < jobOrdinal    && childLastModified.DocType == DocTypeEnum.Task                //
					 && childLastModified.Status != StatusEnum.Done                    //
					 && childLastModified.Status != StatusEnum.Closed)                 //
					return;
			}

			//Sort child jobs
			SortedDictionary<int, Doc> nextJobs = new SortedDictionary<int, Doc>();
			foreach (Doc child in parent.ChildDocs)
			{
				//Get job ordinal
				int childOrdinal = parent.GetChildOrdinal(child.EntityID);
				// The SortedDictionary orders later children by ordinal; two children with the
				// same ordinal make Add throw ArgumentException.
				if (childOrdinal > jobOrdinal)
					nextJobs.Add(childOrdinal, child);
			}

			//Activate dependent jobs
			Doc lastTask = null;
			// lastTask is the parent-item child whose own children may follow it, and
			// concurrentParent tells whether those children keep publishing after the first.
			bool concurrentParent = false;
			foreach (Doc childDoc in nextJobs.Values)
			{
				// A Pooled child is reopened and ends the walk unless it is a parent item; after
				// that, only Pooled children listed under that parent item continue.
				if (childDoc.Status == StatusEnum.Pooled)
				{
					if (lastTask != null && !IsChildOf(childDoc, lastTask))
						break;

					//Reopen task
					var thrSession = CommonSessionInfo.GetThreadSession();
					// The reopen runs under a session built from parent.From, and the caller's
					// session is put back afterwards, also when ReopenTask throws.
					CommonSessionInfo.SetThreadSession(new CommonSessionInfo(parent.From, 1));
					try
					{
						GlobalSettings.Logic.TaskLogic.ReopenTask(childDoc.EntityID, "", "", childDoc.MailOptionKey, childDoc.Recipients, false);
					}
					finally
					{
						CommonSessionInfo.SetThreadSession(thrSession);
					}

					if (lastTask != null || !IsParentItem(childDoc))
						break;

					lastTask = childDoc;
				}
				else if (childDoc.Status == StatusEnum.Received)
				{
					// With no lastTask, IsChildOf returns true, so the first Received child is
					// published. If it is a parent item, its Received children are then published
					// one by one while it is concurrent; any other case breaks.
					if (IsChildOf(childDoc, lastTask))
					{
						PublishChild(childDoc);
					}

					if (lastTask == null && IsParentItem(childDoc))
					{
						lastTask = childDoc;
						concurrentParent = DocLogic.IsConcurrentPublish(lastTask);
					}
					else if (lastTask == null || IsParentItem(childDoc) || !concurrentParent)
					{
						//Break if there is no parent task, this is another parent task or the parent task is not concurrent
						break;
					}
				}
			}
		}

		/// <summary>
		/// False when there is no custom template ID or the cache returns no template.
		/// </summary>
		private bool IsParentItem(Doc child)
		{
			bool isParentItem = false;

			if (child.CustomTemplateID > 0)
			{
				Template template = TemplateCache.GetTemplate(child.CustomTemplateID);
				if (template != null)
					isParentItem = template.IsParentItem;
			}

			return isParentItem;
		}

		/// <summary>
		/// A null parent puts no constraint on the child, so the result is true.
		/// </summary>
		private bool IsChildOf(Doc child, Doc parent)
		{
			bool isChild = true;

			if (parent != null)
				isChild = parent.ChildDocIDs.Where(id => id == child.EntityID).Count() > 0;

			return isChild;
		}

		/// <summary>
		/// Operate on the grandchildren to find children with status received
		/// </summary>
		public bool HandleGrandchildren(Doc doc, Doc parent)
		{
			//Look for received children
			List<Doc> received = doc.ChildDocs.FindAll(x => x.Status == StatusEnum.Received);
			// Received direct children are published, and the search stops there.
			if (received.Count > 0)
			{
				PublishChildren(received);
				return true;
			}


			// While another open, non-folder parent of doc has unfinished children, the search
			// stops without going deeper.
			Doc parentDoc = FindParentTask(doc, parent);
			if (parentDoc != null)
			{
				//Are there any children of the parent that are not done
				foreach (Doc c in parentDoc.ChildDocs)
				{
					if (c.Status != StatusEnum.Done && c.Status != StatusEnum.Closed)
						return true;
				}
			}


			//No children is received.
			//Operate on the grandchildren
			foreach (Doc grandChild in doc.ChildDocs)
			{
				// The recursion passes doc as the parent, so each level checks its own Received
				// children before going down.
				if (HandleGrandchildren(grandChild, doc))
					return true;
			}

			return false;
		}

		//Return the parent of the doc child received is not part of
		private Doc FindParentTask(Doc doc, Doc parent)
		{
			// Picks the first other parent of doc that is not a folder, not Closed, not parent
			// itself, and has a child whose ParentDocIDs include parent; otherwise null.
			Doc parentDoc = null;

			foreach (Doc receivedParent in doc.ParentDocs)
			{
				//Find parent
				if (receivedParent.ChildDocs.Exists(x => Array.Exists(x.ParentDocIDs, y => y == parent.EntityID))
					 && receivedParent.DocType != DocTypeEnum.Folder && receivedParent.Status != StatusEnum.Closed && receivedParent.EntityID != parent.EntityID)
				{
					parentDoc = receivedParent;
					break;
				}
			}

			return parentDoc;
		}

		/// <summary>
		/// Ordinals are read from parent, not from the parent that was found; doc is returned if no
		/// such parent exists.
		/// </summary>
		private Doc FindLastChild(Doc doc, Doc parent)
		{
			Doc parentDoc = FindParentTask(doc, parent);
			if (parentDoc == null)
				return doc;

			int largestOrdinal = -1;
			Doc lastChild = doc;

			foreach (Doc child in parentDoc.ChildDocs)
			{
				int ord = parent.GetChildOrdinal(child.EntityID);
				if (ord > largestOrdinal)
				{
					largestOrdinal = ord;
					lastChild = child;
				}
			}

			return lastChild;
		}

		//Publish each child
		private void PublishChildren(List<Doc> children)
		{
			children.ForEach(x => PublishChild(x));
		}

		private void PublishChild(Doc child)
		{
			CommonSessionInfo prevSession = CommonSessionInfo.GetThreadSession();
			// The session is switched to the child's creator only when the current account
			// differs; a missing thread session makes this line throw.
			bool publishOnBehalf = prevSession.AccountID != child.CreatedBy;

			//Change session if publish on behalf
			if (publishOnBehalf)
				CommonSessionInfo.SetThreadSession(new CommonSessionInfo(child.CreatedBy));

			try
			{
				GlobalSettings.Logic.DocLogic.PublishDoc(child.EntityID, null);
			}
			finally
			{
				//Restore session
				if (publishOnBehalf)
					CommonSessionInfo.SetThreadSession(prevSession);
			}
		}



		#region Events / Handle Reopen

		/// <summary>
		/// Each parent of the reopened task is checked in turn; a null args object is ignored.
		/// </summary>
		void ServerTaskLogic_OnAfterReopenTask(object sender, AfterReopenTaskEventArgs args)
		{
			if (args == null)
				return;

			Doc doc = args.TaskEntity;

			foreach (Doc parent in args.TaskEntity.ParentDocs)
				ReopenWorkflow(doc, parent);
		}

		private void ReopenWorkflow(Doc doc, Doc parent)
		{
			//Get flow type
			FlowType flowType = parent.GetFlowType();

			switch (flowType)
			{
				case FlowType.None:
					return;

				case FlowType.Linear:
					ReopenLinearWorkflow(doc, parent);
					break;

				default:
					throw new NotImplementedException(string.Format("'{0}' isn't implemented.", flowType));
			}
		}

		private void ReopenLinearWorkflow(Doc doc, Doc parent)
		{
			//Check reopened
			if (doc.Status != StatusEnum.Reopened)
				return;

			//Get job ordinal
			int jobOrdinal = parent.GetChildOrdinal(doc.EntityID);

			//Freeze following jobs
			List<TaskComplete> lstCom = new List<TaskComplete>();
			TaskComplete tc;

			// One TaskComplete instance is shared by every frozen child; its comment names the
			// reopened task's ID and subject.
			tc = new TaskComplete();
			tc.DateComplete = System.DateTime.Now;
			tc.CompleteAction = CompleteActionEnum.Embedded;
			tc.Comment = WebCaptions.FreezeBySystem + " " + doc.EntityID + " - " + doc.Subject;
			tc.RichComment = WebCaptions.FreezeBySystem + " " + doc.EntityID + " - " + doc.Subject;

			List<long> lstIDs = new List<long>();

			var thrSession = CommonSessionInfo.GetThreadSession();
			// Reopening and freezing run as parent.From; the caller's session is restored after
			// CompleteTask, also when a reopen or CompleteTask throws.
			CommonSessionInfo.SetThreadSession(new CommonSessionInfo(parent.From, 1));

			try
			{
				//Iterate parent to find dependant child tasks
				foreach (Doc child in parent.ChildDocs)
				{
					//Is there any colleague with job not received or pooled
					if (parent.GetChildOrdinal(child.EntityID) > jobOrdinal//
						 && child.Status != StatusEnum.Received     //
						 && child.Status != StatusEnum.Pooled)      //
					{
						//Unhold job
						if (child.Status == StatusEnum.Done || child.Status == StatusEnum.OnHold)
							GlobalSettings.Logic.TaskLogic.ReopenTask(child.EntityID, "", "", child.MailOptionKey, child.Recipients, true);

						lstIDs.Add(child.EntityID);
						lstCom.Add(tc);
					}
				}

				// The ID and completion arrays line up index by index; CompleteTask is still
				// called when no child matched.
				GlobalSettings.Logic.TaskLogic.CompleteTask(lstIDs.ToArray(), lstCom.ToArray(), false);
			}
			finally
			{
				//Restore session
				CommonSessionInfo.SetThreadSession(thrSession);
			}
		}
		#endregion
	}
}
