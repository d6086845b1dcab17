// Stand-in for the document and task server that loads the plug-in: the task and doc logic
// that it sets up, and the events that the plug-in hooks onto. It sends no mail, so the mail
// options, recipients, comments and flags that the plug-in passes are taken and not used.
using System;
using System.Collections.Generic;
using SelraNia.Common;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Server.Logic
{
	public class ServerLogic
	{
		public TaskLogic TaskLogic { get; } = new TaskLogic();
		public DocLogic DocLogic { get; } = new DocLogic();
	}

	public class AfterCompleteTaskEventArgs : EventArgs
	{
		public AfterCompleteTaskEventArgs(List<Doc> tasks)
		{
			Tasks = tasks;
		}

		public List<Doc> Tasks { get; private set; }
	}

	public class AfterReopenTaskEventArgs : EventArgs
	{
		public AfterReopenTaskEventArgs(Doc taskEntity)
		{
			TaskEntity = taskEntity;
		}

		public Doc TaskEntity { get; private set; }
	}

	public class TaskLogic
	{
		public event EventHandler<AfterCompleteTaskEventArgs> OnAfterCompleteTask;
		public event EventHandler<AfterReopenTaskEventArgs> OnAfterReopenTask;

		// Each task is done, or goes back to the pool where its completion is Embedded.
		public void CompleteTask(long[] taskIDs, TaskComplete[] completes, bool sendMail)
		{
			List<Doc> tasks = new List<Doc>();
			for (int i = 0; i < taskIDs.Length; i++)
			{
				Doc task = DocCache.GetDoc(taskIDs[i], false);
				task.Status = completes[i].CompleteAction == CompleteActionEnum.Embedded ? StatusEnum.Pooled : StatusEnum.Done;
				tasks.Add(task);
			}

			OnAfterCompleteTask?.Invoke(this, new AfterCompleteTaskEventArgs(tasks));
		}

		public void ReopenTask(long taskID, string comment, string richComment, string mailOptionKey, string recipients, bool sendMail)
		{
			Doc task = DocCache.GetDoc(taskID, false);
			task.Status = StatusEnum.Reopened;

			OnAfterReopenTask?.Invoke(this, new AfterReopenTaskEventArgs(task));
		}
	}

	public class DocLogic
	{
		public void PublishDoc(long docID, string comment)
		{
			DocCache.GetDoc(docID, false).Status = StatusEnum.Published;
		}

		public static bool IsConcurrentPublish(Doc doc)
		{
			Template template = TemplateCache.GetTemplate(doc.CustomTemplateID);
			return template != null && template.ConcurrentPublish;
		}
	}
}
