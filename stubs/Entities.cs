// Stand-in for the document and task server that loads the plug-in: its docs, templates,
// task completions and the types they use.
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	public class Doc
	{
		public long EntityID { get; set; }
		public string Subject { get; set; }
		public StatusEnum Status { get; set; }
		public DocTypeEnum DocType { get; set; }
		public FlowType FlowType { get; set; }
		public int CustomTemplateID { get; set; }
		public long From { get; set; }
		public long CreatedBy { get; set; }
		public string MailOptionKey { get; set; }
		public string Recipients { get; set; }
		public List<Doc> ChildDocs { get; } = new List<Doc>();
		public List<Doc> ParentDocs { get; } = new List<Doc>();

		public long[] ChildDocIDs
		{
			get { return ChildDocs.Select(x => x.EntityID).ToArray(); }
		}

		public long[] ParentDocIDs
		{
			get { return ParentDocs.Select(x => x.EntityID).ToArray(); }
		}

		public FlowType GetFlowType()
		{
			return FlowType;
		}

		// The child's place in this doc's order, or -1 where it is no child.
		public int GetChildOrdinal(long id)
		{
			return ChildDocs.FindIndex(x => x.EntityID == id);
		}

		public void AddChild(Doc child)
		{
			ChildDocs.Add(child);
			child.ParentDocs.Add(this);
		}
	}

	public class Template
	{
		public int ID { get; set; }
		public bool IsParentItem { get; set; }
		public bool ConcurrentPublish { get; set; }
	}

	public class TaskComplete
	{
		public DateTime DateComplete { get; set; }
		public CompleteActionEnum CompleteAction { get; set; }
		public string Comment { get; set; }
		public string RichComment { get; set; }
	}
}

namespace SelraNia.Common.Types
{
	public enum FlowType
	{
		None,
		Linear
	}

	public enum StatusEnum
	{
		Received,
		Published,
		Pooled,
		Reopened,
		OnHold,
		Done,
		Closed
	}

	public enum DocTypeEnum
	{
		Task,
		Folder
	}

	public enum CompleteActionEnum
	{
		Complete,
		Embedded
	}
}
