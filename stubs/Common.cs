// Stand-in for the document and task server that loads the plug-in: the session of the
// thread, the caches of docs and templates, the settings, the log and the captions.
using System;
using System.Collections.Generic;
using SelraNia.Common.Entities;
using SelraNia.Server.Logic;

namespace SelraNia.Common
{
	public interface IABServerPlugIn
	{
		void OnLoad();

		void OnUnload();
	}

	public class CommonSessionInfo
	{
		[ThreadStatic]
		static CommonSessionInfo threadSession;

		// The stand-in has no use for the number that the plug-in passes beside the account.
		public CommonSessionInfo(long accountID, int sessionType = 0)
		{
			AccountID = accountID;
		}

		public long AccountID { get; private set; }

		public static CommonSessionInfo GetThreadSession()
		{
			return threadSession;
		}

		public static void SetThreadSession(CommonSessionInfo session)
		{
			threadSession = session;
		}
	}

	public static class DocCache
	{
		static readonly Dictionary<long, Doc> docs = new Dictionary<long, Doc>();

		public static void Add(Doc doc)
		{
			docs[doc.EntityID] = doc;
		}

		// The docs are held in memory, so there is nothing to reload.
		public static Doc GetDoc(long id, bool reload)
		{
			return docs[id];
		}
	}

	public static class TemplateCache
	{
		static readonly Dictionary<int, Template> templates = new Dictionary<int, Template>();

		public static void Add(Template template)
		{
			templates[template.ID] = template;
		}

		public static Template GetTemplate(int id)
		{
			Template template;
			templates.TryGetValue(id, out template);
			return template;
		}
	}
}

namespace SelraNia.Common.Config
{
	public static class GlobalSettings
	{
		public static ServerLogic Logic { get; set; }
	}
}

namespace SelraNia.Common.Logging
{
	public class Log
	{
		static readonly Log log = new Log();

		public static Log GetLog()
		{
			return log;
		}

		public void Debug(string message)
		{
			Console.WriteLine("DEBUG " + message);
		}

		public void Error(string message, Exception ex)
		{
			Console.WriteLine("ERROR " + message + ": " + ex);
		}
	}
}

namespace SelraNia.Shared.Web.Resources
{
	public static class WebCaptions
	{
		public const string FreezeBySystem = "Frozen by the system after the reopening of";
	}
}
