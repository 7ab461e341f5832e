using System;
using System.Collections;
using System.Reflection;
using System.Xml;

namespace MeldaRix.Libraries.StorageCenter {

#if APPSTATUS_APPCONFIGHELPER_COPY // repeats AppConfigHelper.cs, which is the copy built
    public class AppConfigHelper : IAppConfigHelper
    {
        private const string CONFIG_XML_RES_NAME = "MeldaRix.Libraries.AppConfig.xml";

        private XmlDocument GetXmlResource()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var xmlResourceStream = assembly.GetManifestResourceStream(CONFIG_XML_RES_NAME);
            var xmlDoc = new XmlDocument();
            if (xmlResourceStream == null)
            {
                throw new System.IO.FileNotFoundException("Could not find embedded XML resource.", 
                    CONFIG_XML_RES_NAME);
            }
            xmlDoc.Load(xmlResourceStream);
            return xmlDoc;
        }

        public string GetValueByName(string paramName)
        {
            if (string.IsNullOrWhiteSpace(paramName))
            {
                throw new ArgumentException("ParamName");
            }

            var nodeList = GetXmlResource().GetElementsByTagName(paramName);

            if (nodeList == null || nodeList.Count == 0)
            {
                throw new AppConfigNotFoundException(paramName);
            }
                
            return nodeList[0].InnerXml;
        }

    }
#endif

	/// <summary>
	///  Singleton class for helper to track background thread state.
	/// </summary>
	public class AppStatus
	{
		/// <summary>
		///  Basic class for tracking background thread state.
		/// </summary>
		public class TaskStatus
		{
			public int		    ID		{ get; set; }
			public string	    TaskName{ get; set; }
			public string	    Status	{ get; set; }
			public DateTime     Started	{ get; set; }
			public DateTime     Updated	{ get; set; }
			public DateTime     Ended	{ get; set; }
		}

		private static Hashtable	data	= new Hashtable();			// current background threads
		private static int			counter	= 0;						// next run number
		private static object		syncLock= new object();				// lock only one operation at a time
		private const  int			MAX_OLD_TASKS = 200;				// keeps up to this number of old threads
		private static ArrayList	oldTasks = new ArrayList();			// contains old background threads
		/// <summary>
		///  Constructor
		/// </summary>
		public AppStatus()
		{
		}


		/// <summary>
		///  Registers a new task in the system
		/// </summary>
		/// <param name="taskName">The name of the task that has started.</param>
		/// <param name="status">Current status of the task.</param>
		/// <returns>Assigned taskID of the newly created task.</returns>
		public static int AddTask(string taskName, string status)
		{
			int	NextValue = System.Threading.Interlocked.Increment(ref counter);

			TaskStatus	st		= new TaskStatus();
			st.ID				= NextValue;
			st.TaskName			= taskName;
			st.Status			= status;
			st.Started			= System.DateTime.Now;
			st.Updated			= System.DateTime.Now;
			st.Ended			= System.DateTime.MinValue;

			lock (syncLock) 
			{
				data.Add(NextValue, st);
			}

			return NextValue;
		}


		/// <summary>
		/// Updates the tracked status of a task.
		/// </summary>
		/// <param name="i">The run ID which is being updated.</param>
		/// <param name="status">The current status of the task.</param>
		public static void UpdateTask(int i, string status)
		{
			lock (syncLock) 
			{
				if (data.ContainsKey(i))
				{
					TaskStatus	tmp	= (TaskStatus)data[i];
					tmp.Status		= status;
					tmp.Updated		= System.DateTime.Now;
					data[i]			= tmp;
				}
			}
		}


		/// <summary>
		/// Culls a task operation and transfers it into the oldTask structures.
		/// </summary>
		/// <param name="i">The unique ID assigned to the operation.</param>
		/// <param name="finalStatus">Final status message.</param>
		public static void DeleteTask(int i, string finalStatus)
		{
			lock (syncLock) 
			{
				if (data.ContainsKey(i))
				{
					TaskStatus	tmp		= (TaskStatus)data[i];
					tmp.Status			= finalStatus;
					tmp.Ended			= System.DateTime.Now;

					data.Remove(i);
					oldTasks.Add(tmp);
					while (oldTasks.Count > MAX_OLD_TASKS)
						oldTasks.RemoveAt(0);
				}
			}
		}


		public static void CleanAbandonedTasks()
		{
			ArrayList killList = new ArrayList();

			lock (syncLock) 
			{
				DateTime killDate = System.DateTime.Now - new TimeSpan(4,0,0);

				foreach (int	ID in data.Keys)
				{
					try 
					{
						TaskStatus t = (TaskStatus)data[ID];
						if (t.Updated <= killDate)
							killList.Add(ID);
					}
					catch (Exception ex) {
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Error, "Exception thrown. Message: " + ex.Message + " Stacktrace: " + ex.StackTrace);
					}
				}
			}

			foreach (int ID in killList) 
			{
				DeleteTask(ID, "(abandoned)");
			}
		}


		/// <summary>
		/// Returns an array of the background taskstatus objects which are running/in-progress.
		/// </summary>
		public static TaskStatus[] GetActiveTasks()
		{
			TaskStatus[]	returnList;
			lock (syncLock) 
			{
				int[] tmp = new int[data.Count];
				data.Keys.CopyTo(tmp, 0);
				Array.Sort(tmp);
				returnList = new TaskStatus[data.Count];
				for (int i = 0; i < tmp.Length; i++)
					returnList[i] = (TaskStatus)data[tmp[i]];		
			}
			return returnList;
		}


		/// <summary>
		/// Returns an array of the background taskstatus objects which are completed.
		/// </summary>
		public static TaskStatus[] GetArchivedTasks()
		{
			TaskStatus[]	returnList;
			lock (syncLock) 
			{
				returnList = new TaskStatus[oldTasks.Count];
				oldTasks.CopyTo(returnList, 0);
			}
			return returnList;
		}


		/// <summary>
		/// Returns the TaskStatus object for a particular running process.
		/// </summary>
		/// <param name="i">The assigned TaskID of the process to return.</param>
		/// <returns>if the process is not currently tracking status returns null.</returns>
		public static TaskStatus GetTaskStatus(int i)
		{
			lock (syncLock) 
			{
				if (data.ContainsKey(i))
				{
					return (TaskStatus)data[i];
				}
			}

			return null;
		}
	}
}
