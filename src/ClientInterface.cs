/*
 * Lets a client browse Exchange directory trees by name and back up one chosen node. getNodes
 * walks a '/'-separated path down from one of three roots (mailboxes, address lists or public
 * folders) and returns the names one level below it. checkNode resolves a backslash-separated path
 * in the same way. It uses the caller's tempStor list of NodeState entries as a cache of
 * directories already found, passes the target to BackupManager.ExBackup, and reports progress and
 * errors through Session properties. FirstLevel and upFolderLevel split those backslash paths, and
 * checkEntry searches the cache from the deepest level upward.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using Microsoft.ApplicationBlocks.ExceptionManagement;


namespace ExchangeBackup
{
	public class ClientIntr
	{
		/// <summary>
		/// Set only by the Session constructor; none of the static methods read it, since each
		/// takes its session as a parameter.
		/// </summary>
		private Session _session = null;
		string clError = "test";

		public string ClientError
		{
			get
			{
				return clError;		
			}
		}

		public string getTstStr()
		{
		
			return "Did you get this?"; 
		
		}

		
		public ClientIntr()
		{

		}

		public ClientIntr(Session _sess)
		{
			_session = _sess;
		}

		/// <summary>
		/// With an empty strNodeName, returns the names of all entries in rootDir. Otherwise it
		/// returns an empty list and sets retDir to the entry with that name, the last one if
		/// several match, leaving retDir unchanged when none does. A null strNodeName takes the
		/// matching branch, not the listing one.
		/// </summary>
		public static ArrayList getIDirectories(IDirectories rootDir, string strNodeName, ref IDirectory retDir)
		{
			ArrayList ret = new ArrayList();

			foreach (IDirectory item in rootDir)
			{
				if (strNodeName == "")
				{
					ret.Add(item.Name);
				}
				else
				{
					if (strNodeName == item.Name) retDir = item;
				}
			}

			return ret;
		}


		/// <summary>
		/// Same contract as getIDirectories, but over the children of one directory. Open must come
		/// first because the MailBox and MailBoxFolder GetDirectories throw
		/// DirectoryNotOpenException when not opened.
		/// </summary>
		public static ArrayList getIDirectory(IDirectory rootDir, string strNodeName, ref IDirectory retDir)
		{

			ArrayList ret = new ArrayList();
			rootDir.Open();

			foreach (IDirectory item in rootDir.GetDirectories())
			{
				if (strNodeName == "")
				{
					ret.Add(item.Name);
				}
				else
				{
					if (strNodeName == item.Name) retDir = item;
				}
			}

			return ret;
		}

		/// <summary>
		/// Returns the names one level below the '/'-separated strNodeName, under the root chosen
		/// by strNodeType. An unrecognised type keeps the MailBoxes root set just below. An empty
		/// result becomes the single entry "No Objects Found", so callers always get at least one
		/// string.
		/// </summary>
		public static string[] getNodes(string strNodeType, string strNodeName, Session _sess)
		{
			NodeState returned;

			string _strDomain = _sess.Domain;
			returned.nodeType = "MailBoxes";
			returned.tag = _sess.MailBoxes;

			ArrayList arrBoxList;
			string[] stringArrBoxList;
			IDirectories rootObject;
			IDirectory retObject = returned.tag as IDirectory;


			switch (strNodeType)
			{
				case "MailBoxes":

					returned.nodeType = "MailBoxes";
					returned.tag = _sess.MailBoxes;
					break;


				case "Address Lists":

					returned.nodeType = "Address Lists";
					returned.tag = _sess.GetAdressLists();
					break;


				case "Public Folders":

					returned.nodeType = "Public Folders";
					returned.tag = _sess.PublicFolders;
					break;
			}

			rootObject = returned.tag as IDirectories;

			if ((strNodeName == "") || (strNodeName == null))
			{
				arrBoxList = getIDirectories(rootObject, "", ref retObject);

				if (arrBoxList.Count > 0)
				{
					stringArrBoxList = convList(arrBoxList);
				}
				else
				{
					stringArrBoxList = new string[] {"No Objects Found"};
				}

			}
			else
			{
				
				// Each pass of the loop below looks up the next segment inside the current
				// directory; the last pass has no next segment and lists the children instead.
				// Example: for box/Inbox, box is found at the root, pass 0 finds Inbox inside box,
				// and pass 1 lists Inbox's children.
				string[] arrTmpNodeName = strNodeName.Split('/');
				string strTmpNodeName = "";
				
				if (arrTmpNodeName[0] != "")
				{

					arrBoxList =  getIDirectories(rootObject, arrTmpNodeName[0], ref retObject);
					IDirectory retMediaObject = retObject;

					for (int i = 0; i < arrTmpNodeName.Length; i++)
					{
						if (i + 1 >= arrTmpNodeName.Length)
						{
							strTmpNodeName = "";
						}
						else
						{
							strTmpNodeName = arrTmpNodeName[i+1];
						}

						arrBoxList = getIDirectory(retMediaObject, strTmpNodeName, ref retObject);
						retMediaObject = retObject;
					}
					
					if (arrBoxList.Count > 0)
					{
						stringArrBoxList = convList(arrBoxList);
					}
					else
					{
						stringArrBoxList = new string[] {"No Objects Found"};
					}
					
					
				}
				else
				{
					// A leading '/' makes the first segment empty, so the root is listed instead.
					ArrayList arrTmpBoxList =  getIDirectories(rootObject, "", ref retObject);

					if (arrTmpBoxList.Count > 0)
					{
						stringArrBoxList = convList(arrTmpBoxList);
					}
					else
					{
						stringArrBoxList = new string[] {"No Objects Found"};
					}
					
				}
				
			}


			return stringArrBoxList;

		}


		/// <summary>
		/// Backs up the node at the backslash-separated path strNodeName and returns true on
		/// success. Backup failures go to _sess.SessionError and give false; exceptions from
		/// opening directories during the descent are not caught here. An empty or null name backs
		/// up every top-level entry instead. strOldNode is another path whose first level met on
		/// the way down is added to tempStor.
		/// </summary>
		public static bool checkNode(string strNodeType, string strNodeName, string strOldNode, Session _sess, ref ArrayList tempStor, BackupManager bm, string strBackupPath)
		{

			ArrayList arrBoxList = new ArrayList();
			NodeState dirObj, dirStateObj, nOld;
			string testString;

			// Starts from the deepest cached level of strNodeName, so later calls on nearby paths
			// skip the root search; nodeType null means nothing was cached.
			dirObj =  checkEntry(strNodeName, strNodeType, tempStor);

			IDirectories rootObject;
			IDirectory retObject;

			bool temporary = false;
			bool found = false;
			bool retVal = false;

			if (dirObj.nodeType == null)
			{
				string _strDomain = _sess.Domain;
				dirObj.tag = strNodeType;
				dirObj.nodeType = "MailBoxFolder";
				retObject = dirObj.tag as IDirectory;

				switch (strNodeType)
				{
					case "MailBoxes":
						arrBoxList.Clear();
						dirObj.nodeType = "MailBoxes";
						dirObj.tag = _sess.MailBoxes;
						rootObject = dirObj.tag as IDirectories;
					
						if ((strNodeName == "") || (strNodeName == null))
						{
							try
							{
								// The first pass only counts entries, adding to ObjectCount rather
								// than resetting it. Reset then replays the same enumerator
								// instead of calling GetEnumerator again, which for MailBoxes
								// would rerun the directory search and build new MailBox objects.
								IEnumerator ie = rootObject.GetEnumerator();
								
								while (ie.MoveNext())
								{
									_sess.ObjectCount = _sess.ObjectCount + 1;
								}

								ie.Reset();
								_sess.ObjectSet = 1;
								int j = 0;

								while(ie.MoveNext())
								{
									retObject = ie.Current as IDirectory;
									// Each entry goes to its own subfolder of strBackupPath named
									// after it, and ObjectDoneCount against ObjectCount gives
									// progress. The first failing entry ends the loop and the call
									// returns false.
									bm.ExBackup(strBackupPath + "//" + retObject.Name, retObject, BackupMode.Overwrite);
									j++;
									_sess.ObjectDoneCount = j;
								}
								
								retVal = true;
							}
							catch (Exception e)
							{
								_sess.SessionError = e.ToString();
								retVal = false;
							}
							                               	
							return retVal;
						}
						else
						{
							// Caches every top-level entry with its plain name as path, the form
							// the descent below and checkEntry expect. dirObj is pointed at the
							// entry named by the first level of strNodeName.
							foreach (IDirectory item in rootObject)
							{			
								if (item.Name == FirstLevel(strNodeName))
								{
									dirObj.tag = item;
									dirObj.nodeType = "MailBoxes";
									dirObj.path = item.Name;
								}
								
								dirStateObj = checkEntry(item.Name, strNodeType, tempStor);
								
								if (dirStateObj.nodeType == null)
								{
									dirStateObj.tag = item;
									dirStateObj.nodeType = strNodeType;
									dirStateObj.path = item.Name;
									tempStor.Add(dirStateObj);
								}
							}
						}

						break;
						
					

					// Same steps as the MailBoxes case, over the address list root.
					case "Address Lists":
						dirObj.nodeType = "Address Lists";
						dirObj.tag = _sess.GetAdressLists();
						rootObject = dirObj.tag as IDirectories;
					
						if ((strNodeName == "") || (strNodeName == null))
						{
							try
							{
								IEnumerator ie = rootObject.GetEnumerator();
								
								while (ie.MoveNext())
								{
									_sess.ObjectCount = _sess.ObjectCount + 1;
								}

								ie.Reset();


								_sess.ObjectSet = 1;
								int j = 0;

								while(ie.MoveNext())
								{
									retObject = ie.Current as IDirectory;
									bm.ExBackup(strBackupPath + "//" + retObject.Name, retObject, BackupMode.Overwrite);
									j++;
									_sess.ObjectDoneCount = j;
								}
								
								retVal = true;
							}
							catch (Exception e)
							{
								_sess.SessionError = e.ToString();
								retVal = false;
							}
							                               	
							return retVal;
						}
						else
						{
							foreach (IDirectory item in rootObject)
							{			
								if (item.Name == FirstLevel(strNodeName))
								{
									dirObj.tag = item;
									dirObj.nodeType = "Address Lists";
									dirObj.path = item.Name;
								}
								
								dirStateObj = checkEntry(item.Name, strNodeType, tempStor);
								
								if (dirStateObj.nodeType == null)
								{
									dirStateObj.tag = item;
									dirStateObj.nodeType = strNodeType;
									dirStateObj.path = item.Name;
									tempStor.Add(dirStateObj);
								}
							}
						}

						break;


					// Same steps again, over the public folder root.
					case "Public Folders":
						dirObj.nodeType = "Public Folders";
						dirObj.tag = _sess.PublicFolders;
						rootObject = dirObj.tag as IDirectories;
					
						if ((strNodeName == "") || (strNodeName == null))
						{
							try
							{
								IEnumerator ie = rootObject.GetEnumerator();
								
								while (ie.MoveNext())
								{
									_sess.ObjectCount = _sess.ObjectCount + 1;
								}

								ie.Reset();
								_sess.ObjectSet = 1;
								int j = 0;

								while(ie.MoveNext())
								{
									retObject = ie.Current as IDirectory;
									bm.ExBackup(strBackupPath + "//" + retObject.Name, retObject, BackupMode.Overwrite);
									j++;
									_sess.ObjectDoneCount = j;
								}
								
								retVal = true;
							}
							catch (Exception e)
							{
								_sess.SessionError = e.ToString();
								retVal = false;
							}
							                               	
							return retVal;
						}
						else
						{
							foreach (IDirectory item in rootObject)
							{			
								if (item.Name == FirstLevel(strNodeName))
								{
									dirObj.tag = item;
									dirObj.nodeType = "Public Folders";
									dirObj.path = item.Name;
								}
								
								dirStateObj = checkEntry(item.Name, strNodeType, tempStor);
								
								if (dirStateObj.nodeType == null)
								{
									dirStateObj.tag = item;
									dirStateObj.nodeType = strNodeType;
									dirStateObj.path = item.Name;
									tempStor.Add(dirStateObj);
								}
							}
						}

						break;
							
				}
			}

			// Descends one level per pass until dirObj.path equals strNodeName; dirStateObj keeps
			// the level the pass started from.
			while (strNodeName != dirObj.path)
			{
					dirStateObj = dirObj;
					temporary = false;

					retObject = dirObj.tag as IDirectory;
					retObject.Open();		

					foreach (IDirectory item in retObject.GetDirectories())
					{

						if (! temporary)
						{
						
							// Walks strNodeName up one level at a time, so a child that is the
							// target or any ancestor of it is recognised. Example: for target
							// box\Inbox\Sub at level box, child Inbox matches once the walk
							// reaches box\Inbox.
							testString = strNodeName;

							while ((testString != dirObj.path) && (testString != "" && testString != null))
							{
								if (testString == dirObj.path + @"\" + item.Name)
								{
									nOld.tag = item;
									nOld.nodeType = strNodeType;
									nOld.path = dirObj.path + @"\" + item.Name;
									dirObj = nOld;
									temporary = true;
									break;
								}

								testString = upFolderLevel(testString);

							}
						}

						if (! found)
						{
							
							// Same walk over strOldNode against the starting level. found is not
							// reset between passes, so at most one such entry is added per call.
							testString = strOldNode;
						
							if (testString != null && testString != "")
							{
								while ((testString != dirStateObj.path) && (testString != "" && testString != null))
								{
									if (testString == dirStateObj.path + @"\" + item.Name)
									{
										nOld.tag = item;
										nOld.nodeType = strNodeType;
										nOld.path = dirStateObj.path + @"\" + item.Name;
										tempStor.Add(nOld);
										found = true;
										break;
									}
								
									testString = upFolderLevel(testString);
								}
							}
						}


						// Stops scanning children once both the next level and the strOldNode
						// entry are settled; without a strOldNode the scan runs through all
						// children.
						if (temporary && found) break;
						

					}

					// No child led further down, so the path cannot be resolved; the loop ends and
					// the method returns false with the reason in SessionError.
					if (dirObj.path == dirStateObj.path) 
					{
						_sess.SessionError = "Error in finding Object(after): " + dirObj.path;
						found = false;
						break;
					}
            

			}

			if (strNodeName == dirObj.path)
			{
				try
				{
					retObject = dirObj.tag as IDirectory;
					// Unlike the whole-root case, the target is written straight to strBackupPath
					// with no name appended.
					bm.ExBackup(strBackupPath, retObject, BackupMode.Overwrite);
					retVal = true;
				}
				catch (Exception e)
				{
					_sess.SessionError = e.ToString();
					retVal = false;
				}
			}        

			return retVal;
		}


		/// <summary>
		/// Returns the tStor entry of type strNodeType whose path is strNodeName or, failing that,
		/// its nearest ancestor, trying the deepest path first; on duplicates the first entry in
		/// the list wins. With no match, a null tStor or a null name, all three fields are null.
		/// Example: with entries box and box\Inbox, the query box\Inbox\Sub returns box\Inbox.
		/// </summary>
		public static NodeState checkEntry(string strNodeName, string strNodeType, ArrayList tStor)
		{

			NodeState dirObjState, returned;
			dirObjState.nodeType = null;
			dirObjState.path = null;
			dirObjState.tag = null;
			returned = dirObjState;
			
			string testString = strNodeName;
            
			while(testString != null)
			{
				if(tStor != null)
				{
					for(int i=0; i < tStor.Count; i++)
					{
						dirObjState = (NodeState) tStor[i];
						if((dirObjState.nodeType == strNodeType) && (dirObjState.path == testString))
						{
							returned = dirObjState;
							break;
						}
					}
				
					if (returned.nodeType == strNodeType) break;
				
					testString = upFolderLevel(testString);
				}
				else testString = null;
                
			}

			return returned;
		}


		public static string[] convList(ArrayList arr)
		{
			string[] ret = new string[arr.Count];
			for (int i = 0; i < arr.Count; i++)
			{
				ret[i] = arr[i].ToString();
			}

			return ret;
		}


//     |*  Directory functions
		public static string FirstLevel(string sIn)
		{
			// Returns the text before the first backslash after position 0, or the whole string
			// when there is none, so a leading backslash stays in the result: box\Inbox\Sub gives
			// box. The search starts at index 1, so an empty string makes IndexOf throw; checkNode
			// calls it only with a non-empty name.
			string ret = sIn;
			
			int ind;

			ind = sIn.IndexOf(@"\", 1);

			if (ind > 0)
			{
				ret = sIn.Substring(0, ind);
			}


			return ret;
		}

		public static string upFolderLevel(string sIn)
		{
			// Drops the last backslash segment: box\Inbox\Sub gives box\Inbox, and box gives null.
			// That null ends the upward walks in checkNode and checkEntry; a backslash only at
			// position 0 also gives null.
			string ret = null;

			int ind;

			ind = sIn.LastIndexOf(@"\");

			if (ind > 0)
			{
				ret = sIn.Substring(0, ind);
			}

			return ret;
		}

		/// <summary>
		/// These members have the IDirectory shape, but the class does not declare that interface;
		/// each one does nothing or returns null.
		/// </summary>
		public void Open()
		{}

		public IDirectories GetDirectories()
		{
			return null;
		}

		public IDirectory Parent
		{
			get
			{
				return null;
			}
		}

		public string Path
		{
			get
			{
				return null;
			}
		}

		public string Name
		{
			get
			{
				return null;
			}
		}

		public Session Session
		{
			get
			{
				return null;
			}
		}

		public Metadata Metadata
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// One cache entry: nodeType is the root type name, and null means no entry; path is the
		/// backslash-joined chain of names from the top level; tag holds the directory object.
		/// Being a struct, it is copied into and out of tempStor, so changing a copy leaves the
		/// stored entry as it was.
		/// </summary>
		public struct NodeState{
			public string nodeType;
			public object tag;
			public string path;
		};
	}
}
