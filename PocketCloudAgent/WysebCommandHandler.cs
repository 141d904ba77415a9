using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Drawing;
using System.Drawing.Printing;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Security.Principal;
using System.Net;
using System.Management;

using LitJson;

namespace PocketCloudAgent
{
	public class WysebCommandHandler : CommandHandlerIntf
	{
		/// <summary>
		/// Registry subkey under the current user where SaveMRUList writes the most-launched
		/// programs as string values named "0" upward and InitMRUList reads them back.
		/// </summary>
		const string WPCMRUSubKey = "Software\\Talnerel\\PocketCloud Windows Companion\\MRU";
		const int DEF_ICON_WIDTH = 32;
		const int DEF_ICON_HEIGHT = 32;
		const int MAX_MRUCOUNT = 5;
		/// <summary>
		/// Launch count per program path. IncrementMRUApplication adds 1 per launch, while
		/// InitMRUList seeds every loaded entry with MAX_MRUCOUNT, so saved programs outrank one
		/// launched once until it reaches the same count; both MRU senders sort by this count,
		/// highest first.
		/// </summary>
		private Dictionary<string, int> MRUAppDict = new Dictionary<string, int> ();
		const string LINK_EXTENSION = ".lnk";
		
		/// <summary>
		/// Guards fileDownloadRequest; the channel thread enqueues and cancels under it while the
		/// download worker dequeues under it.
		/// </summary>
		private object filedownloadSyncObj = new Object();
		/// <summary>
		/// Pending WPCThreadPoolParams, each holding a raw-data JSON request; served one at a time,
		/// first in first out, by DownloadFileThreadHandler.
		/// </summary>
		private Queue fileDownloadRequest = new Queue ();
		/// <summary>
		/// Guards fileUploadRequest between the channel thread that enqueues and the upload worker
		/// that dequeues.
		/// </summary>
		private object fileuploadSyncObj = new Object ();
		/// <summary>
		/// Pending WPCUploadParams, each holding one binary upload chunk. Only the upload worker
		/// dequeues, so chunks reach the temp file in the order they arrived.
		/// </summary>
		private Queue fileUploadRequest = new Queue ();
		
		/// <summary>
		/// Page length for listings: the default entry count of a request and the step between
		/// "more" offsets, 20 entries per reply.
		/// </summary>
		const int MAX_CHUNK_VAL = 20;
		
		/// <summary>
		/// Empty when the channel is unrestricted; otherwise each raw command id, and each file
		/// named in an info request, must be granted to this key by wysebAccessList.
		/// </summary>
		string accessKey = "";
		
		/// <summary>
		/// Shared icon cache; every listing, search and window entry asks it for an icon index that
		/// the client later exchanges for icon bytes through SendIconInformation.
		/// </summary>
		IconHelper iconHelper;
		/// <summary>
		/// Per-key grants of commands and files; HandleFileShare adds to it and the access-key
		/// checks read it.
		/// </summary>
		WysebAccessList wysebAccessList;

		/// <summary>
		/// Download transaction id, the hash code of the resolved path, mapped to that path.
		/// GetFileInformation adds entries and GetFileData looks them up by the request's TransId.
		/// </summary>
		Hashtable fileInfoHashTable;
		/// <summary>
		/// Upload transaction id mapped to its FileUploadRecordT; an init request with an id
		/// already present replaces the old record.
		/// </summary>
		Hashtable fileUploadHashTable;
		/// <summary>
		/// Window handle as an int mapped to the ActiveWindowT last sent for it; cleared and
		/// refilled on each window listing.
		/// </summary>
		Hashtable activeWindowHashTable;

		/// <summary>
		/// Root directory served by the video web server; each stream gets a subdirectory named by
		/// its stream id.
		/// </summary>
		string webServerPath = "";
		
		/// <summary>
		/// Static policy flags, 1 or 0, shared by every handler instance. They are re-read from WMI
		/// when a worker starts and before each transfer or print request, and GetTSPolicyValues
		/// reports whatever was stored last.
		/// </summary>
		public static int isDriveMapped = 0;
		public static int isPrintRedirEnabled = 0;
		/// <summary>
		/// Incremented on every new search and handed to the new WindowsSearchHelper.
		/// </summary>
		public static int g_CurrentSearchSeq = 0;
		
		/// <summary>
		/// Auto-reset events that wake a worker as soon as a request is queued; without a signal a
		/// worker still wakes every 5 seconds to recheck its run flag.
		/// </summary>
		AutoResetEvent downloadEvent;
		AutoResetEvent uploadEvent;
		Thread downloadThread;
		Thread uploadThread;
		/// <summary>
		/// Checked by the stop-search commands and joined by DestroySearchThread.
		/// </summary>
		Thread searchThread;
		
		/// <summary>
		/// Helper for the current search; replaced on a new search and reused for "more" pages of
		/// the same search.
		/// </summary>
		WindowsSearchHelper winSearchHelper;
		Channel wysebChannel;
		/// <summary>
		/// APPTYPE_SERVICE turns on the configured-folder check in IsActionPathAllowed;
		/// APPTYPE_APPLICATION maps special folder ids to the user's own paths in
		/// EnumerateConfiguredFolders.
		/// </summary>
		CommandInfo.AppType applicationType;
		
		/// <summary>
		/// Worker loop conditions; DestroyFileExplorer clears them and then signals the events so
		/// the loops end.
		/// </summary>
		bool bRunDownloadThread;
		bool bRunUploadThread;
		
		/// <summary>
		/// Status codes sent to the client in reply status fields: 0 for success and negative
		/// values for each kind of failure.
		/// </summary>
		public enum FileExpErrors
		{
			ERR_SUCCESS = 0,
			ERR_UNKNOWN_ERROR = -1,
			ERR_PATH_INVALID = -100,
			ERR_ACCESS_DENIED = -101,
			ERR_FILE_CORRUPTED = -102,
			ERR_FILERECORDNOTFOUND = -103,
			ERR_GROUPPOLICY_DENIED = -104,
		}
		
		/// <summary>
		/// Builders and writers for the folder listing, window listing and program listing replies.
		/// An Initialize method creates a writer and opens its array, Add methods append objects
		/// and a Finalize method closes the array and sends it, so each listing must run in that
		/// order and one at a time per writer.
		/// </summary>
		StringBuilder fileJsonString;
		StringBuilder activeJsonString;
		StringBuilder ProgramJsonString;
		
		JsonWriter fileJsonWriter;
		JsonWriter activeJsonWriter;
		JsonWriter ProgramJsonWriter;
		
		/// <summary>
		/// Static chunk length in bytes, shared by every instance; GetFileInformation sets it from
		/// the request or from config, and GetFileData reads and seeks with it.
		/// </summary>
		public static int CHUNK_SIZE = 32768;
		/// <summary>
		/// Orders FileSystemInfo entries by Name using string.CompareTo; any other object, or null,
		/// counts as an empty name. desc reverses the order, and equal names give 0.
		/// </summary>
		private class NameComparer : IComparer
		{
			bool descOrder;
			
			public NameComparer(bool desc)
			{
				descOrder = desc;
			}
			
			public int Compare(object info1, object info2)
			{
				System.IO.FileSystemInfo fileinfo1 = info1 as System.IO.FileSystemInfo;
				System.IO.FileSystemInfo fileinfo2 = info2 as System.IO.FileSystemInfo;
				
				// Example: ascending, null and "a.txt" give "" and "a.txt", so the null entry
				// sorts first; descending puts it last.
				string name1 = fileinfo1 == null ? "" : fileinfo1.Name;
				string name2 = fileinfo2 == null ? "" : fileinfo2.Name;
				
				if(descOrder){
					if(name1.CompareTo(name2) < 0){
						return 1;
					}
					else if(name1.CompareTo(name2) > 0){
						return -1;
					}
				}
				else{
					if(name1.CompareTo(name2) < 0){
						return -1;
					}
					else if(name1.CompareTo(name2) > 0){
						return 1;
					}
				}
				return 0;
			}
		}
		
		/// <summary>
		/// Orders FileSystemInfo entries by LastWriteTime; anything else counts as
		/// DateTime.MinValue, the oldest date. desc puts newest first.
		/// </summary>
		private class DateComparer : IComparer
		{
			bool descOrder;
			
			public DateComparer(bool desc)
			{
				descOrder = desc;
			}
			public int Compare(object info1, object info2)
			{
				System.IO.FileSystemInfo fileinfo1 = info1 as System.IO.FileSystemInfo;
				System.IO.FileSystemInfo fileinfo2 = info2 as System.IO.FileSystemInfo;
				
				DateTime date1 = fileinfo1 == null ? DateTime.MinValue : fileinfo1.LastWriteTime;
				DateTime date2 = fileinfo2 == null ? DateTime.MinValue : fileinfo2.LastWriteTime;
				
				if(descOrder){
					if(date1 < date2){
						return 1;
					}
					else if(date1 > date2){
						return -1;
					}
				}
				else{
					if(date1 > date2){
						return 1;
					}
					else if(date1 < date2){
						return -1;
					}
				}
				return 0;
			}
		}
		
		/// <summary>
		/// Orders by byte length. Only FileInfo has one; a DirectoryInfo or any other object counts
		/// as -1, so ascending puts folders before even empty files and descending puts them after
		/// all files.
		/// </summary>
		private class SizeComparer : IComparer
		{
			bool descOrder;
			
			public SizeComparer(bool desc)
			{
				descOrder = desc;
			}
			
			public int Compare(object info1, object info2)
			{
				System.IO.FileInfo fileinfo1 = info1 as System.IO.FileInfo;
				System.IO.FileInfo fileinfo2 = info2 as System.IO.FileInfo;
				
				// Example ascending: a folder (-1), a 0-byte file and a 10-byte file sort in that
				// order; descending reverses it to 10, 0, then the folder.
				long size1 = fileinfo1 == null ? -1 : fileinfo1.Length;
				long size2 = fileinfo2 == null ? -1 : fileinfo2.Length;
				
				if(descOrder){
					if(size1 < size2){
						return 1;
					}
					else if(size1 > size2){
						return -1;
					}
				}
				else{
					if(size1 > size2){
						return 1;
					}
					else if(size1 < size2){
						return -1;
					}
				}
				return 0;
			}
		}
		
		/// <summary>
		/// Two-level order: folders and files are grouped first, then ordered by name inside each
		/// group. Ascending puts folders first with names A to Z; descending puts files first, then
		/// folders, with names Z to A.
		/// </summary>
		private class FolderComparer : IComparer
		{
			bool descOrder;
			
			public FolderComparer(bool desc)
			{
				descOrder = desc;
			}
			
			public int Compare(object info1, object info2)
			{
				System.IO.FileSystemInfo fileinfo1 = info1 as System.IO.FileSystemInfo;
				System.IO.FileSystemInfo fileinfo2 = info2 as System.IO.FileSystemInfo;
				
				string name1 = fileinfo1 == null ? "" : fileinfo1.Name;
				string name2 = fileinfo2 == null ? "" : fileinfo2.Name;
				
				bool isfolder1 = ((fileinfo1.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory);
				bool isfolder2 = ((fileinfo2.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory);
				
				// Example: a folder and a file, ascending, give -1, so the folder comes first
				// whatever the names; the name test below runs only when both are folders or both
				// are files.
				if(descOrder){
					if(isfolder1 != isfolder2){
						return isfolder1 ? 1 : -1;
					}
				}
				else{
					if(isfolder1 != isfolder2){
						return isfolder1 ? -1 : 1;
					}
				}
				
				if(descOrder){
					if(name1.CompareTo(name2) < 0){
						return 1;
					}
					else if(name1.CompareTo(name2) > 0){
						return -1;
					}
				}
				else{
					if(name1.CompareTo(name2) < 0){
						return -1;
					}
					else if(name1.CompareTo(name2) > 0){
						return 1;
					}
				}
				return 0;
			}
		}
		//---- constructor --------------------------
		public WysebCommandHandler ()
		{

		}
		//---- constructor --------------------------
		public WysebCommandHandler (ref IconHelper iconhelper)
		{
			// Keeps only the icon helper; the channel, hash tables, events and worker threads stay
			// unset, so only members that need nothing but iconHelper can run on such an instance.
			iconHelper = iconhelper;
		}

		/// <summary>
		/// Full setup. The hash tables and events are created before the two worker threads start,
		/// because the workers wait on the events and the handlers fill the tables. Both workers
		/// are background threads, so they do not keep the process alive.
		/// </summary>
		public WysebCommandHandler (Channel wysebchannel, ref IconHelper iconhelper, ref WysebAccessList wysebaccesslist, string key, string webserverpath, int webserverport, CommandInfo.AppType apptype)
		{
			wysebChannel = wysebchannel;
			applicationType = apptype;
			wysebAccessList = wysebaccesslist;
			iconHelper = iconhelper;
			accessKey = key;
			webServerPath = webserverpath;
			webServerPort = webserverport;
			
			fileInfoHashTable = new Hashtable ();
			fileUploadHashTable = new Hashtable ();
			activeWindowHashTable = new Hashtable ();
			downloadEvent = new AutoResetEvent(false);
			uploadEvent = new AutoResetEvent(false);
			bRunDownloadThread = true;
			downloadThread = new Thread(new ParameterizedThreadStart(DownloadFileThreadHandler));
			downloadThread.IsBackground = true;
			downloadThread.Start();
			bRunUploadThread = true;
			uploadThread = new Thread(new ParameterizedThreadStart(UploadFileThreadHandler));
			uploadThread.IsBackground = true;
			uploadThread.Start();
		}
		//-------------------------------------------
		public void DestroyFileExplorer()
		{
			bRunDownloadThread = false;
			bRunUploadThread = false;
			
			try{
				downloadEvent.Set();
			}
			catch{;}
			
			try{
				uploadEvent.Set();
			}
			catch{;}
			
			DestroySearchThread();
		}
		//-------------------------------------------
		private void DestroySearchThread()
		{
			try{
				winSearchHelper.StopSearch();
				KillThread(searchThread);
			}
			catch(Exception){
			}
		}
		//--- from CommandHandlerIntf -------------------
		int CommandHandlerIntf.CloseClient ()
		{
			try{
				DestroyFileExplorer();
			}catch{;}
			
			StopVideoBoostPlayer();
			
			return 0;
		}
		//------------------------------------------------
		public int SendDestroyClientCommand ()
		{
			try{
				CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

				commandt.nSeqNo = 0;
				commandt.nDataSize = 0;
				commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_DESTROY;

				wysebChannel.SendVirtualChannelCommand (ref commandt, null, -1);
			}
			catch (Exception) {
			}
			return 0;
		}
		//--- from CommandHandlerIntf -------------------
		int CommandHandlerIntf.InitializeClient ()
		{
			// First message to a new client: the agent version as three shorts in a VersionT
			// struct, marshalled to bytes and sent with SERVER_INIT_CLIENT; the channel's send
			// result is returned.
			CommandInfo.VersionT version = new CommandInfo.VersionT();
			
			// Major, Minor and Build of this literal are what the client receives, so changing it
			// changes the version the client sees.
			System.Version v = new System.Version("2.5.13");
			
			version.nMajor = (short)v.Major;
			version.nMinor = (short)v.Minor;
			version.nBuild = (short)v.Build;
			Object obj = version;
			
			byte[] data = Utility.StructureToByteArray (ref obj);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = 0;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int)CommandInfo.CmdBase.SERVER_INIT_CLIENT;

			TalnerelDebug.LogMessage ("Sending SERVER_INIT_CLIENT command");
			
			return wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
		}
		//--- from CommandHandlerIntf -------------------
		void CommandHandlerIntf.ProcessVirtualChannelCommands (bool serialized, CommandInfo.CommandT command, IntPtr data_ptr)
		{
			try{
				// Serialized commands go through the raw handler first; its failures are logged
				// and do not stop the switch below, which runs for every command, serialized or
				// not.
				if (serialized) {
					ProcessFileExplorerRawDataCommands (command, data_ptr);
				}
			}catch(Exception ex){
				Utility.LogMessage("ProcessVirtualChannelCommands : " + ex.Message);
			}
			
			switch (command.nCommandId) {
			//FILE_EXPLORER
				case (int)CommandInfo.CmdBase.SERVER_GETSERVERCAPABILITES: {
					SendServerCapabilites (command.nSeqNo);
					break;
				}
				case (int)CommandInfo.CmdBase.SERVER_LOGOFFSYSTEM: {
					LogoffSystem();
					break;
				}
				case (int)CommandInfo.CmdBase.SERVER_SHUTDOWNSYSTEM: {
					ShutdownSystem();
					break;
				}
				case (int)CommandInfo.CmdBase.SERVER_RESTARTSYSTEM: {
					RestartSystem();
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_STARTVIDEOBOOST: {
					
					string video_url = "";
					
					// Encoder settings come from config, falling back to these literals when a
					// value is not configured.
					int video_width = Utility.GetIntegerConfigValue("VideoWidth", 400);
					int video_height = Utility.GetIntegerConfigValue("VideoHeight", 300);
					int video_bitrate = Utility.GetIntegerConfigValue("VideoBitrate", 300);
					int audio_bitrate = Utility.GetIntegerConfigValue("AudioBitrate", 56);
					
					TalnerelDebug.LogMessage("Received CLIENT_STARTVIDEOBOOST with seqno - " + command.nSeqNo);
					
					// The payload is nDataSize bytes of ANSI text. Replace removes every
					// occurrence of "file:" from the string, not only a leading one.
					video_url = Marshal.PtrToStringAnsi (data_ptr, command.nDataSize);
					
					if(video_url.StartsWith("file:")){
						video_url = video_url.Replace("file:", "");
					}
					
					TalnerelDebug.LogMessage("InitiateVideoBoost: " + video_url);
					
					InitiateVideoBoost(command.nSeqNo, video_url, video_width, video_height, video_bitrate, audio_bitrate); 
	
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_VIDEOSEEK: {
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_VIDEOPAUSE: {
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_VIDEOPLAY: {
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_STOPTVIDEOBOOST: {
					TalnerelDebug.LogMessage("Received CLIENT_STOPTVIDEOBOOST");
					StopVideoBoostPlayer();
					TalnerelDebug.LogMessage("CLIENT_STOPTVIDEOBOOST [Complete]");
					break;
				}
			}
		}
		//---------------------------------------
		public void StopVideoBoostPlayer(){
			
			// Stops the current stream with argument 0 and drops the reference, so the next
			// InitiateVideoBoost starts from nothing. Failures are logged.
			try{
				if(vboost != null){
					vboost.StopVideoBoost(0);
					vboost = null;
				}
			}catch(Exception ex){
				Utility.LogMessage("StopVideoBoostPlayer: " + ex.Message);
			}
			
		}
		//---------------------------------------
		VideoBoost vboost;
		/// <summary>
		/// Port of the video web server, handed to each VideoBoost.
		/// </summary>
		int webServerPort;
		/// <summary>
		/// Public id of the latest stream; overwritten on every start.
		/// </summary>
		public string streamId = "";
		/// <summary>
		/// Stops any running stream and derives the stream id from the hash of the URL, so the same
		/// source reuses the same directory under webServerPath. When streaming reports COMPLETED
		/// the client gets the relative URL "streamId/playlist"; otherwise it gets an empty URL and
		/// the status code. Always returns 0.
		/// </summary>
		public int InitiateVideoBoost (int seqno, string videoboost_url, int video_width, int video_height, int video_bitrate, int audio_bitrate) {
				
			StopVideoBoostPlayer();
			
			streamId = Utility.GetFilePathHashValue (videoboost_url);
			string streamDir = Path.Combine (webServerPath, streamId);
			if (!Directory.Exists (streamDir)) {
				Directory.CreateDirectory (streamDir);
			}
			
			vboost = new VideoBoost (wysebChannel, webServerPath, webServerPort, streamId, seqno, videoboost_url, CommandInfo.AppType.APPTYPE_APPLICATION);
			
			TalnerelDebug.LogMessage ("Starting Video Streaming: " + videoboost_url);
			
			vboost.SetupVideoStreamingParams (video_width, video_height, video_bitrate, audio_bitrate);
			
			int status = -1;
			if ((status = vboost.StartVideoStreaming (true)) == (int)CommandInfo.VbstatusError.COMPLETED) {
				string url = streamId + "/" + vboost.playlistName;
				vboost.SendResponse (seqno, url, 0, (int)CommandInfo.VbstatusError.COMPLETED);
			} else {
				vboost.SendResponse (seqno, "", 0, status);
			}

			return 0;
		}
		//------------------------------
		public int SeekVideoStream(int seek){
			// 0 when no stream is running or the seek throws; otherwise the stream's own result.
			int status = 0;
			
			try{
				
				if(vboost != null){
					status = vboost.SeekVideoStream(seek);
				}
				
			}catch{
				
			}
			return status;
		}
		//-----------------------------------------
		public int SendServerCapabilites (int seqno) {
			// Logoff is always offered. Reboot and shutdown are offered only when
			// GetUserShutdownCapabilities returns 0, the same test the power methods below apply
			// before acting.
			CommandInfo.CapabilitiesT capabilities = new CommandInfo.CapabilitiesT ();

			capabilities.nIsLogoffAllowed = '\u0001';
			
			if (Win32api.GetUserShutdownCapabilities () == 0) {
				capabilities.nIsRebootAllowed = '\u0001';
				capabilities.nIsShutdownAllowed = '\u0001';
			}else{
				capabilities.nIsRebootAllowed = '\0';
				capabilities.nIsShutdownAllowed = '\0';
			}
			Object obj = capabilities;
			byte[] data = Utility.StructureToByteArray (ref obj);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = seqno;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int)CommandInfo.CmdBase.SERVER_GETSERVERCAPABILITES;

			wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
			return 0;
		}
		//-----------------------------------------
		public static int ShutdownSystem () {
			if (Win32api.GetUserShutdownCapabilities () == 0) {
				Win32api.ExitWindowsEx ((int)Win32api.EXIT_WINDOWS.EWX_SHUTDOWN, 0);
			}
			return 0;
		}
		public static int RestartSystem () {
			if (Win32api.GetUserShutdownCapabilities () == 0) {
				Win32api.ExitWindowsEx ((int)Win32api.EXIT_WINDOWS.EWX_REBOOT, 0);
			}
			return 0;
		}
		public static int LogoffSystem () {
			if (Win32api.GetUserShutdownCapabilities () == 0) {
				Win32api.ExitWindowsEx ((int)Win32api.EXIT_WINDOWS.EWX_LOGOFF, 0);
			}
			return 0;
		}
		//-----------------------------------------
		public void ProcessFileExplorerJsonCommands (CommandInfo.CommandT command, String json_data) {

			switch (command.nCommandId) {
			//FILE_EXPLORER
				case (int)CommandInfo.CmdBase.CLIENT_GETBASEFOLDERLIST: {

					// Base folder list, request in the older field layout. With no payload the
					// root of configured folders is listed 20 entries at a time; otherwise the
					// name and type are copied across, and the type is forced to ALLFILES unless
					// it asks for a "more" page.
					object obj = new CommandInfo.FileExplorerObseleteReqT();
					CommandInfo.FileExplorerReqT infoReq = new CommandInfo.FileExplorerReqT();

					infoReq.fileType = (int)CommandInfo.FileType.ALLFILES;
					infoReq.entries = MAX_CHUNK_VAL;

					if(json_data != null && json_data.Length > 0){

						Utility.GetObjectFromJson(json_data, ref obj);
						CommandInfo.FileExplorerObseleteReqT infoObItem = (CommandInfo.FileExplorerObseleteReqT)obj;   
						
						infoReq.fileName = infoObItem.FileName;
						if(!Utility.IsStringEmpty(infoReq.fileName)){
							infoReq.fileNameLen = infoReq.fileName.Length;
						}
						
						infoReq.fileType = infoObItem.nFileType;
						if(infoObItem.nFileType != (int)CommandInfo.FileType.MOREDATA){
							//This code should not be necessary, but something is wrong in the client, hence hardcoding it.
							infoReq.fileType = (int)CommandInfo.FileType.ALLFILES;
						}
						infoReq.entries = MAX_CHUNK_VAL;
					}

					EnumerateFileExplorer (command.nSeqNo, true, infoReq);
					break;
				}

				case (int)CommandInfo.CmdBase.CLIENT_GETFILEFOLDERLIST: {
				
					// Folder listing in the current request layout. moretagneeded is false here,
					// so replies carry no trailing "more" entry and the client pages with offset
					// and entries; a non-positive entry count becomes 20.
					CommandInfo.FileExplorerReqT infoReq = new CommandInfo.FileExplorerReqT();
					object request = new CommandInfo.FileExplorerReqT();
					
					infoReq.fileType = (int)CommandInfo.FileType.ALLFILES;
					infoReq.entries = MAX_CHUNK_VAL;

					if(json_data != null && json_data.Length > 0){
						Utility.GetObjectFromJson(json_data, ref request);
						
						infoReq = (CommandInfo.FileExplorerReqT)request;   
						
						if(!Utility.IsStringEmpty(infoReq.fileName)){
							infoReq.fileNameLen = infoReq.fileName.Length;
						}

						if(infoReq.entries <= 0){
							infoReq.entries = MAX_CHUNK_VAL;
						}
					}

					EnumerateFileExplorer (command.nSeqNo, false, infoReq);
					break;
				}
				
				
				// The JSON field II holds the icon index; the icon is sent at the default 32 by 32
				// size.
				case (int)CommandInfo.CmdBase.CLIENT_GETICONDATA: {

					object obj = new CommandInfo.IconRequest();

					Utility.GetObjectFromJson(json_data, ref obj);
					int iconIndex = ((CommandInfo.IconRequest)obj).II;

					SendIconInformation (command.nSeqNo, command.nCommandId, iconIndex, DEF_ICON_WIDTH, DEF_ICON_HEIGHT);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_SEARCHFILE: {
					
					// Older search layout, mapped to SearchReqT as a new search from offset 0 with
					// pages of 20 that end in a "more" entry.
					CommandInfo.ObsoleteSearchFileReqT request = new CommandInfo.ObsoleteSearchFileReqT();
					object obj = request;

					Utility.GetObjectFromJson(json_data, ref obj);
					request = (CommandInfo.ObsoleteSearchFileReqT)obj;
					
					CommandInfo.SearchReqT search_req = new CommandInfo.SearchReqT();
					
					search_req.sequenceNumber = command.nSeqNo;
					search_req.searchString = request.SearchString;
					search_req.folderName = request.FolderName;
					search_req.fileType = request.nFileType;
					search_req.moreTagNeeded = true;
					search_req.offset = 0;
					search_req.entries = MAX_CHUNK_VAL;
					
					ProcessSearchRequest(search_req);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_SEARCHFILE2: {
					
					// Current search layout; the client supplies offset and entries itself, so no
					// "more" entry is requested.
					object obj = new CommandInfo.SearchReqT();

					Utility.GetObjectFromJson(json_data, ref obj);

					CommandInfo.SearchReqT search_req = (CommandInfo.SearchReqT)obj;
					
					search_req.sequenceNumber = command.nSeqNo;
					search_req.moreTagNeeded = false;

					ProcessSearchRequest(search_req);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_STOPSEARCH: {
					if(searchThread != null){
						DestroySearchThread();
					}
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_GETALLPROGRAMS: {
					
					// Program menu listing; infoReq names a subfolder or a "more" position, as
					// parsed in GetAllPrograms.
					object obj = new CommandInfo.FileExplorerReqT();
					Utility.GetObjectFromJson(json_data, ref obj);

					CommandInfo.FileExplorerReqT infoReq = (CommandInfo.FileExplorerReqT)obj;
					
					GetAllPrograms (command.nSeqNo, infoReq);
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_SHOWACTIVEWINDOW: {
					GetActiveVisibleWindows (command.nSeqNo);
					break;
				}
				
				// The payload is a JSON string holding the program path or shortcut to start.
				case (int)CommandInfo.CmdBase.CLIENT_LAUNCHAPP: {
					try{
						if(command.nDataSize > 0){
							string appname = LitJson.JsonMapper.ToObject<string>(json_data);
							LaunchApplication(appname);
						}
					}catch(Exception ex){
						Utility.LogMessage("TalnerelBrowser: Exception#20020" + ex.Source + ex.Message);
					}
					break;
	            }
				
				case (int)CommandInfo.CmdBase.CLIENT_SHOWWINDOW: {
					
					try{
						// The payload is a JSON number: the window id from an earlier window
						// listing.
						int window_id = LitJson.JsonMapper.ToObject<int>(json_data);
						ShowActiveWindow(command.nSeqNo, window_id);
					}catch(Exception ex){
						Utility.LogMessage("TalnerelBrowser: Exception#20021" + ex.Source + ex.Message);
					}
					
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_GETMRUAPPLICATION: {
					GetMRUApplication(command.nSeqNo);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_GETRAWFILEINFO: {
					Utility.LogMessage("Received CLIENT_GETRAWFILEINFO command");
					GetFileInformation (command.nSeqNo, json_data);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_GETRAWFILEDATA: {
					Utility.LogMessage("Received CLIENT_GETRAWFILEDATA command");
					GetFileData (wysebChannel, command.nSeqNo, json_data);
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_GETPRINTERS: {
					EnumerateInstalledPrinters (command.nSeqNo);
					break;
				}
				
				// Printing starts the shell's print verb on a background thread so command
				// processing is not held up; PrintFile sends its own reply when done.
				case (int)CommandInfo.CmdBase.CLIENT_PRINTFILE: {
					
					Utility.LogMessage("Received CLIENT_PRINTFILE command");
					
					PrintThreadParams thread_params = new PrintThreadParams();
					
					object obj = new CommandInfo.PrintFileReqT();
					Utility.GetObjectFromJson(json_data, ref obj);
					
					CommandInfo.PrintFileReqT print_request = (CommandInfo.PrintFileReqT)obj;
					
					Utility.LogMessage("Printing " + print_request.FileName + "to printer " + print_request.PrinterName);
					
					thread_params.seqNo = command.nSeqNo;
					thread_params.fileName = print_request.FileName;
					thread_params.printerName = print_request.PrinterName;
					thread_params.wysebChannel = wysebChannel;
						
					Thread printThread = new Thread (new ParameterizedThreadStart (PrintThreadHandler));
					printThread.IsBackground = true;
					printThread.Start (thread_params);
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_GETTSPOLICY: {
					GetTSPolicyValues(command.nSeqNo);
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_HTTPPOSTFILE: {
					WPCWebThreadParams thread_params = new WPCWebThreadParams();
					
					// HTTP upload of a local file to the client's URL. The policy is read again on
					// every request, a shortcut is replaced by its target, and the path must pass
					// the service folder check. UploadFileAsync returns at once; thread_params
					// travels as UserState to the progress and completion handlers, which report
					// under the same transId and sequence number.
					try{
						object obj = new CommandInfo.WebUploadDownloadReqT();
						Utility.GetObjectFromJson(json_data, ref obj);
						CommandInfo.WebUploadDownloadReqT httpPostRequest = (CommandInfo.WebUploadDownloadReqT)obj;
							
						isDriveMapped = WMIHelper.IsDriveMappingEnabled() ? 1 : 0;
					
						if(isDriveMapped == 0){
							Utility.LogMessage("Terminal Service Policy does not allow us to download");
							SendPostStatus((int)FileExpErrors.ERR_GROUPPOLICY_DENIED, "Group Policy Denied", httpPostRequest.transId, command.nSeqNo);
							// return leaves the whole method, which has the same effect as break
							// because nothing follows the switch.
							return;
						}
					
						WebClient client = new WebClient();
						
						thread_params.seqNo = command.nSeqNo;
						thread_params.transId = httpPostRequest.transId;
						thread_params.last_percent = -1;
						
						client.UploadProgressChanged += new UploadProgressChangedEventHandler(PostFileProgressChanged);
						client.UploadFileCompleted += new UploadFileCompletedEventHandler(PostFileCompleted);
						
						string localPath = httpPostRequest.fileName;
						
						if(FileHelper.IsShortcutFile(localPath)){
							localPath = FileHelper.GetShortcutTarget(localPath);
						}
						
						if(!IsActionPathAllowed(localPath)){
							SendPostStatus((int)FileExpErrors.ERR_ACCESS_DENIED, "Access Denied", httpPostRequest.transId, command.nSeqNo);
							return;
						}
						
						client.UploadFileAsync(new System.Uri(httpPostRequest.webLocation), "post", localPath, thread_params);
								
					}
					catch(System.Net.WebException webEx){
						Utility.LogMessage("CLIENT_HTTPPOSTFILE command: " + webEx.Message);
						SendPostStatus(-1, webEx.Message, thread_params.transId, thread_params.seqNo);
					}
					catch(Exception ex){
						Utility.LogMessage("CLIENT_HTTPPOSTFILE command: " + ex.Message);
						SendPostStatus(-1, ex.Message, thread_params.transId, thread_params.seqNo);
					}
					
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_HTTPGETFILE: {
					WPCWebThreadParams thread_params = new WPCWebThreadParams();
					
					// HTTP download to a local path: the path is checked before the existing-file
					// test, and an existing file is not overwritten because a duplicate name is
					// chosen. DownloadFileAsync returns at once; the handlers below report
					// progress and the result.
					try{
						object obj = new CommandInfo.WebUploadDownloadReqT();
						Utility.GetObjectFromJson(json_data, ref obj);
						CommandInfo.WebUploadDownloadReqT getFileRequest = (CommandInfo.WebUploadDownloadReqT)obj;
						
						isDriveMapped = WMIHelper.IsDriveMappingEnabled() ? 1 : 0;
					
						if(isDriveMapped == 0){
							Utility.LogMessage("Terminal Service Policy does not allow us to download");
							SendHttpGetStatus((int)FileExpErrors.ERR_GROUPPOLICY_DENIED, getFileRequest.transId, command.nSeqNo);
							return;
						}
						
						WebClient client = new WebClient();
						
						thread_params.seqNo = command.nSeqNo;
						thread_params.transId = getFileRequest.transId;
						thread_params.last_percent = -1;
						
						client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(HttpGetProgressChanged);
						client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(HttpGetFileCompleted);
						
						string localPath = getFileRequest.fileName;
						if(!IsActionPathAllowed(localPath)){
							SendHttpGetStatus((int)FileExpErrors.ERR_ACCESS_DENIED, getFileRequest.transId, command.nSeqNo);
							return;
						}
						if(System.IO.File.Exists(localPath)){
							localPath = Utility.GetDuplicateFilename(localPath);
						}
						
						client.DownloadFileAsync(new System.Uri(getFileRequest.webLocation), localPath, thread_params);
								
					}
					catch(System.Net.WebException webEx){
						Utility.LogMessage("CLIENT_HTTPPOSTFILE command: " + webEx.Message);
						SendHttpGetStatus(-1, thread_params.transId, thread_params.seqNo);
					}
					catch(Exception ex){
						Utility.LogMessage("CLIENT_HTTPPOSTFILE command: " + ex.Message);
						SendHttpGetStatus(-1, thread_params.transId, thread_params.seqNo);
					}
					
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_UPLOADINIT: {
					ProcessClientUploadInitRequest (wysebChannel, command.nSeqNo, json_data);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_UPLOAD: {

					// JSON form of an upload chunk: the Base64 text decodes to the same binary
					// layout as a raw chunk, and the chunk is queued for the upload worker.
					WPCUploadParams param = new WPCUploadParams ();
					
					param.request = new byte[command.nDataSize];
					param.request = System.Convert.FromBase64String(json_data);
					param.wysebChannel = wysebChannel;
					param.seqNo = command.nSeqNo;
					
					lock(fileuploadSyncObj){
						fileUploadRequest.Enqueue (param);
					}
					uploadEvent.Set();
					break;
				}

				case (int)CommandInfo.CmdBase.CLIENT_RENAMEFILE: {

					// Rename: the new name travels in destFolder, and DoFileOrFolderActions joins
					// it to the source's own directory.
					object obj = new CommandInfo.RenameFileReqT();
					Utility.GetObjectFromJson(json_data, ref obj);
					CommandInfo.RenameFileReqT infoReq = (CommandInfo.RenameFileReqT)obj;

					CommandInfo.FileActionsReqT actionreq = new CommandInfo.FileActionsReqT();
					actionreq.fileName = infoReq.fileName;
					actionreq.destFolder = infoReq.newFileName;

					int status = DoFileOrFolderActions(command.nCommandId, command.nSeqNo, actionreq);
					if(status == (int)FileExpErrors.ERR_SUCCESS){
						SendReturnStatus(command.nCommandId, command.nSeqNo, 0, "");
					}else{
						SendReturnStatus(command.nCommandId, command.nSeqNo, status, "");
					}
					break;
				}

				case (int)CommandInfo.CmdBase.CLIENT_MOVEFILE:
				case (int)CommandInfo.CmdBase.CLIENT_DELETEFILE:
				// Move, delete and copy may cover many files, so they run on a background thread
				// that sends the reply; a failure to start that thread is reported at once as
				// ERR_UNKNOWN_ERROR.
				case (int)CommandInfo.CmdBase.CLIENT_COPYFILE: {
					try{
						FolderActionParams param = new FolderActionParams();
						param.command = command;
						param.json_data = json_data;
					
						Thread fileActionThread = new Thread (new ParameterizedThreadStart (FolderActionThread));
						fileActionThread.IsBackground = true;
						fileActionThread.Start (param);
					}
					catch(Exception){
						SendReturnStatus(command.nCommandId, command.nSeqNo, (int)FileExpErrors.ERR_UNKNOWN_ERROR, "");
					}
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_CREATEDIRECTORY: {

					CommandInfo.FileActionsReqT actionreq;

					try{

						object obj = new CommandInfo.CreateDirectoryReqT();
						Utility.GetObjectFromJson(json_data, ref obj);
						CommandInfo.CreateDirectoryReqT infoReq = (CommandInfo.CreateDirectoryReqT)obj;

						actionreq = new CommandInfo.FileActionsReqT();

						// A bare name with no directory part is created on the Desktop of the
						// account running this code; for example "Notes" becomes
						// "<Desktop>\Notes". A request that cannot be parsed is answered with
						// ERR_PATH_INVALID.
						string directory = infoReq.directory;

						string dirname = Path.GetDirectoryName(directory);
						if(dirname == null || dirname.Length == 0){
							string defdir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
							directory = Path.Combine(defdir, directory);
						}

						actionreq.fileName = directory;
						actionreq.destFolder = "";
					}
					catch(Exception){
						SendReturnStatus(command.nCommandId, command.nSeqNo, (int)FileExpErrors.ERR_PATH_INVALID, "");
						break;
					}

					int status = DoFileOrFolderActions(command.nCommandId, command.nSeqNo, actionreq);
					if(status == (int)FileExpErrors.ERR_SUCCESS){
						SendReturnStatus(command.nCommandId, command.nSeqNo, 0, "");
					}else{
						SendReturnStatus(command.nCommandId, command.nSeqNo, status, "");
					}
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_GETFILEINFO: {
					// File details for one path; skipMD5 <= 0 asks for an MD5 hash, which means
					// reading the whole file.
					object obj = new CommandInfo.GetFileInfoReqT();
					Utility.GetObjectFromJson(json_data, ref obj);
					CommandInfo.GetFileInfoReqT infoReq = (CommandInfo.GetFileInfoReqT)obj;
					
					SendFileInformation(command.nSeqNo, infoReq.fileName, infoReq.skipMD5);
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_FILESHARE: {
					// Shares one file by issuing a new access key for it.
					object obj = new CommandInfo.FileActionsReqT();
					Utility.GetObjectFromJson(json_data, ref obj);
					
					HandleFileShare(command.nSeqNo, ((CommandInfo.FileActionsReqT)obj).fileName);
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_GETADVICONDATA: {
					// Like CLIENT_GETICONDATA but at the width and height the client asks for.
					object obj = new CommandInfo.GetAdvIconReqT();
					Utility.GetObjectFromJson(json_data, ref obj);
					CommandInfo.GetAdvIconReqT iconInfoReq = (CommandInfo.GetAdvIconReqT)obj;
					
					SendIconInformation (command.nSeqNo, command.nCommandId, iconInfoReq.iconIndex, iconInfoReq.width, iconInfoReq.height);
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_PRINTSTATUS: {
					// The print status payload is echoed back unchanged under the same header.
					byte[] data = System.Text.Encoding.UTF8.GetBytes(json_data);
					
					wysebChannel.SendVirtualChannelCommand (ref command, data, -1);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_CANCELDOWNLOAD: {
				
					// Drops every queued download request whose TransId matches the cancel. The
					// queue is rebuilt under the download lock, so the worker cannot dequeue
					// halfway through; each queued JSON request is parsed again to read its
					// TransId. A chunk already taken by the worker is still sent.
					lock(filedownloadSyncObj){
						object obj = new CommandInfo.CancelDownload();
						Utility.GetObjectFromJson(json_data, ref obj);
						CommandInfo.CancelDownload cancelDownload = (CommandInfo.CancelDownload)obj;
					
						
						/*Iterate through thread pool request and remove them*/
						Queue temp = new Queue();
						
						foreach(WPCThreadPoolParams param in fileDownloadRequest){
							
							object obj1 = new CommandInfo.FileGetDataRequestT();
							Utility.GetObjectFromJson(param.jsonRequest, ref obj1);
							CommandInfo.FileGetDataRequestT request = (CommandInfo.FileGetDataRequestT)obj1;
							
							if(request.TransId != cancelDownload.transId){
								temp.Enqueue(param);	
							}
						}
						
						fileDownloadRequest.Clear();
						fileDownloadRequest = temp;
					}
					
					// The cancel request is echoed back to confirm it.
					byte[] data = System.Text.Encoding.UTF8.GetBytes(json_data);
					wysebChannel.SendVirtualChannelCommand (ref command, data, -1);
					break;
				}
			}
		}
		//-----------------------------------------------------
		public void FolderActionThread(object parameter)
		{
			try{
				FolderActionParams thread_params = (FolderActionParams) parameter;
				CommandInfo.CommandT command = thread_params.command;
				String json_data = thread_params.json_data;
				
				CommandInfo.MultipleFileActionsReqT actionreq = new CommandInfo.MultipleFileActionsReqT();
				
				try{
					JsonReader reader = new JsonReader(json_data);
					
					while(reader.Read()){
						
						if(reader.Token == JsonToken.PropertyName){
							string propertyName = (String) reader.Value;
							
							switch(propertyName){
								case "fileNames":
									// Reads the array's tokens: ArrayStart creates the list,
									// strings are added, and ArrayEnd or a JSON null ends the
									// loop.
									while(reader.Read()){
										if(reader.Token == JsonToken.ArrayStart){
											actionreq.fileNames = new List<string> ();
											continue;
										}
										if(reader.Token == JsonToken.ArrayEnd || reader.Token == JsonToken.Null){
											break;
										}
										if(reader.Token == JsonToken.String){
											actionreq.fileNames.Add((string)reader.Value);
										}
									}
									break;
								
								case "destFolder":
									// Steps to the value token that follows the property name.
									reader.Read();
									actionreq.destFolder = (string)reader.Value;
									break;
							}	
						}
					}
				}
				catch(Exception){
				}

				try{
				
					// One request object is reused; only fileName changes per file, and destFolder
					// is shared by all.
					CommandInfo.FileActionsReqT single_actionreq = new CommandInfo.FileActionsReqT();
					single_actionreq.destFolder = actionreq.destFolder;
				
					foreach(string fileName in actionreq.fileNames){
						
						single_actionreq.fileName = fileName;
					
						int status = DoFileOrFolderActions(command.nCommandId, command.nSeqNo, single_actionreq);
						
						if(status != (int)FileExpErrors.ERR_SUCCESS){
							SendReturnStatus(command.nCommandId, command.nSeqNo, status, single_actionreq.fileName);
							return;
						}
					}
				
					SendReturnStatus(command.nCommandId, command.nSeqNo, 0, "");

				}
				catch(Exception){
					// An exception while applying the list is answered with ERR_PATH_INVALID and
					// no file name.
					SendReturnStatus(command.nCommandId, command.nSeqNo, (int)FileExpErrors.ERR_PATH_INVALID, "");
				}
				
			}catch(Exception){
			}
			
		}
		//-----------------------------------------------------
		public void PrintThreadHandler(object parameter){
			// Unpacks the thread parameter; any exception is swallowed, so a failed print start
			// that escapes PrintFile sends no reply.
			try{
				PrintThreadParams thread_params = (PrintThreadParams) parameter;
				
				PrintFile(thread_params.wysebChannel, thread_params.seqNo, thread_params.fileName, thread_params.printerName);
			}catch{
				;
			}
		}
		//-----------------------------------------
		public int HandleFileShare (int seqno, string filename) {
			
			// Issues a fresh random GUID as an access key for one file inside the configured
			// folders; this check applies whatever the application type. The key is granted only
			// the file-info, raw-info and raw-data commands on that file. Every failure replies
			// with an empty key and a negative status.
			CommandInfo.FileShareResT response = new CommandInfo.FileShareResT();
			
			if(IsFolderConfigured(filename) == false){
				response.key = "";
				response.status = (int)FileExpErrors.ERR_ACCESS_DENIED;
				SendFileShareResponse(seqno, ref response);
				return -1;
			}
			
			Guid shareKey = Guid.NewGuid ();
			try{
				List<int> commands = new List<int> ();
                commands.Add ((int) CommandInfo.CmdBase.CLIENT_GETFILEINFO);
                commands.Add ((int) CommandInfo.CmdBase.CLIENT_GETRAWFILEDATA);
                commands.Add ((int) CommandInfo.CmdBase.CLIENT_GETRAWFILEINFO);
				if (wysebAccessList.AddAccess (shareKey.ToString (), filename, ref commands) != (int)FileExpErrors.ERR_SUCCESS) {
					response.key = "";
					response.status = (int)FileExpErrors.ERR_ACCESS_DENIED;
					SendFileShareResponse(seqno, ref response);
					return -1;
				}
			}catch{
				response.key = "";
				response.status = (int)FileExpErrors.ERR_UNKNOWN_ERROR;
				SendFileShareResponse(seqno, ref response);
				return -1;
			}

			response.key = shareKey.ToString();
			response.status = (int)FileExpErrors.ERR_SUCCESS;
			
			SendFileShareResponse(seqno, ref response);
			return 0;
		}
		//---------------------------------------------
		public void SendFileShareResponse (int seqno, ref CommandInfo.FileShareResT response)
		{
			// The reply goes out as UTF-8 JSON under CLIENT_FILESHARE.
			string json_data = JsonMapper.ToJson(response);
			byte[] sendData = System.Text.Encoding.UTF8.GetBytes(json_data);
			
			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = seqno;
			commandt.nDataSize = sendData.Length;
			commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_FILESHARE;

			wysebChannel.SendVirtualChannelCommand (ref commandt, sendData, -1);
		}
		//---------------------------------------------
		public void SendFileInformation (int seqno, string path, int skipmd5)
		{
			// Sends size, type, modification time and, on request, an MD5 hash. Every failure,
			// including the access check below, ends in the catch and sends a header with no
			// payload, the same reply as an empty path.
			try{
				System.IO.FileSystemInfo fileinfo = null;
				
				string actualpath = path;
				
				if(Utility.IsStringEmpty(actualpath)){
					CommandInfo.CommandT emptycommandt = new CommandInfo.CommandT ();
					emptycommandt.nSeqNo = seqno;
					emptycommandt.nDataSize = 0;
					emptycommandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_GETFILEINFO;
					wysebChannel.SendVirtualChannelCommand (ref emptycommandt, null, -1);
					return;
				}
				
				if(FileHelper.IsShortcutFile(path)){
					actualpath = FileHelper.GetShortcutTarget(path);
				}
				
				// Outside the configured folders, or another file than a share key's: the empty reply of the catch
				if(!IsActionPathAllowed(actualpath) || (!Utility.IsStringEmpty(accessKey) && !wysebAccessList.IsFileAccessAllowed(accessKey, actualpath))){
					throw new UnauthorizedAccessException(actualpath);
				}
				
				CommandInfo.GetFileInfoResT response = new CommandInfo.GetFileInfoResT();
				response.fileName = actualpath;
				
				// Folders report an empty size; files report their byte length as a decimal
				// string.
				if (Utility.IsFileOrDirectory (actualpath) == CommandInfo.FileType.FOLDER) {
					response.fileType = (int)CommandInfo.FileType.FOLDER;
					fileinfo = new System.IO.DirectoryInfo(actualpath);
					response.size = "";
				}
				else {
					response.fileType = (int)FileHelper.GetExtendedFileType(actualpath);
					fileinfo = new System.IO.FileInfo(actualpath);
					response.size = ((System.IO.FileInfo)fileinfo).Length.ToString();
					
					// skipmd5 <= 0 means the hash is wanted; GetMD5HashFromFile reads the whole
					// file and gives "" on error.
					if(skipmd5 <= 0){
						Utility.LogMessage("Calculating MD5 for file: " + actualpath);
					
						response.md5Hash = GetMD5HashFromFile(actualpath);
					
						Utility.LogMessage("Calculating MD5 completed: " + response.md5Hash);
					}
				}
				
				iconHelper.GetFileIconIndex(actualpath);
				// The last write time goes out as elapsed seconds, as computed by
				// Utility.SecondsElapsed.
				response.modifiedDate = Utility.SecondsElapsed(fileinfo.LastWriteTime);
				
				string json_data = JsonMapper.ToJson(response);
				byte[] sendData = System.Text.Encoding.UTF8.GetBytes(json_data);
				
				CommandInfo.CommandT commandt = new CommandInfo.CommandT ();
				commandt.nSeqNo = seqno;
				commandt.nDataSize = sendData.Length;
				commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_GETFILEINFO;
				wysebChannel.SendVirtualChannelCommand (ref commandt, sendData, -1);
			}
			catch(Exception ex){
				
				Utility.LogMessage("SendFileInformation Exception: " + ex.Message);
				
				CommandInfo.CommandT commandt = new CommandInfo.CommandT ();
				commandt.nSeqNo = seqno;
				commandt.nDataSize = 0;
				commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_GETFILEINFO;
				wysebChannel.SendVirtualChannelCommand (ref commandt, null, -1);
				return;
			}
		}
		//-----------------------------------------
		private void HttpGetProgressChanged (object sender, DownloadProgressChangedEventArgs e)
		{
			// Throttles progress: the first event is always sent, then only a percent more than 10
			// above the last one sent. Example: after 5 is sent, 15 is skipped and 16 is sent.
			try{
				WPCWebThreadParams thread_params = (WPCWebThreadParams)e.UserState;
				
				int percent = e.ProgressPercentage;
				
				if(thread_params.last_percent == -1 || (thread_params.last_percent + 10) < percent){
					SendProgressStatus(percent, thread_params.transId, thread_params.seqNo);
					thread_params.last_percent = percent;
				}
			}catch(Exception ex){
				Utility.LogMessage("HttpGetProgressChanged: " + ex.Message);
			}
		}
		//---------------------------------------------
		private void HttpGetFileCompleted (object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			((WebClient)sender).Dispose(); // the transfer is over
			try{
				// A cancelled or failed download reports -1; a finished one reports 0, both as
				// CLIENT_HTTPGETFILE.
				WPCWebThreadParams thread_params = (WPCWebThreadParams)e.UserState;
				
				if(e.Cancelled || e.Error != null){
					string result = "";
					
					if(e.Error != null){
						result = e.Error.Message;
					}
					
					SendHttpGetStatus(-1, thread_params.transId, thread_params.seqNo);
				}
				else{
					SendHttpGetStatus(0, thread_params.transId, thread_params.seqNo);
				}
				
			}catch(Exception ex){
				Utility.LogMessage("HttpGetFileCompleted: " + ex.Message);
			}
			
		}
		//-------------------------------------------
		private void SendProgressStatus (int percent, string transid, int seqno)
		{
			try{
				// Progress goes to the client as CLIENT_PROGRESS JSON with transId and percent.
				CommandInfo.FileProgressResponseT response = new CommandInfo.FileProgressResponseT();
				
				response.transId = transid;
				response.progress = percent;
				
				string json_data = JsonMapper.ToJson(response);
				
				byte[] sendData = System.Text.Encoding.UTF8.GetBytes(json_data);
			
				CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

				commandt.nSeqNo = seqno;
				commandt.nDataSize = sendData.Length;
				commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_PROGRESS;

				wysebChannel.SendVirtualChannelCommand(ref commandt, sendData, -1);
				
			}catch(Exception ex){
				Utility.LogMessage("SendProgressStatus: " + ex.Message);
			}
		}
		//---------------------------------------------
		private void PostFileCompleted (object sender, UploadFileCompletedEventArgs e)
		{
			((WebClient)sender).Dispose(); // the transfer is over
			WPCWebThreadParams thread_params = (WPCWebThreadParams) e.UserState;
			
			try{
				// Reading e.Result on a failed or cancelled upload throws, so that case ends in
				// the catch, which still reports -1.
				String response = System.Text.Encoding.UTF8.GetString(e.Result);
				
				if(e.Cancelled || e.Error != null){
					SendPostStatus(-1, response, thread_params.transId, thread_params.seqNo);
				}
				else{
					SendPostStatus(0, "Success", thread_params.transId, thread_params.seqNo);
				}
				
			}catch(Exception ex){
				Utility.LogMessage("PostFileCompleted: " + ex.Message);
				
				SendPostStatus(-1, "", thread_params.transId, thread_params.seqNo);
				return;
			}
			
		}
		//-------------------------------------------
		object postprogress_lock = new object();
		
		private void PostFileProgressChanged (object sender, UploadProgressChangedEventArgs e)
		{
			try{
				lock(postprogress_lock){
					
					WPCWebThreadParams thread_params = (WPCWebThreadParams)e.UserState;
				
					int percent = e.ProgressPercentage;
					
					// The same throttle as downloads: the first event, then only gains of more
					// than 10 points over the last percent sent.
					if(thread_params.last_percent == -1 || (thread_params.last_percent + 10) < percent){
						Utility.LogMessage("PostFileProgressChanged: progress = " + percent + " seqno = " + thread_params.seqNo);
						SendProgressStatus(percent, thread_params.transId, thread_params.seqNo);
						thread_params.last_percent = percent;
					}
				}
			}catch(Exception ex){
				Utility.LogMessage("PostFileProgressChanged: " + ex.Message);
			}
		}
		//---------------------------------------------
		private void SendHttpGetStatus (int status, string transid, int seqno)
		{
			try{
				// The HTTP download result goes out as JSON status and transId under
				// CLIENT_HTTPGETFILE.
				CommandInfo.FilePostGetResponseT response = new CommandInfo.FilePostGetResponseT();
				
				response.status = status;
				response.transId = transid;
				
				string json_data = JsonMapper.ToJson(response);
				
				byte[] sendData = System.Text.Encoding.UTF8.GetBytes(json_data);
			
				CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

				commandt.nSeqNo = seqno;
				commandt.nDataSize = sendData.Length;
				commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_HTTPGETFILE;

				wysebChannel.SendVirtualChannelCommand(ref commandt, sendData, -1);
				
			}catch(Exception ex){
				Utility.LogMessage("SendHttpGetStatus: " + ex.Message);
			}
		}
		//---------------------------------------------
		private void SendPostStatus (int status, string result, string transid, int seqno)
		{
			try{
				// The HTTP upload result goes out as JSON status and transId under
				// CLIENT_HTTPPOSTFILE.
				CommandInfo.FilePostGetResponseT response = new CommandInfo.FilePostGetResponseT();
				
				response.status = status;
				response.transId = transid;
				
				string json_data = JsonMapper.ToJson(response);
				
				byte[] sendData = System.Text.Encoding.UTF8.GetBytes(json_data);
			
				CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

				commandt.nSeqNo = seqno;
				commandt.nDataSize = sendData.Length;
				commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_HTTPPOSTFILE;

				wysebChannel.SendVirtualChannelCommand(ref commandt, sendData, -1);
				
			}catch(Exception ex){
				Utility.LogMessage("SendPostStatus: " + ex.Message);
			}
		}
		//------------------------------------------
		public int DoFileOrFolderActions (int commandid, int seqno, CommandInfo.FileActionsReqT request) {

			// Performs one file or folder action and returns a FileExpErrors code; it sends
			// nothing itself. DirectoryNotFoundException maps to ERR_PATH_INVALID,
			// UnauthorizedAccessException and other IOExceptions, including a missing file, map to
			// ERR_ACCESS_DENIED, and anything else maps to ERR_UNKNOWN_ERROR.
			try{
			
				// File.Exists is false for folders and for missing paths, so both take the
				// directory branch below.
				bool isFile = File.Exists(request.fileName);
				string srcpath = request.fileName;
				string destFolder = request.destFolder;
				
				if(commandid == (int)CommandInfo.CmdBase.CLIENT_MOVEFILE ||
				   commandid == (int)CommandInfo.CmdBase.CLIENT_DELETEFILE ||
				   commandid == (int)CommandInfo.CmdBase.CLIENT_COPYFILE ||
				   commandid == (int)CommandInfo.CmdBase.CLIENT_RENAMEFILE){
					
					// Move, delete, copy and rename check the source path and, where there is one,
					// the target path against IsActionPathAllowed before touching anything.
					if(!IsActionPathAllowed(srcpath)){
						return (int)FileExpErrors.ERR_ACCESS_DENIED;
					}
					
					string targetpath = null;
					if(commandid == (int)CommandInfo.CmdBase.CLIENT_MOVEFILE || commandid == (int)CommandInfo.CmdBase.CLIENT_COPYFILE){
						// Move and copy keep the file name: source "C:\a\x.txt" with destination
						// "D:\b" targets "D:\b\x.txt".
						targetpath = Path.Combine(destFolder, Path.GetFileName(srcpath));
					}
					else if(commandid == (int)CommandInfo.CmdBase.CLIENT_RENAMEFILE){
						// Rename stays in the source's folder: "C:\a\x.txt" with new name "y.txt"
						// targets "C:\a\y.txt".
						targetpath = Path.Combine(Path.GetDirectoryName(srcpath), destFolder);
					}
					
					if(targetpath != null && !IsActionPathAllowed(targetpath)){
						return (int)FileExpErrors.ERR_ACCESS_DENIED;
					}
				}
				
				if(isFile){
					
					if(commandid == (int)CommandInfo.CmdBase.CLIENT_MOVEFILE){
						string dstpath = Path.Combine(destFolder, Path.GetFileName(srcpath));
						File.Move(srcpath, dstpath);
					}
					
					if(commandid == (int)CommandInfo.CmdBase.CLIENT_DELETEFILE){
						File.Delete(srcpath);
					}
				
					if(commandid == (int)CommandInfo.CmdBase.CLIENT_RENAMEFILE){
						
					    string srcdir = Path.GetDirectoryName(srcpath);
						string renamedpath = Path.Combine(srcdir, destFolder);
						
						File.Move(srcpath, renamedpath);
						
					}
					
					if(commandid == (int)CommandInfo.CmdBase.CLIENT_COPYFILE){
				
						string copypath = Path.Combine(destFolder, Path.GetFileName(srcpath));
						
						// An existing target gets a duplicate name first, so File.Copy, which does
						// not overwrite here, still succeeds.
						if(File.Exists(copypath)){
							copypath = Utility.GetDuplicateFilename(copypath);
						}
						
						File.Copy(srcpath, copypath);
					}
				}
				else{
					if(commandid == (int)CommandInfo.CmdBase.CLIENT_MOVEFILE){
						string dstpath = Path.Combine(destFolder, Path.GetFileName(srcpath));
						Directory.Move(srcpath, dstpath);
					}
					
					if(commandid == (int)CommandInfo.CmdBase.CLIENT_RENAMEFILE){
					    string srcdir = Path.GetDirectoryName(srcpath);
						string renamedpath = Path.Combine(srcdir, destFolder);
						Directory.Move(srcpath, renamedpath);
					}
					
					if(commandid == (int)CommandInfo.CmdBase.CLIENT_DELETEFILE){
						// Deletes the folder together with everything below it.
						Directory.Delete(srcpath, true);
					}
					
					if(commandid == (int)CommandInfo.CmdBase.CLIENT_COPYFILE){
						
						string copypath = Path.Combine(destFolder, Path.GetFileName(srcpath));
						// An existing target folder is not merged into; the copy goes to a
						// duplicate folder name.
						if(Directory.Exists(copypath)){
							copypath = Utility.GetDuplicateDirectoryname(copypath);
						}
						
						CopyPasteFolder(srcpath, copypath);
						
					}
					
					// Directory creation is not in the list checked above; it is limited to
					// configured folders here whatever the application type, and an existing
					// folder is answered with ERR_PATH_INVALID.
					if(commandid == (int)CommandInfo.CmdBase.CLIENT_CREATEDIRECTORY){
						string fullpath = Path.GetFullPath(srcpath);
						
						if(!IsFolderConfigured(fullpath)){
							return (int)FileExpErrors.ERR_ACCESS_DENIED;
						}
						
						if(Directory.Exists (fullpath)){
							return (int)FileExpErrors.ERR_PATH_INVALID;
						}
						Directory.CreateDirectory(srcpath);
					}
				}

				return (int)FileExpErrors.ERR_SUCCESS;
			}
			catch(DirectoryNotFoundException){
				return (int)FileExpErrors.ERR_PATH_INVALID;
			}
			catch(UnauthorizedAccessException){
				return (int)FileExpErrors.ERR_ACCESS_DENIED;
			}
			catch(System.IO.IOException){
				return (int)FileExpErrors.ERR_ACCESS_DENIED;
			}
			catch(Exception){
				return (int)FileExpErrors.ERR_UNKNOWN_ERROR;
			}
		}
		//------------------------------------
		private bool IsActionPathAllowed(string path)
		{
			// Only a service is limited to configured folders; an application may act on any path.
			// GetFullPath resolves relative parts and ".." before the prefix test.
			if(applicationType != CommandInfo.AppType.APPTYPE_SERVICE){
				return true;
			}
			return IsFolderConfigured(Path.GetFullPath(path));
		}
		//------------------------------------
		public void CopyPasteFolder(string srcfolder, string targetfolder)
		{
			// Copies a folder tree recursively. Files overwrite same-named files in the target,
			// and per-file failures are skipped. An exception from listing the subfolders is
			// outside the try and reaches the caller.
			string fileName = "";
			string dest = "";
			
			try{
				if(!Directory.Exists(targetfolder)){
					Directory.CreateDirectory(targetfolder);
				}
				
				string[] files = Directory.GetFiles(srcfolder);
				foreach(string file in files){
					fileName = Path.GetFileName(file);
					dest = Path.Combine(targetfolder, fileName);
					
					try{
						File.Copy(file, dest, true);
					}catch(Exception){
					}
				}
			}catch(Exception){
			}
			
			string[] dirs = Directory.GetDirectories(srcfolder);
			foreach(string dir in dirs){
				string dirName = Path.GetFileName(dir);
				dest = Path.Combine(targetfolder, dirName);
				CopyPasteFolder(dir, dest);
			}
		}
		//------------------------------------
		public void SendReturnStatus (int commandid, int seqno, int status, string filefailed)
		{
			// Replies under the request's own command id; fileFailed names the file that stopped a
			// multi-file action, and error is always empty.
			CommandInfo.FileActionsResponseT response = new CommandInfo.FileActionsResponseT();

			response.error = "";
			response.fileFailed = filefailed;
			response.status = status;

			string json_data = JsonMapper.ToJson(response);
			
			byte[] sendData = System.Text.Encoding.UTF8.GetBytes(json_data);
			
			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = seqno;
			commandt.nDataSize = sendData.Length;
			commandt.nCommandId = commandid;
			
			wysebChannel.SendVirtualChannelCommand(ref commandt, sendData, -1);
		}
		//------------------------------------
		public void ProcessFileExplorerRawDataCommands (CommandInfo.CommandT command, IntPtr data_ptr) {
			// With an access key set, a command the key is not granted is logged and dropped
			// without a reply, before any command, echo included, is looked at.
			if (!Utility.IsStringEmpty (accessKey)) {
				if (!wysebAccessList.IsCommandSupported (accessKey, command.nCommandId)) {
					Utility.LogMessage ("Virtual channel does not have access to command = " + command.nCommandId);
					return;
				}
			}
			
			switch (command.nCommandId) {
				case (int)CommandInfo.CmdBase.CLIENT_ECHODATA: {

					// Echo: the payload is copied out of unmanaged memory and sent back unchanged.
					byte[] data = new byte[command.nDataSize];
					Marshal.Copy (data_ptr, data, 0, command.nDataSize);

					CommandInfo.CommandT commandt = new CommandInfo.CommandT ();
					commandt.nSeqNo = command.nSeqNo;
					commandt.nDataSize = data.Length;
					commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_ECHODATA;

					wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
					break;				
				}

				case (int)CommandInfo.CmdBase.CLIENT_GETBASEFOLDERLIST: {
				
					CommandInfo.FileExplorerReqT infoReq = new CommandInfo.FileExplorerReqT();

					infoReq.fileType = (int)CommandInfo.FileType.ALLFILES;
					infoReq.entries = MAX_CHUNK_VAL;
					
					if (command.nDataSize > 0) {
						
						byte[] request = new byte[command.nDataSize];
						Marshal.Copy (data_ptr, request, 0, command.nDataSize);
							
						// Layout: int32 file type at offset 0, int32 name length at 4, UTF-8 name
						// from 8. Example: a MOREDATA request for "C:\x\20" has length 7 and is 15
						// bytes long. BitConverter reads in the machine's byte order.
						infoReq.fileType = BitConverter.ToInt32(request, 0);
						if(infoReq.fileType != (int)CommandInfo.FileType.MOREDATA){
							infoReq.fileType = (int)CommandInfo.FileType.ALLFILES;
						}
						
						infoReq.entries = MAX_CHUNK_VAL;
						infoReq.fileNameLen = BitConverter.ToInt32(request, 4);
						
						if(infoReq.fileNameLen == 0){
							infoReq.fileName = null;
						}else{
							infoReq.fileName = System.Text.Encoding.UTF8.GetString(request, 8, infoReq.fileNameLen);
						}
					}

					EnumerateFileExplorer (command.nSeqNo, true, infoReq);
					break;				
				}

				case (int)CommandInfo.CmdBase.CLIENT_GETICONDATA: {

					// The payload is a bare 4-byte icon index.
					int iconIndex = (int)Marshal.PtrToStructure (data_ptr, typeof(int));
					SendIconInformation (command.nSeqNo, command.nCommandId, iconIndex, DEF_ICON_WIDTH, DEF_ICON_HEIGHT);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_SEARCHFILE: {
					
					CommandInfo.SearchReqT search_req = new CommandInfo.SearchReqT();
					if (command.nDataSize > 0) {
						int offset = 0;
						
						byte[] request = new byte[command.nDataSize];
						Marshal.Copy (data_ptr, request, 0, command.nDataSize);
						
						// Layout: three int32 values, file type then search-text length then
						// folder length, followed by the two UTF-8 strings back to back. Example:
						// "cat" in "C:\" is 12 + 3 + 3 = 18 bytes. An empty payload gets no reply.
						search_req.fileType = BitConverter.ToInt32(request, offset);
						offset += sizeof(int);
						int searchStringLen = BitConverter.ToInt32(request, offset);
						offset += sizeof(int);
						int folderNameLen = BitConverter.ToInt32(request, offset);
						offset += sizeof(int);
						search_req.searchString = System.Text.Encoding.UTF8.GetString(request, offset, searchStringLen);
						offset += searchStringLen;
						search_req.folderName = System.Text.Encoding.UTF8.GetString(request, offset, folderNameLen);
						offset += folderNameLen;
						
						search_req.sequenceNumber = command.nSeqNo;
						search_req.moreTagNeeded = true;
						search_req.offset = 0;
						search_req.entries = MAX_CHUNK_VAL;
						
						ProcessSearchRequest(search_req);
					}
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_STOPSEARCH: {
					if(searchThread != null){
						DestroySearchThread();
					}
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_GETALLPROGRAMS: {
					
					CommandInfo.FileExplorerReqT infoReq = new CommandInfo.FileExplorerReqT();
					
					if (command.nDataSize > 0) {
						
						byte[] request = new byte[command.nDataSize];
						Marshal.Copy (data_ptr, request, 0, command.nDataSize);
						
						// Same type, length and name layout as the base folder request.
						infoReq.fileType = BitConverter.ToInt32(request, 0);
						
						infoReq.fileNameLen = BitConverter.ToInt32(request, 4);
						infoReq.fileName = System.Text.Encoding.UTF8.GetString(request, 8, infoReq.fileNameLen);
					}
					
					GetAllPrograms (command.nSeqNo, infoReq);
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_SHOWACTIVEWINDOW: {
					GetActiveVisibleWindows (command.nSeqNo);
					break;
				}
				
				case (int)CommandInfo.CmdBase.CLIENT_LAUNCHAPP: {
					
					// A null data pointer is logged and dropped before anything is read from it.
					if(data_ptr == IntPtr.Zero){
						Utility.LogMessage(" Recevied CLIENT_LAUNCHAPP with NULL parameter; cmdnDataSize = " + command.nDataSize);
						return;
					}
					
					try{
						if(command.nDataSize > 0){
							
							byte[] request = new byte[command.nDataSize];
							Marshal.Copy (data_ptr, request, 0, command.nDataSize);
						
							string appname = System.Text.Encoding.UTF8.GetString(request);
							LaunchApplication(appname);
						}
					}catch(Exception ex){
						Utility.LogMessage("TalnerelBrowser: Exception#20020" + ex.Source + ex.Message);
					}
					break;
	            }
				
				case (int)CommandInfo.CmdBase.CLIENT_SHOWWINDOW: {
					
					if(data_ptr == IntPtr.Zero){
						Utility.LogMessage(" Recevied CLIENT_SHOWWINDOW with NULL parameter; cmdnDataSize = " + command.nDataSize);
						return;
					}
					
					try{
						// The payload is a bare 4-byte window id.
						int window_id = (int)Marshal.PtrToStructure (data_ptr, typeof(int));
						ShowActiveWindow(command.nSeqNo, window_id);
					}catch(Exception ex){
						Utility.LogMessage("TalnerelBrowser: Exception#20021" + ex.Source + ex.Message);
					}
					
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_GETMRUAPPLICATION: {
					GetMRUApplication(command.nSeqNo);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_GETRAWFILEINFO: {

					// The payload is UTF-8 JSON for GetFileInformation.
					byte[] request_data = new byte[command.nDataSize];
					Marshal.Copy (data_ptr, request_data, 0, command.nDataSize);
					string request_json = System.Text.Encoding.UTF8.GetString(request_data);

					GetFileInformation (command.nSeqNo, request_json);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_GETRAWFILEDATA: {

					byte[] request_data = new byte[command.nDataSize];
					Marshal.Copy (data_ptr, request_data, 0, command.nDataSize);
					string request_json = System.Text.Encoding.UTF8.GetString(request_data);
					
					// Raw chunk requests are queued for the download worker rather than served
					// here, so the channel thread stays free to take further commands, such as a
					// cancel, while chunks are read and sent.
					object param = new WPCThreadPoolParams{

						wysebChannel = wysebChannel,
						seqNo = command.nSeqNo,
						jsonRequest = request_json
						
					};
					
					lock(filedownloadSyncObj){
						fileDownloadRequest.Enqueue (param);
					}
					
					downloadEvent.Set();

					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_GETPRINTERS: {
					
					Utility.LogMessage("Received CLIENT_GETPRINTERS command");

					EnumerateInstalledPrinters (command.nSeqNo);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_GETTSPOLICY: {
					
					Utility.LogMessage("Received CLIENT_GETTSPOLICY command");
					
					// Policy values need no payload, so the command is forwarded with null JSON.
					ProcessFileExplorerJsonCommands (command, null);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_UPLOADINIT: {
					
					Utility.LogMessage("Received CLIENT_UPLOADINIT command");
					
					// UTF-8 JSON upload header, handled at once so the transfer record exists
					// before its chunks are queued.
					byte[] request_data = new byte[command.nDataSize];
					Marshal.Copy (data_ptr, request_data, 0, command.nDataSize);
					string request_json = System.Text.Encoding.UTF8.GetString(request_data);
					
					ProcessClientUploadInitRequest (wysebChannel, command.nSeqNo, request_json);
					break;
				}
				case (int)CommandInfo.CmdBase.CLIENT_UPLOAD: {
					
					Utility.LogMessage("Received CLIENT_UPLOAD command");
					
					WPCUploadParams param = new WPCUploadParams ();
						
					// The binary chunk is copied out of unmanaged memory before queuing, because
					// data_ptr may not stay valid after this call returns.
					param.request = new byte[command.nDataSize];
					Marshal.Copy (data_ptr, param.request, 0, command.nDataSize);
					param.wysebChannel = wysebChannel;
					param.seqNo = command.nSeqNo;
					
					lock(fileuploadSyncObj){
						fileUploadRequest.Enqueue (param);
					}
					uploadEvent.Set();

					break;
				}
				default: {
				
						try{
					
					// Every other id is treated as UTF-8 JSON and routed to the JSON handler; any
					// exception is swallowed, so a malformed request gets no reply.
					byte[] request = new byte[command.nDataSize];
					Marshal.Copy (data_ptr, request, 0, command.nDataSize);
					string json_data = Encoding.UTF8.GetString(request);
					
					ProcessFileExplorerJsonCommands(command, json_data);
						}
						catch(Exception){
					}
					break;
				}
			}
		}
		//-----------------------------------------------------
		public void UploadFileThreadHandler(object parameter){

			// Upload worker. It reads both policy flags once at start, then loops: when the queue
			// is empty it waits up to 5 seconds for a signal, then takes one chunk under the lock
			// and writes it outside the lock so new chunks can be queued meanwhile. A timeout or a
			// stop finds the queue empty and goes back to the loop test.
			try{

				isDriveMapped = WMIHelper.IsDriveMappingEnabled() ? 1 : 0;
				isPrintRedirEnabled = WMIHelper.IsPrinterRedirectionEnabled() ? 1 : 0;
				
				while(bRunUploadThread){
				
					int size = 0;
					lock(fileuploadSyncObj){
						size = fileUploadRequest.Count;
					}
					if(size <= 0){
						uploadEvent.WaitOne(5000, false);
					}
					
					WPCUploadParams param = null;
					lock (fileuploadSyncObj){
						if(fileUploadRequest.Count <= 0){
							continue;
						}
						param = (WPCUploadParams)fileUploadRequest.Dequeue ();
					}
					try{
						ProcessClientUploadDataReq (param.seqNo, param.request);
					}
					catch(NullReferenceException){
					}
				}
				
			}catch(Exception ex){
				Utility.HandleException(ex);
			}
		}
		//-----------------------------------------------------
		public void DownloadFileThreadHandler(object parameter){
			
			// Download worker with the same wait-and-dequeue loop. A non-zero result from
			// GetFileData, whether a read failure or a failed send, discards every request still
			// queued.
			try{
				
				isDriveMapped = WMIHelper.IsDriveMappingEnabled() ? 1 : 0;
				isPrintRedirEnabled = WMIHelper.IsPrinterRedirectionEnabled() ? 1 : 0;
				
				while(bRunDownloadThread){
				
					int size = 0;
					lock(filedownloadSyncObj){
						size = fileDownloadRequest.Count;
					}
					if(size <= 0){
						downloadEvent.WaitOne(5000, false);
					}
					
					WPCThreadPoolParams param = null;
					lock (filedownloadSyncObj){
						if(fileDownloadRequest.Count <= 0){
							continue;
						}
						param = (WPCThreadPoolParams)fileDownloadRequest.Dequeue ();
					}
					try{
						if(GetFileData (param.wysebChannel, param.seqNo, param.jsonRequest) != 0){
							lock (filedownloadSyncObj){
								fileDownloadRequest.Clear();
							}
						}
					}
					catch(NullReferenceException){
					}
				}
				
			}catch(Exception ex){
				Utility.HandleException(ex);
			}
			
		}
		//-----------------------------------
		private int ProcessSearchRequest(CommandInfo.SearchReqT request)
		{
			// A request that is not a "more" page and starts at offset 0 is a new search: the
			// sequence number is bumped, the old search stopped and a new helper built. Other
			// requests page through the existing helper, so one must already exist.
			if(request.fileType != (int)CommandInfo.FileType.MOREDATA && request.offset == 0){
				g_CurrentSearchSeq++;
				DestroySearchThread();

				Utility.LogMessage(string.Format("Search request. {0}, {1}, {2}", request.sequenceNumber, request.searchString, request.folderName));
				winSearchHelper = new WindowsSearchHelper(request, wysebChannel, ref iconHelper, g_CurrentSearchSeq, applicationType);
			}else{
				Utility.LogMessage(string.Format("Search request(MORE_DATA). {0}, {1}, {2}", request.sequenceNumber, request.searchString, request.folderName));
			}
			
			winSearchHelper.SendSearchResultToClient(request);
			return 0;
		}
		//----------------------------
		public void KillThread(Thread thread)
		{
			// Aborts a live thread and joins it, so the caller returns only once the thread has
			// ended; failures are ignored.
			try{
				if(thread != null && thread.IsAlive){
					thread.Abort();
					thread.Join();
					thread = null;
				}
			}catch(Exception){
			}
		}
		//---------------------------------
		private bool EvalWindow(IntPtr hWnd, int lParam)
		{
			// EnumWindows callback, run once per top-level window; returning true continues the
			// enumeration. Invisible and untitled windows and two shell windows, matched by title,
			// are skipped.
			if (!User32api.IsWindowVisible (hWnd)) {
				return true;
			}

			// The title is read into a 256-character buffer, so longer titles arrive cut short.
			StringBuilder windowtitle = new StringBuilder (256);
			User32api.GetWindowText (hWnd, windowtitle, 256);
			if (windowtitle.Length == 0) {
				return true;
			}
			
			//ignore start menu & program manager
			if(windowtitle.ToString().Equals("Start") || windowtitle.ToString().Equals("Program Manager")){
				return true;
			}
			
			CommandInfo.ActiveWindowT active_window = new CommandInfo.ActiveWindowT ();

			active_window.WindowTitle = windowtitle.ToString();
			active_window.nWindowId = (int)hWnd;

			UInt32 active_process_id = 0;
			User32api.GetWindowThreadProcessId(hWnd, out active_process_id);
			
			string filename = "";
			
			// Finds the owning process by scanning all processes for the id. Reading MainModule
			// can throw for processes this account cannot inspect; then the path is guessed as the
			// system directory plus the process name plus ".exe".
			Process[] entries = Process.GetProcesses();
			
			foreach(Process entry in entries){
				if(entry.Id == active_process_id){
					try{
						filename = entry.MainModule.FileName;
					}
					catch(Exception){
						filename = System.Environment.SystemDirectory + "\\" + entry.ProcessName + ".exe";
					}
					break;
				}
			}
			
			// The icon comes from the executable's path; if lookup fails the index stays 0.
			active_window.nIconIndex = 0;
			try{
				active_window.nIconIndex = GetFileIconIndex(filename, CommandInfo.FileType.FOLDER);
			}
			catch(Exception){
			}
			
			// Add throws on a repeated key; the table was cleared before this enumeration began.
			activeWindowHashTable.Add(active_window.nWindowId, active_window);
			
			AddNodeToActiveWindowJson(active_window);
			return true;
		}
		//-----------------------------------
		public void GetTSPolicyValues(int nSeqNo){
			// Reports the stored policy flags without querying WMI again.
			try{
				
				CommandInfo.TSPolicyValues policy = new CommandInfo.TSPolicyValues();
				policy.drivemapenabled = isDriveMapped;
				policy.printingenabled = isPrintRedirEnabled;
				
				string json_data = JsonMapper.ToJson(policy);
				
				byte[] bytedata = System.Text.Encoding.UTF8.GetBytes(json_data);
				
				CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

				commandt.nSeqNo = nSeqNo;
				commandt.nDataSize = bytedata.Length;
				commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_GETTSPOLICY;

				wysebChannel.SendVirtualChannelCommand (ref commandt, bytedata, -1);
				
			}catch(Exception ex){
				Utility.LogMessage("GetTSPolicyValues: " + ex.Message);
			}
		}
		//------------------------------------
		public int GetActiveVisibleWindows (int nSeqNo) {

			// Order matters: clear the table, open the JSON array, let EvalWindow add one object
			// per window, then close and send. EnumWindows is synchronous, so the delegate lives
			// long enough.
			activeWindowHashTable.Clear ();
			InitializeActiveWindowJson ();

			User32api.EnumWindowsProc ewp = new User32api.EnumWindowsProc (EvalWindow);
			User32api.EnumWindows (ewp, 0);

			FinalizeActiveWindowJson (nSeqNo);
			return 0;
		}
		//------------------------------------
		public bool IsHiddenFile (FileAttributes fileAttributes) {

			try{
				if ((fileAttributes & FileAttributes.Hidden) == FileAttributes.Hidden) {
					return true;
				}
			}catch(Exception){
			}
			return false;
		}
		//------------------------------------
		public int GetStartOffsetFromMoreTag (string tag) {
			// Empty or null gives offset 0; otherwise int.Parse throws on anything that is not a
			// number.
			if (tag == null || tag.Length == 0) {
				return 0;
			}
			return int.Parse (tag);
		}
		//------------------------------------
		public int GetFileIconIndex (string path, CommandInfo.FileType filetype) {

			return iconHelper.GetFileIconIndex(path);
			
		}
		//------------------------------------
		public int SendIconInformation (int nSeqNo, int commandid, int nIconIndex, int width, int height) {
			// Reply layout: int32 icon id, int32 byte count, then the icon bytes; for example a
			// 1000-byte icon gives a 1008-byte payload. With no icon data the size stays 0 and a
			// header-only reply is sent. An exception returns -1 without sending anything.
			try{
				
				Utility.LogMessage("SendIconInformation : " + nIconIndex + ", " + width + ", " + height);
				int size = 0;
				byte[] data = null;
				byte[] byteiconData = null;
				int id = iconHelper.GetIconData(nIconIndex, width, height, out byteiconData);
				if (byteiconData != null) {
					size = sizeof(Int32) + sizeof(Int32) + byteiconData.Length;
					data = new byte[size];
					Array.Clear (data, 0, size);

					byte[] tmpdata = new byte[0];
					tmpdata = BitConverter.GetBytes (id);
					Array.Copy (tmpdata, data, tmpdata.Length);
					int offset = tmpdata.Length;

					tmpdata = BitConverter.GetBytes (byteiconData.Length);
					Array.Copy (tmpdata, 0, data, offset, tmpdata.Length);
					offset += tmpdata.Length;

					Array.Copy (byteiconData, 0, data, offset, byteiconData.Length);
					offset += byteiconData.Length;
				}else{
					Utility.LogMessage("Invalid icon index requested: " + nIconIndex.ToString());
				}
				
				CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

				commandt.nSeqNo = nSeqNo;
				commandt.nDataSize = 0;
				commandt.nDataSize = size;
				commandt.nCommandId = commandid;

				Utility.LogMessage("Sending Icon data with Id =" + nIconIndex.ToString() + "; Length = " + size);
				wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
				
			}catch(Exception){
				return -1;
			}
			return 0;
		}
		//------------------------------------
		public int InitializeActiveWindowJson () {

			// Opens the window array; AddNodeToActiveWindowJson appends objects until
			// FinalizeActiveWindowJson closes and sends it.
			activeJsonString = new StringBuilder ();
			activeJsonWriter = new JsonWriter (activeJsonString);
			activeJsonWriter.WriteArrayStart ();
			return 0;
		}
		//------------------------------------
		public int AddNodeToActiveWindowJson (CommandInfo.ActiveWindowT node) {

			// One window: WI handle, II icon index, WL title length in characters, WT title.
			activeJsonWriter.WriteObjectStart ();
				activeJsonWriter.WritePropertyName ("WI");
				activeJsonWriter.Write (node.nWindowId);

				activeJsonWriter.WritePropertyName ("II");
				activeJsonWriter.Write (node.nIconIndex);

				activeJsonWriter.WritePropertyName ("WL");
				activeJsonWriter.Write (node.WindowTitle.Length);

				activeJsonWriter.WritePropertyName ("WT");
				activeJsonWriter.Write (node.WindowTitle);
			activeJsonWriter.WriteObjectEnd ();

			return 0;
		}
		//------------------------------------
		public int FinalizeActiveWindowJson (int nSeqNo) {

			// Closes the array and sends it under CLIENT_SHOWACTIVEWINDOW.
			activeJsonWriter.WriteArrayEnd ();

			string json_data = activeJsonString.ToString ();
			byte[] data = Encoding.UTF8.GetBytes (json_data);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = nSeqNo;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int) CommandInfo.CmdBase.CLIENT_SHOWACTIVEWINDOW;

			wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
			return 0;
		}
		//------------------------------------
		public int InitializeFileExplorerJson (string basefoldername, string machinename, string modifieddate,
			int totalcount, int chunkcount, int offset, int status) {
			
			// Starts a fresh folder-listing reply; must precede AddNodeToJson on fileJsonWriter
			// and FinalizeExplorerJson.
			fileJsonString = new StringBuilder ();
			fileJsonWriter = new JsonWriter (fileJsonString);

			return InitializeJson (fileJsonWriter, basefoldername, machinename, modifieddate, totalcount, chunkcount, offset, status);
		}
		//------------------------------------
		public int InitializeProgramsJson (string basefoldername, string machinename, string modifieddate,
			int totalcount, int chunkcount, int offset, int status) {
			
			// Starts a fresh program-listing reply; must precede the AddNodeToJson calls on
			// ProgramJsonWriter and FinalizeAllProgramJson.
			ProgramJsonString = new StringBuilder ();
			ProgramJsonWriter = new JsonWriter (ProgramJsonString);

			return InitializeJson (ProgramJsonWriter, basefoldername, machinename, modifieddate, totalcount, chunkcount, offset, status);
		}
		//------------------------------------
		public int InitializeJson (JsonWriter jsonWriter, string basefoldername, string machinename, string modifieddate,
			int totalcount, int chunkcount, int offset, int status) {

			// Every listing is an array whose first element is a header: ST status, EN entries in
			// this reply, TE total entries, OS starting offset, BL and BF base folder length and
			// text, MN machine name, MD modified date. Entry objects follow, and the caller closes
			// the array.
			jsonWriter.WriteArrayStart ();
			jsonWriter.WriteObjectStart ();
				jsonWriter.WritePropertyName ("ST");
				jsonWriter.Write(status);
				jsonWriter.WritePropertyName ("EN");
				jsonWriter.Write(chunkcount);
				jsonWriter.WritePropertyName ("TE");
				jsonWriter.Write(totalcount);
				jsonWriter.WritePropertyName ("OS");
				jsonWriter.Write(offset);
				jsonWriter.WritePropertyName ("BL");
				// basefoldername must not be null; callers pass "" for the root.
				jsonWriter.Write(basefoldername.Length);
				jsonWriter.WritePropertyName ("BF");
				jsonWriter.Write(basefoldername);
				jsonWriter.WritePropertyName ("MN");
				jsonWriter.Write(machinename);
				jsonWriter.WritePropertyName ("MD");
				jsonWriter.Write(modifieddate);
			jsonWriter.WriteObjectEnd ();

			return 0;
		}
		//------------------------------------
		public int AddNodeToJson (JsonWriter jsonWriter, CommandInfo.FileExplorerInfoT node) {

			// One entry: FL name length in characters, FT type, FA attribute, CI category, II
			// icon, FS size, TL and TG tag length and tag, DT date, FN name. FileName and szTag
			// must be non-null because their Length is written.
			jsonWriter.WriteObjectStart ();
				jsonWriter.WritePropertyName ("FL");
				jsonWriter.Write(node.FileName.Length);

				jsonWriter.WritePropertyName ("FT");
				jsonWriter.Write(node.nFileType);

				jsonWriter.WritePropertyName ("FA");
				jsonWriter.Write(node.nAttribute);

				jsonWriter.WritePropertyName ("CI");
				jsonWriter.Write(node.nCategoryId);

				jsonWriter.WritePropertyName ("II");
				jsonWriter.Write(node.nIconIndex);

				jsonWriter.WritePropertyName ("FS");
				jsonWriter.Write(node.nFileSize);

				jsonWriter.WritePropertyName ("TL");
				jsonWriter.Write(node.szTag.Length);

				jsonWriter.WritePropertyName ("TG");
				jsonWriter.Write(node.szTag);

				jsonWriter.WritePropertyName ("DT");
				jsonWriter.Write(node.szDateModified);

				jsonWriter.WritePropertyName ("FN");
				jsonWriter.Write(node.FileName);

			jsonWriter.WriteObjectEnd ();

			return 0;
		}
		//------------------------------------
		public int FinalizeExplorerJson (int nSeqNo) {
			
			// Closes and sends a folder listing; it always goes as CLIENT_GETBASEFOLDERLIST,
			// whichever listing command asked for it.
			fileJsonWriter.WriteArrayEnd ();

			string json_data = fileJsonString.ToString ();
			byte[] data = Encoding.UTF8.GetBytes (json_data);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = nSeqNo;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_GETBASEFOLDERLIST;

			wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
			return 0;
		}
		//------------------------------------
		public string GetAllUserProgramPathFromRegistry () {

			// All-users programs folder from the machine-wide shell folder values; a missing key
			// or value gives "".
			try{
				const string strRegMachineKey =
                	"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders";
                RegistryKey basekey = Registry.LocalMachine;
				basekey = basekey.OpenSubKey (strRegMachineKey, false);
				return (String)basekey.GetValue("Common Programs", "");
			}
			catch(Exception){
				return "";
			}
		}
		//------------------------------------
		public string GetCurUserProgramPathFromRegistry () {

			// Current user's programs folder from the per-user shell folder values; any failure
			// gives "".
			try{
				const string strRegMachineKey =
                	"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders";
                RegistryKey basekey = Registry.CurrentUser;
				basekey = basekey.OpenSubKey (strRegMachineKey, false);
				return (String)basekey.GetValue("Programs", "");
			}
			catch(Exception){
				return "";
			}
		}
		//------------------------------------
		public string[] GetFolderList (string basefolder) {
		
			// null when the folder cannot be listed; callers treat null as empty.
			try{
				return Directory.GetDirectories(basefolder);
			}
			catch(Exception){
			}
			return null;
		}
		//------------------------------------
		public string[] GetFileList (string basefolder) {
		
			try{
			return Directory.GetFiles(basefolder);
			}
			catch(Exception){
			}
			return null;
		}
		//------------------------------------
		public int FinalizeAllProgramJson (int nSeqNo) {
			
			// Closes and sends the program listing under CLIENT_GETALLPROGRAMS.
			ProgramJsonWriter.WriteArrayEnd ();

			string json_data = ProgramJsonString.ToString ();
			byte[] data = Encoding.UTF8.GetBytes (json_data);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = nSeqNo;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_GETALLPROGRAMS;

			wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
			return 0;
		}
		//------------------------------------
		public string[] RemoveFolderDuplication (string[] source1, string[] source2) {

			// Union by last path component: source1 is kept whole and in order, and each source2
			// entry is added only if no original source1 entry has the same folder name
			// (case-sensitive). Example: ["A\Games","A\Tools"] and ["B\Games","B\Office"] give
			// ["A\Games","A\Tools","B\Office"]. Entries are compared only with source1's own, so
			// repeats inside source2 are all kept.
			if (source1 == null) {
				return source2;
			}
			if (source2 == null) {
				return source1;
			}
			List<string> sourcelist = new List<string> (source1);
			int sourcelistcount = source1.Length;

			for (int i = 0; i < source2.Length; i++) {

				bool bFound = false;

				for(int j = 0; j < sourcelistcount; j++){
					string basename1 = System.IO.Path.GetFileName (sourcelist[j]);
					string basename2 = System.IO.Path.GetFileName (source2[i]);

					if (basename1.Equals (basename2)) {
						bFound = true;
						break;
					}
				}

				if (bFound == false) {
					sourcelist.Add (source2 [i]);
				}
			}
			return sourcelist.ToArray();
		}
		//------------------------------------
		public int GetAllPrograms (int nSeqNo, CommandInfo.FileExplorerReqT infoReq) {

			// Lists the program menus by merging the all-users and current-user folders.
			// alllist[0] holds the merged subfolders, alllist[1] the all-users files and
			// alllist[2] the current-user files, and count walks them in that order, so indices
			// below folderlistcount are folders.
			bool isBaseFolder = false;
			string basefoldername = "";

			string allpath = GetAllUserProgramPathFromRegistry ();
			string curpath = GetCurUserProgramPathFromRegistry ();

			string [][] alllist = null;
			int totalcount = 0;
			int folderlistcount = 0;
			int filelistcount = 0;
			int startIndex = 0;

			Utility.LogMessage("GetAllPrograms");

			CommandInfo.FileExplorerInfoT info = new CommandInfo.FileExplorerInfoT ();

			if (infoReq.fileType == (int)CommandInfo.FileType.MOREDATA) {
				Utility.LogMessage("GetAllPrograms - MORE_DATA");
				// A "more" request names "<subfolder>\<offset>": the directory part is the
				// subfolder, empty at the top level, and the last part is the offset to resume
				// from.
				basefoldername = System.IO.Path.GetDirectoryName (infoReq.fileName);
				if (basefoldername.Equals ("")) {
					isBaseFolder = true;
				}
				string morename = System.IO.Path.GetFileName (infoReq.fileName);
				startIndex = GetStartOffsetFromMoreTag(morename);
			}
			else {
				if (infoReq.fileNameLen > 0) {
					// A normal request names a subfolder relative to the program roots; the
					// trailing backslash makes folder tags below read "<subfolder>\<name>".
					basefoldername = infoReq.fileName + "\\";
				}
			}

			Utility.LogMessage("GetAllPrograms - basfolder=" + basefoldername);
			Utility.LogMessage("GetAllPrograms - filename=" + infoReq.fileName);
			Utility.LogMessage("GetAllPrograms - length=" + infoReq.fileNameLen);

			if (isBaseFolder || infoReq.fileNameLen == 0 || infoReq.fileName == null) {

				string[] allfolderlist = GetFolderList (allpath);
				string[] curfolderlist = GetFolderList (curpath);

				alllist = new string [3][];

				alllist [0] = RemoveFolderDuplication (allfolderlist, curfolderlist);
				alllist [1] = GetFileList (allpath);
				alllist [2] = GetFileList (curpath);

				if(alllist[0] != null){
					folderlistcount = alllist[0].Length;
				}
				filelistcount = 0;
				if(alllist[1] != null){
					filelistcount += alllist[1].Length;
				}
				if(alllist[2] != null){
					filelistcount += alllist[2].Length;
				}
			}
			else {
				// The same relative subfolder is looked up under both roots; a root where it is
				// missing contributes null lists.
				string allfolder = allpath + "\\" + basefoldername;
				string curfolder = curpath + "\\" + basefoldername;

				Utility.LogMessage("GetAllPrograms - " + allfolder);
				Utility.LogMessage("GetAllPrograms - " + curfolder);

				alllist = new string [3][];

				string[] allfolderlist = GetFolderList (allfolder);
				string[] curfolderlist = GetFolderList (curfolder);

				alllist [0] = RemoveFolderDuplication (allfolderlist, curfolderlist);
				alllist [1] = GetFileList (allfolder);
				alllist [2] = GetFileList (curfolder);

				if(alllist[0] != null){
					folderlistcount = alllist[0].Length;
				}
				filelistcount = 0;
				if(alllist[1] != null){
					filelistcount += alllist[1].Length;
				}
				if(alllist[2] != null){
					filelistcount += alllist[2].Length;
				}
			}

			totalcount = filelistcount + folderlistcount;

			Utility.LogMessage("GetAllPrograms - Creating output");
			
			// EN and TE in the header are both the full count of folders and files, hidden ones
			// included.
			InitializeProgramsJson ("", Environment.MachineName, "", totalcount, totalcount, 0, (int)FileExpErrors.ERR_SUCCESS);

			int count = 0;
			int chunkCount = 0;

			for (int i = 0; i < alllist.Length; i++) {
				if (alllist[i] != null) {
					for (int j = 0; j < alllist[i].Length; j++) {
						// Items before startIndex are counted but not written, so a resumed
						// listing picks up at the same position.
						if (count >= startIndex) {
							if (chunkCount == MAX_CHUNK_VAL) {
								chunkCount = 0;
								info.FileName = "";
								info.nFileNameLen = 0;
								info.nFileType = (int)CommandInfo.FileType.MOREDATA;
								info.nIconIndex = -1;
								info.szDateModified = "null";
								info.szTag = count.ToString ();
								info.nTagLen = info.szTag.Length;

								AddNodeToJson (ProgramJsonWriter, info);
								FinalizeAllProgramJson (nSeqNo);
								return 0;
							}

							if (count < folderlistcount) {
								if (alllist[i][j] == null) {
									continue;
								}
								info.nFileType = (int)CommandInfo.FileType.FOLDER;
								info.FileName = System.IO.Path.GetFileName (alllist[i][j]);
								info.nFileNameLen = info.FileName.Length;
								// A folder's tag is its path relative to the program roots, which
								// the client sends back to open it; a file's tag below is its full
								// path, used for launching.
								info.szTag = basefoldername + info.FileName;
								info.nTagLen = info.szTag.Length;
								info.nIconIndex = GetFileIconIndex (alllist[i][j], CommandInfo.FileType.FOLDER);
							}
							else {
								info.nFileType = (int)CommandInfo.FileType.RAWFILE;
								if (alllist[i][j] == null) {
									continue;
								}
								info.FileName = System.IO.Path.GetFileNameWithoutExtension (alllist[i][j]);
								info.nFileNameLen = info.FileName.Length;
								info.szTag = alllist[i][j];
								info.nTagLen = info.szTag.Length;
								info.nIconIndex = GetFileIconIndex (alllist[i][j], CommandInfo.FileType.RAWFILE);
							}

							// For a folder FileInfo has no length, and GetFileLength turns the
							// failure into 0.
							System.IO.FileInfo fi = new System.IO.FileInfo (alllist[i][j]);
							info.nFileSize = GetFileLength (fi);
							info.szDateModified = Utility.LastModifiedDate (fi);

							// Hidden items still advance count but are left out of the reply.
							if(Utility.IsFileOrDirectoryHidden(alllist[i][j]) == false){
								AddNodeToJson (ProgramJsonWriter, info);
							}
						}
						count++;
					}
				}
			}

			FinalizeAllProgramJson (nSeqNo);

			Utility.LogMessage("GetAllPrograms - Exiting");
			return 0;
		}
		//------------------------------------
		public static long GetFileLength (System.IO.FileInfo fi) {

			// 0 on any failure, such as a folder or a missing file.
			try{
				return fi.Length;
			}
			catch(Exception){
			}
			return 0;
		}
		//------------------------------------
		public int InitMRUList () {
			// CreateSubKey opens the key or creates it. Values "0", "1" and so on are read until
			// the first missing one, and each is seeded with MAX_MRUCOUNT. A repeated path makes
			// Add throw, and the catch ends loading there.
			int recentmap_count = MAX_MRUCOUNT;
			try{
				RegistryKey basekey = Registry.CurrentUser;
				basekey = basekey.CreateSubKey  (WPCMRUSubKey);

				MRUAppDict.Clear();

				for (int i = 0; i < MAX_MRUCOUNT; i++) {
					string mrukey = (string)basekey.GetValue(i.ToString());
					if(mrukey == null){
						break;
					}
					MRUAppDict.Add(mrukey, recentmap_count);
				}
			}catch(Exception){
			}
			return 0;
		}
		
		public int SaveMRUList(){
			
			// Sorts by launch count, highest first, and writes at most MAX_MRUCOUNT paths as
			// values "0" upward, overwriting the values already there. List.Sort is not stable, so
			// the order of equal counts is not fixed.
			int count = 0;
			List<KeyValuePair<string,int>> myList = new List<KeyValuePair<string,int>>();
			myList.AddRange(MRUAppDict);
			myList.Sort((kvp1, kvp2)=>Comparer<int>.Default.Compare(kvp2.Value, kvp1.Value));
			
			RegistryKey basekey = Registry.CurrentUser;
			basekey = basekey.CreateSubKey (WPCMRUSubKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

			foreach( var kvp in myList ){
				if(count < MAX_MRUCOUNT){
					string mrukey = kvp.Key;
					basekey.SetValue (count.ToString(), mrukey, RegistryValueKind.String);
					count++;
				}
			}
			
			basekey.Close();
			
			return 0;
		}

		public int GetMRUApplication (int nSeqNo) { 
			
			// Sends at most MAX_MRUCOUNT programs, highest launch count first, as a listing whose
			// header counts equal the number sent. Each tag is the stored path so the client can
			// launch it again.
			int count = 0;
			List<KeyValuePair<string,int>> myList = new List<KeyValuePair<string,int>>();
			myList.AddRange(MRUAppDict);
			myList.Sort((kvp1, kvp2)=>Comparer<int>.Default.Compare(kvp2.Value, kvp1.Value));
			
			int appsToSend = 0;
			if(MRUAppDict.Count > MAX_MRUCOUNT){
				appsToSend = MAX_MRUCOUNT;
			}
			else{
				appsToSend = MRUAppDict.Count;
			}
			
			StringBuilder jsonString = new StringBuilder();
			JsonWriter jsonWriter = new JsonWriter (jsonString);
			InitializeJson (jsonWriter, "", Environment.MachineName, "", appsToSend, appsToSend, 0, (int)FileExpErrors.ERR_SUCCESS);

			CommandInfo.FileExplorerInfoT file_info = new CommandInfo.FileExplorerInfoT ();
			
			foreach( var kvp in myList ){
				if(count++ < MAX_MRUCOUNT){
					string mrukey = kvp.Key;
					
					file_info.nFileType = (int)CommandInfo.FileType.RAWFILE;
					file_info.szDateModified = "null";
					file_info.FileName = System.IO.Path.GetFileNameWithoutExtension (mrukey);
					file_info.nFileNameLen = file_info.FileName.Length;
					file_info.szTag = mrukey;
					file_info.nTagLen = file_info.szTag.Length;
					file_info.nIconIndex = GetFileIconIndex(mrukey, CommandInfo.FileType.RAWFILE);
					AddNodeToJson (jsonWriter, file_info);
				}
			}
			
			jsonWriter.WriteArrayEnd ();

			string json_data = jsonString.ToString ();
			byte[] data = Encoding.UTF8.GetBytes (json_data);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = nSeqNo;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_GETMRUAPPLICATION;

			wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
			return 0;
		}
		
		public int IncrementMRUApplication(string programname){
			// Counts are held in memory only; SaveMRUList must run for them to reach the registry.
			if(MRUAppDict.ContainsKey(programname)){
				MRUAppDict[programname]++;
			}
			else{
				MRUAppDict.Add(programname, 1);
			}
			return 0;
		}
		//---------------------------------------
		public int LaunchApplication (string programname) {
			
			// Start a shortcut by its target: Mono's Process.Start cannot open a .lnk.
			Process.Start (FileHelper.IsShortcutFile(programname) ? FileHelper.GetShortcutTarget(programname) : programname);
			
			// The count is kept under the name the client sent, shortcut or not, so the same
			// shortcut keeps adding to one entry.
			IncrementMRUApplication(programname);
			
			return 0;
		}
		//---------------------------------------
		public int ShowActiveWindow (int nSeqNo, int window_id) {

			// Restores, foregrounds and activates the window given by an id from the window
			// listing, then sends its screen rectangle as raw struct bytes under
			// SERVER_SHOWWINDOW.
			User32api.Rectangle window_rect;
			window_rect = new User32api.Rectangle();

			User32api.ShowWindow ((IntPtr)window_id, User32api.SW_RESTORE);
			User32api.SetForegroundWindow ((IntPtr)window_id);
			User32api.SetActiveWindow ((IntPtr)window_id);
			User32api.GetWindowRect ((IntPtr)window_id, ref window_rect);
						
			Object obj = window_rect;
			byte[] data = Utility.StructureToByteArray (ref obj);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = nSeqNo;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int) CommandInfo.CmdBase.SERVER_SHOWWINDOW;

			wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
			return 0;
		}
		//---------------------------------------
		public void SendFileInformationResponse (int seqno, ref CommandInfo.FileInfoResponseT response)
		{
			// The reply goes out as UTF-8 JSON under CLIENT_GETRAWFILEINFO.
			string json_data = JsonMapper.ToJson(response);
			byte[] sendData = Encoding.UTF8.GetBytes(json_data);
			
			Utility.LogMessage("GetFileInformation Response(" + sendData.Length + ", " + json_data.Length + ") :" + json_data);
			
			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = seqno;
			commandt.nDataSize = sendData.Length;
			commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_GETRAWFILEINFO;

			wysebChannel.SendVirtualChannelCommand (ref commandt, sendData, -1);
		}
		//--------------------------------------
		public int GetFileInformation (int seqno, string request_json) {

			// Prepares a chunked download. It strips the name prefix, follows a shortcut, applies
			// the service folder check and the access-key check, then replies with size, chunk
			// count and a transaction id. Every refusal or failure replies with id, size and
			// chunks all 0 and a negative status.
			CommandInfo.FileInfoResponseT response = new CommandInfo.FileInfoResponseT();
			
			try{
				Utility.LogMessage("GetFileInformation Request : " + request_json);
				
				object obj = new CommandInfo.FileInfoRequestT ();
				Utility.GetObjectFromJson(request_json, ref obj);
				
				CommandInfo.FileInfoRequestT request = (CommandInfo.FileInfoRequestT)obj;
				
				isDriveMapped = WMIHelper.IsDriveMappingEnabled() ? 1 : 0;
				
				if(isDriveMapped == 0){
					Utility.LogMessage("Terminal Service Policy does not allow us to download");
					response.status = (int)FileExpErrors.ERR_GROUPPOLICY_DENIED;
					response.TransId = 0;
					response.Size = 0;
					response.Chunks = 0;
					SendFileInformationResponse(seqno, ref response);
					return -1;
				}
				
				string actualpath = Utility.RemoveFilenamePerfix(request.filename);
				
				if(FileHelper.IsShortcutFile(actualpath)){
					actualpath = FileHelper.GetShortcutTarget(actualpath);
				}
				
				if(!IsFolderConfigured(actualpath) && applicationType == CommandInfo.AppType.APPTYPE_SERVICE){
					response.status = (int)FileExpErrors.ERR_ACCESS_DENIED;
					response.TransId = 0;
					response.Size = 0;
					response.Chunks = 0;
					SendFileInformationResponse(seqno, ref response);
					return -1;
				}
				
				if (!Utility.IsStringEmpty (accessKey)) {
					if (!wysebAccessList.IsFileAccessAllowed (accessKey, actualpath)) {
						Utility.LogMessage ("Virtual channel does not have access to file = " + actualpath);
						response.status = (int)FileExpErrors.ERR_ACCESS_DENIED;
						response.TransId = 0;
						response.Size = 0;
						response.Chunks = 0;
						SendFileInformationResponse(seqno, ref response);
						return -1;
					}
				}
				// Chunk length comes from the request, or from config when the request has none.
				// It is stored in the static CHUNK_SIZE that GetFileData reads, so chunk offsets
				// match this reply only while no later info request changes it.
				if(request.chunksize <= 0){
					CHUNK_SIZE = Utility.GetIntegerConfigValue("DownloadChunkSize", 32768);
				}else{
					CHUNK_SIZE = request.chunksize;
				}

				System.IO.FileInfo file_info = new System.IO.FileInfo(actualpath);
				// The id is the hash code of the resolved path, so repeated requests for one path
				// get the same id and reuse the table entry.
				response.TransId = actualpath.GetHashCode();
				response.Size = file_info.Length;
				if (file_info.Length <= 0) {
					response.Chunks = 0;
				} else {
					// Ceiling division. Example: a 100000-byte file with 32768-byte chunks gives 3
					// whole chunks plus a 1696-byte remainder, so 4 chunks, ids 0 to 3. An empty
					// file has 0 chunks.
					response.Chunks = (int)(file_info.Length / CHUNK_SIZE);
					if (file_info.Length % CHUNK_SIZE > 0) {
						response.Chunks = response.Chunks + 1;
					}
				}
				
				if(!fileInfoHashTable.ContainsKey(response.TransId)){
					fileInfoHashTable.Add(response.TransId, actualpath);
				}
				
				response.fileName = Path.GetFileName(actualpath);
				SendFileInformationResponse(seqno, ref response);
				return 0;
			}catch(Exception ex){
				response.status = (int)FileExpErrors.ERR_UNKNOWN_ERROR;
				response.TransId = 0;
				response.Size = 0;
				response.Chunks = 0;
				SendFileInformationResponse(seqno, ref response);
				Utility.LogMessage("GetFileInformation Exception: " + ex.Message);
			}
			
			return -1;
		}
		//--------------------------------------
		public string GetMD5HashFromFile(String filename)
		{
			// Streams the file through a 1 MiB buffer and returns the MD5 as 32 lowercase hex
			// characters, or "" on any error.
			try{
				
				BufferedStream bigStream = new BufferedStream(File.OpenRead(filename), 1024 * 1024);
				
				MD5 md5 = new MD5CryptoServiceProvider();
				byte[] hash = md5.ComputeHash(bigStream);

				bigStream.Close();
				
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < hash.Length; i++) {
					sb.Append(hash[i].ToString("x2"));
				}
				return sb.ToString();
				
			}catch(Exception){
			}
			return "";
		}
		//---------------------------------------
		public int ProcessClientUploadDataReq (int seqno, byte[] data) {
			
			// Handles one binary chunk laid out as int32 transaction id, int32 chunk id, int32
			// byte count, then the bytes. An unknown id is answered with ERR_FILERECORDNOTFOUND.
			// Failures are acknowledged with the mapped error under the same chunk id, and the
			// method always returns 0 once past the record check.
			int transid = 0;
			int chunkid = 0;
			int status = (int)FileExpErrors.ERR_UNKNOWN_ERROR;
			
			try{
				
				int offset = 0;
				
				transid = BitConverter.ToInt32 (data, offset);
				offset += 4;
				
				chunkid = BitConverter.ToInt32 (data, offset);
				offset += 4;
				
				int size = BitConverter.ToInt32 (data, offset);
				offset += 4;
				
				if(!fileUploadHashTable.ContainsKey(transid)){
					SendClientUploadStatus (seqno, transid, chunkid, (int)FileExpErrors.ERR_FILERECORDNOTFOUND);
					return (int)FileExpErrors.ERR_FILERECORDNOTFOUND;
				}

				CommandInfo.FileUploadRecordT uploadrecord = (CommandInfo.FileUploadRecordT)fileUploadHashTable [transid];

				/*Need to append to temp file*/
				using (FileStream fs = new FileStream (uploadrecord.filename_temp, FileMode.Append, FileAccess.Write)){
					fs.Write (data, offset, size);
				}

				SendClientUploadStatus (seqno, transid, chunkid, 0);
				
				// The chunk whose id + 1 equals the record's count is the last. Example: 3 chunks
				// arrive as 0, 1 and 2, and after chunk 2 the temp file's MD5 is compared with the
				// client's; a match moves it to the final name, a mismatch reports
				// ERR_FILE_CORRUPTED. The completion status is sent with sequence number 0.
				if ((chunkid + 1) == uploadrecord.chunks) {
					/*File is uploaded. compare md5*/
					string md5 = GetMD5HashFromFile(uploadrecord.filename_temp);
					if (md5.Equals (uploadrecord.md5)) {
						Utility.LogMessage("ProcessClientUploadDataReq: Md5 is valid. Copying to orginal path " + uploadrecord.filename_org);
						File.Move(uploadrecord.filename_temp, uploadrecord.filename_org);

						SendClientUploadCompleteStatus (0, uploadrecord.transid, (int)FileExpErrors.ERR_SUCCESS);
					}else{
						Utility.LogMessage("ProcessClientUploadDataReq: Md5 is not valid.");
						SendClientUploadCompleteStatus (0, uploadrecord.transid, (int)FileExpErrors.ERR_FILE_CORRUPTED);
					}
				}
				return 0;
			}
			catch(UnauthorizedAccessException ex){
				status = (int)FileExpErrors.ERR_ACCESS_DENIED;
				Utility.LogMessage("ProcessClientUploadDataReq: " + ex.Message);
			}
			catch(System.IO.IOException ex){
				status = (int)FileExpErrors.ERR_PATH_INVALID;
				Utility.LogMessage("ProcessClientUploadDataReq: " + ex.Message);
			}
			catch(ArgumentNullException ex){
				status = (int)FileExpErrors.ERR_PATH_INVALID;
				Utility.LogMessage("ProcessClientUploadDataReq: " + ex.Message);
			}
			catch(Exception ex){
				Utility.LogMessage("ProcessClientUploadDataReq: " + ex.Message);
				status = (int)FileExpErrors.ERR_UNKNOWN_ERROR;
			}

			SendClientUploadStatus (seqno, transid, chunkid, status);
			return 0;
		}
		//---------------------------------------
		public void SendClientUploadCompleteStatus (int seqno, int transid, int status) {
			
			Utility.LogMessage("SendClientUploadCompleteStatus: " + status);
			
			// Completion, like the other upload replies, is a marshalled struct rather than JSON.
			Object obj = new CommandInfo.FileUploadCompleteResponseT {
				status = status,
				transId = transid
			};
			byte[] data = Utility.StructureToByteArray(ref obj);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = seqno;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int) CommandInfo.CmdBase.CLIENT_UPLOAD_COMPLETE;

			wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
		}
		//---------------------------------------
		public void SendClientUploadStatus (int seqno, int transid, int chunkid, int status) {
			
			Object obj = new CommandInfo.FileUploadDataResponseT {
				status = status,
				transId = transid,
				chunkid = chunkid
			};
			byte[] data = Utility.StructureToByteArray(ref obj);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = seqno;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int) CommandInfo.CmdBase.CLIENT_UPLOAD;

			wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
		}
		//---------------------------------------
		public void SendClientUploadInitStatus (int seqno, int transid, int status) {
			
			Utility.LogMessage("SendClientUploadInitStatus: " + status);
			
			Object obj = new CommandInfo.FileUploadInitResponseT {
				status = status,
				transId = transid
			};
			byte[] data = Utility.StructureToByteArray(ref obj);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = seqno;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int) CommandInfo.CmdBase.CLIENT_UPLOADINIT;
			wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
		}
		//---------------------------------------
		public int ProcessClientUploadInitRequest (Channel channel_obj, int seqno, string request_json) {

			// Opens an upload. It checks policy and builds a record from the request, replacing
			// any record with the same id. The destination defaults to the Desktop, gets a
			// trailing separator and must pass IsActionPathAllowed. The temp and final paths are
			// then chosen, and the final path is created to prove it is writable. Failures map to
			// the same codes as chunk writes and end in an init status reply.
			int status = (int)FileExpErrors.ERR_UNKNOWN_ERROR;
			int transid = 0;

			try{
				
				Utility.LogMessage("Received Upload Request: \n" + request_json);
				
				object obj = new CommandInfo.FileUploadRequestT ();
				Utility.GetObjectFromJson(request_json, ref obj);
				CommandInfo.FileUploadRequestT request = (CommandInfo.FileUploadRequestT)obj; 

				transid = request.transId;
				
				isDriveMapped = WMIHelper.IsDriveMappingEnabled() ? 1 : 0;
				
				if(isDriveMapped == 0){
					SendClientUploadInitStatus (seqno, transid, (int)FileExpErrors.ERR_GROUPPOLICY_DENIED);
					return (int)FileExpErrors.ERR_GROUPPOLICY_DENIED;
				}
				
				CommandInfo.FileUploadRecordT uploadRecord = new CommandInfo.FileUploadRecordT (request);

				if (fileUploadHashTable.ContainsKey(request.transId)) {
					fileUploadHashTable.Remove(request.transId);
				}

				String destinationpath = request.destination;

				if(destinationpath == null || destinationpath.Length == 0){
					destinationpath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
				}
				
				if(!destinationpath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString ())){
					destinationpath = destinationpath + System.IO.Path.DirectorySeparatorChar.ToString ();
				}

				if(!IsActionPathAllowed(System.IO.Path.Combine(destinationpath, request.filename))){
					throw new UnauthorizedAccessException(request.filename);
				}

				// GetTempFileName creates an empty file; it is deleted below so the first chunk
				// starts a fresh file in append mode.
				String tempfilepath = System.IO.Path.GetTempFileName ();
				Utility.LogMessage ("Writing to temp file - " + tempfilepath);

				uploadRecord.filename_org = System.IO.Path.Combine(destinationpath, request.filename);
				uploadRecord.filename_temp = tempfilepath;
				
				System.IO.FileInfo fi = new System.IO.FileInfo(tempfilepath);
				if(fi.Exists){
					fi.Delete();
				}
				
				Utility.LogMessage ("Orginal filename - " + uploadRecord.filename_org);
				// An existing file at the final path is not overwritten; a duplicate name is used
				// instead.
				if(File.Exists(uploadRecord.filename_org)){
					uploadRecord.filename_org = Utility.GetDuplicateFilename(uploadRecord.filename_org);
				}

				System.IO.FileInfo newfileinfo = new System.IO.FileInfo(uploadRecord.filename_org);
				// Creating and closing the final file makes access or path problems surface now,
				// as an init error, instead of after every chunk has been sent.
				FileStream fs = new FileStream (uploadRecord.filename_org, FileMode.Create, FileAccess.Write);
				fs.Close();

				// With chunks to come, the placeholder is removed so the later File.Move can take
				// its name, and the record is registered. With 0 chunks the empty file is the
				// finished result, so both init and completion are reported at once.
				if (uploadRecord.chunks > 0) {
					newfileinfo.Delete();
					/*File is opened, update the file record void*/
					fileUploadHashTable.Add (transid, uploadRecord);
				}
				else if(uploadRecord.chunks == 0){ 
					status = (int)FileExpErrors.ERR_SUCCESS;
					SendClientUploadInitStatus (seqno, transid, status);
					SendClientUploadCompleteStatus (0, uploadRecord.transid, (int)FileExpErrors.ERR_SUCCESS);
					
					return (int)FileExpErrors.ERR_SUCCESS;
				}
				status = (int)FileExpErrors.ERR_SUCCESS;
			}
			catch(UnauthorizedAccessException ex){
				status = (int)FileExpErrors.ERR_ACCESS_DENIED;
				Utility.LogMessage("ProcessClientUploadInitRequest: " + ex.Message);
			}
			catch(System.IO.IOException ex){
				status = (int)FileExpErrors.ERR_PATH_INVALID;
				Utility.LogMessage("ProcessClientUploadInitRequest: " + ex.Message);
			}
			catch(ArgumentNullException ex){
				status = (int)FileExpErrors.ERR_PATH_INVALID;
				Utility.LogMessage("ProcessClientUploadInitRequest: " + ex.Message);
			}
			catch(Exception ex){
				Utility.LogMessage("ProcessClientUploadInitRequest: " + ex.Message);
				status = (int)FileExpErrors.ERR_UNKNOWN_ERROR;
			}

			SendClientUploadInitStatus (seqno, transid, status);
			return 0;
		}

		//---------------------------------------
		public int GetFileData (Channel channel_obj, int nSeqNo, string request_json) {
			
			// Sends one chunk of a file registered by GetFileInformation. It returns -1 for an
			// empty request or any exception, such as an unknown id whose null path makes the
			// FileStream throw, and otherwise the channel's send result.
			try {
				
				if (request_json == null || request_json.Length == 0) {
					return -1;
				}
				object obj = new CommandInfo.FileGetDataRequestT ();
				Utility.GetObjectFromJson(request_json, ref obj);
				CommandInfo.FileGetDataRequestT request = (CommandInfo.FileGetDataRequestT)obj;
				
				Utility.LogMessage("GetFileData : [Request] chunk id =" + request.ChunkId);

				// Reply layout: int32 transaction id, int32 chunk id and int32 bytes read, a
				// 12-byte header, followed by the data.
				int headersize = sizeof(Int32) + sizeof(Int32) + sizeof(Int32);
				byte[] chunkBuffer = new byte[headersize + CHUNK_SIZE];
				Array.Clear (chunkBuffer, 0, headersize + CHUNK_SIZE);

				string actualpath = (string)(fileInfoHashTable[request.TransId]);
				
				System.IO.FileStream file = new System.IO.FileStream(actualpath, FileMode.Open, FileAccess.Read);
				// The long cast keeps the offset from overflowing int: chunk 70000 at 32768 bytes
				// is past 2 GB.
				file.Seek((long)request.ChunkId * CHUNK_SIZE, System.IO.SeekOrigin.Begin);
				
				// Example: chunk 3 of a 100000-byte file starts at 98304 and reads 1696 bytes; a
				// chunk past the end reads 0 and sends the header alone.
				int size = file.Read(chunkBuffer, headersize, CHUNK_SIZE);
				file.Close();
				
				byte[] tmpdata = BitConverter.GetBytes(request.TransId);
				Array.Copy(tmpdata, chunkBuffer, tmpdata.Length);
				
				int dataSize = tmpdata.Length;
				
				tmpdata = BitConverter.GetBytes(request.ChunkId);
				Array.Copy(tmpdata, 0, chunkBuffer, dataSize, tmpdata.Length);
				dataSize += tmpdata.Length;
				
				tmpdata = BitConverter.GetBytes(size);
				Array.Copy(tmpdata, 0, chunkBuffer, dataSize, tmpdata.Length);
				dataSize += tmpdata.Length;
				
				dataSize += size;

				Utility.LogMessage("GetFileData : [Sending] chunk id:" + request.ChunkId);

				CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

				commandt.nSeqNo = nSeqNo;
				commandt.nDataSize = dataSize;
				commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_GETRAWFILEDATA;

				byte[] sendData = chunkBuffer;
				// A short last chunk is copied into an exact-size array: 12 + 1696 = 1708 bytes in
				// the example above.
				if(dataSize < headersize + CHUNK_SIZE){
					sendData = new byte[dataSize];
					Array.Copy(chunkBuffer, sendData, dataSize);
				}
				
				return channel_obj.SendVirtualChannelCommand (ref commandt, sendData, -1);
				
			}catch(Exception ex){
				Utility.LogMessage(ex.Message);
			}
			return -1;
		}

		//---------------------------------------
		private void EnumerateInstalledPrinters (int nSeqNo) {

			// Replies with a JSON array of {PrinterName} objects, or an empty array when printer
			// redirection is disabled by policy, so the client always gets the same shape.
			StringBuilder jsonString = new StringBuilder ();
			JsonWriter jsonWriter = new JsonWriter (jsonString);

			isPrintRedirEnabled = WMIHelper.IsPrinterRedirectionEnabled() ? 1 : 0;
			
			if(isPrintRedirEnabled == 0){
				Utility.LogMessage("EnumerateInstalledPrinters: Group policy disabled printer redirection");
				jsonWriter.WriteArrayStart();
					
				jsonWriter.WriteArrayEnd();
			}
			else{
			
				jsonWriter.WriteArrayStart();

				Utility.LogMessage("Enumerating printer");
			
				foreach (String printername in PrinterSettings.InstalledPrinters) {
					jsonWriter.WriteObjectStart ();
					jsonWriter.WritePropertyName ("PrinterName");
					jsonWriter.Write (printername);
					jsonWriter.WriteObjectEnd ();
					Utility.LogMessage(printername);
				}
				Utility.LogMessage("Complete enumerating printer");
				jsonWriter.WriteArrayEnd ();
			}

			string json_data = jsonString.ToString ();
			byte[] data = Encoding.UTF8.GetBytes (json_data);

			CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

			commandt.nSeqNo = nSeqNo;
			commandt.nDataSize = data.Length;
			commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_GETPRINTERS;

			wysebChannel.SendVirtualChannelCommand (ref commandt, data, -1);
			
		}
		//------------------------------------
		private static void PrintFile (Channel wysebchannel, int nSeqNo, String filename, string printer) {
			
			// Prints through the shell's "printto" verb with the printer name as the argument,
			// then replies {PrintStatus, Reason}. A policy refusal gives false and
			// ERR_GROUPPOLICY_DENIED, a started process gives true and 0, and a failed or throwing
			// start gives false and -1.
			bool success = false;
			int reason = -1;
			
			isPrintRedirEnabled = WMIHelper.IsPrinterRedirectionEnabled() ? 1 : 0;
			
			if(isPrintRedirEnabled == 0){
				success = false;
				reason = (int)FileExpErrors.ERR_GROUPPOLICY_DENIED;
				Utility.LogMessage("PrintFile: Group Policy is disabled");
			}
			else {
		
				try{
					ProcessStartInfo proc = new ProcessStartInfo ();
					proc.FileName = filename;
					proc.Verb = "printto";
					proc.CreateNoWindow = true;
					proc.WindowStyle = ProcessWindowStyle.Hidden;
					// Quotes are stripped from the printer name so the quoted argument stays a
					// single token; a null name becomes "".
					proc.Arguments = "\"" + (printer ?? "").Replace("\"", "") + "\"";
					proc.UseShellExecute = true;
					
					Process pr = new Process ();
					pr.StartInfo = proc;
					
					// With shell execute, Start returns false when no new process was started.
					success = pr.Start ();
					if(success){
						reason = 0;
					}else{
						reason = -1;
					}
				}
				catch(Exception ex){
					Utility.LogMessage("PrintFile(1): " + ex.Message);
				}
			}

			try{
				StringBuilder jsonString = new StringBuilder ();
				JsonWriter jsonWriter = new JsonWriter (jsonString);

				jsonWriter.WriteObjectStart ();
				jsonWriter.WritePropertyName ("PrintStatus");
				jsonWriter.Write (success);
				jsonWriter.WritePropertyName ("Reason");
				jsonWriter.Write (reason);
				jsonWriter.WriteObjectEnd ();

				string json_data = jsonString.ToString ();
				byte[] data = Encoding.UTF8.GetBytes (json_data);

				CommandInfo.CommandT commandt = new CommandInfo.CommandT ();

				commandt.nSeqNo = nSeqNo;
				commandt.nDataSize = data.Length;
				commandt.nCommandId = (int)CommandInfo.CmdBase.CLIENT_PRINTFILE;

				wysebchannel.SendVirtualChannelCommand (ref commandt, data, -1);
			}
			catch(Exception ex){
				Utility.LogMessage("PrintFile(2): " + ex.Message);
			}
			
		}
		//---------------------------------------
		public FileExpErrors EnumerateConfiguredFolders (int seqno, bool moretagneeded, int startoffset, int endoffset, string orderby, string ascdec) {
			
			// Lists the root: one entry for each enabled record in the folder config file. A
			// record with a special folder id is resolved to the user's own folder in application
			// mode and keeps its configured path as a service; a normal record is skipped if its
			// folder fails the access test. Empty names and records that throw are skipped.
			ArrayList folderlist = new ArrayList ();
			
			string jsonstring = Utility.ReadFolderConfigFile();
			
			Utility.ConvertJsonToArrayObjects(ref jsonstring, ref folderlist, typeof(CommandInfo.FolderRecord));
			
			try{
				// Sized for every record; infocount says how many slots were filled, and only
				// those are passed on.
				FileSystemInfo[] fileinfos = new FileSystemInfo[folderlist.Count];
				int infocount = 0;
				
				for (int i = 0; i < folderlist.Count; i++) {
					try{
						CommandInfo.FolderRecord folder = (CommandInfo.FolderRecord)folderlist[i];
						
						if (folder.enable == 1) {

							string foldername = folder.folderpath;

							if(Utility.CompareString(folder.id, CommandInfo.NORMAL_ID) == false){
								if(applicationType == CommandInfo.AppType.APPTYPE_APPLICATION){
									foldername = Utility.GetUserSpecialFolderPath(folder.id);
									
								}
							}
							else{
								if(Utility.IsFolderAccessValid(foldername) != Utility.FolderAccessError.SUCCESS){
									continue;
								}
							}

							if (foldername != null && foldername.Length > 0) {
								fileinfos[infocount++] = new System.IO.DirectoryInfo(foldername);
							}
						}
					}catch(Exception ex){
						Utility.LogMessage("EnumerateConfiguredFolders(inside loop): " + ex.Message);
					}
				}

				// An empty base folder makes the tags full paths, since root entries are not under
				// one folder.
				AddRecordsToJson ("", seqno, moretagneeded, fileinfos, infocount, startoffset, endoffset);
			}catch(Exception ex){
				Utility.LogMessage("EnumerateConfiguredFolders: " + ex.Message);
				return FileExpErrors.ERR_UNKNOWN_ERROR;
			}
			return FileExpErrors.ERR_SUCCESS;
		}
		//---------------------------------------
		private int SortFileList(ref FileSystemInfo[] filelist, string orderby, string ascdec)
		{
			// orderby picks "size", "date", "name" or "folder"; ascdec equal to "desc" sorts
			// descending and any other value ascending. An empty or unknown orderby leaves the
			// array as listed, and an exception, such as a null ascdec, returns -1.
			try{
				if(!Utility.IsStringEmpty(orderby)){
					bool desc = ascdec.Equals("desc") ? true : false;
					
					if(orderby.Equals("size")){
						IComparer myComparer = new SizeComparer(desc);
						Array.Sort(filelist, myComparer);
					}
					else if(orderby.Equals("date")){
						IComparer myComparer = new DateComparer(desc);
						Array.Sort(filelist, myComparer);
					}
					else if(orderby.Equals("name")){
						IComparer myComparer = new NameComparer(desc);
						Array.Sort(filelist, myComparer);
					}
					else if(orderby.Equals("folder")){
						IComparer myComparer = new FolderComparer(desc);
						Array.Sort(filelist, myComparer);
					}
				}
				return 0;
			}
			catch(Exception){
			}
			return -1;
		}
		//--------------------
		private void AddFileDetailsToJson(String filepath, bool partialpath, bool bBasicCommand)
		{
			try{
				// Writes one listing entry. The name is the last path component, or the whole path
				// when that is empty, as for a drive root like "C:\". The tag is the name alone
				// under a base folder and the full path otherwise. Any failure skips the entry.
				CommandInfo.FileExplorerInfoT info = new CommandInfo.FileExplorerInfoT ();

				info.FileName = System.IO.Path.GetFileName (filepath);
				if(info.FileName == null || info.FileName.Length <= 0){
					info.FileName = filepath;
				}
				// The type flag passed to FileHelper is the opposite of moretagneeded: base-folder
				// requests get false, paged folder requests get true.
				if (bBasicCommand) {
					info.nFileType = FileHelper.GetFileType (filepath, false);
				} else {
					info.nFileType = FileHelper.GetFileType (filepath, true);
				}
				info.nIconIndex = GetFileIconIndex (filepath, (CommandInfo.FileType)info.nFileType);
				info.nAttribute = Utility.IsVideoBoostEnabledFile (filepath);
				
				System.IO.FileInfo fi = new System.IO.FileInfo(filepath);
				info.nFileSize = GetFileLength (fi);
				info.szDateModified = Utility.LastModifiedDate (fi);
				
				if (partialpath) {
					info.szTag = System.IO.Path.GetFileName (filepath);
				} else {
					info.szTag = filepath;
				}
				AddNodeToJson(fileJsonWriter, info);
			}catch(Exception ex){
				Utility.LogMessage("AddFileDetailsToJson : " + ex.Message);
			}
		}
		//--------------------
		private void AddMoreTagToJson(int startoffset)
		{
			// Trailing "more" entry whose name and tag are the next offset; the client returns
			// "<folder>\<offset>" with type MOREDATA to get the next page.
			CommandInfo.FileExplorerInfoT info = new CommandInfo.FileExplorerInfoT ();
			info.FileName = startoffset.ToString ();
			info.nFileType = (int)CommandInfo.FileType.MOREDATA;
			info.nIconIndex = -1;
			info.szDateModified = "";
			info.szTag = startoffset.ToString();
			AddNodeToJson(fileJsonWriter, info);
		}
		//--------------------
		public static string CreatePath(string[] tokens, int startoffset, int endoffset)
		{
			// Joins tokens start through end - 1, each followed by the separator. Example:
			// ["C:","Data","x"] with 0 and 2 gives "C:\Data\".
			string folderpath = "";
			for(int i = startoffset; i < endoffset ; i++){
				folderpath +=  tokens[i] + Path.DirectorySeparatorChar;
			}
			return folderpath;
		}
		//--------------------
		public static bool IsFolderConfigured(string foldername)
		{
			// True when the path lies under any configured folder. Both paths pass
			// GetNormalizedFolderName and are split into components, and the first N components of
			// the request are compared, ignoring case, with all N of the entry. Whole components
			// are compared, so "C:\Data2" does not fall under "C:\Data". Any error gives false.
			try{
			string jsonstring = Utility.ReadFolderConfigFile();
			ArrayList folderlist = new ArrayList ();
			
			Utility.ConvertJsonToArrayObjects(ref jsonstring, ref folderlist, typeof(CommandInfo.FolderRecord));
			
			string requestedfolder = Utility.GetNormalizedFolderName(foldername);
			string[] folderparts = requestedfolder.Split(Path.DirectorySeparatorChar);
			
			foreach(CommandInfo.FolderRecord folder in folderlist){
				
				string entry = Utility.GetNormalizedFolderName(folder.folderpath);
				string[] entryparts = entry.Split(Path.DirectorySeparatorChar);
				
				if(folderparts.Length >= entryparts.Length){
					/*Create new strings from tokens having same lenght*/
					string folderpath1 = CreatePath(folderparts, 0, entryparts.Length);
					string folderpath2 = CreatePath(entryparts, 0, entryparts.Length);
						
					if(folderpath1.Equals(folderpath2, StringComparison.CurrentCultureIgnoreCase)){
						return true;
					}
				}
			}
			}catch(Exception){
			}
			return false;
		}

		public void SendFileExplorerError(int seqno, int error)
		{
			// An error reply is a listing with only the header, counts 0 and the error in ST.
			InitializeFileExplorerJson ("", Environment.MachineName, "", 0, 0, 0, error);
			FinalizeExplorerJson (seqno);
		}
		//--------------------
		public int EnumerateFileExplorer (int seqno, bool moretagneeded, CommandInfo.FileExplorerReqT request) {

			// Entry point for folder listings. No name lists the configured folders from
			// request.offset for request.entries. A "more" name resumes a page 20 entries long,
			// either at the root or in its folder. Any other name lists that folder from offset
			// for entries. A failing step sends an error listing, and the method returns -1 only
			// on an access refusal, 0 otherwise.
			FileExpErrors status = FileExpErrors.ERR_SUCCESS;
			
			Utility.LogMessage ("EnumerateFileExplorer [Entry]");

			if (request.fileNameLen == 0 || request.fileName == null) {

				Utility.LogMessage("Enumerating root folder");

				if ((status = EnumerateConfiguredFolders (seqno, moretagneeded, request.offset, request.offset + request.entries, request.orderBy, request.asc)) != FileExpErrors.ERR_SUCCESS) {
					SendFileExplorerError(seqno, (int)status);
				}
			} else {
				
				string actualpath = request.fileName;
				string dirname = System.IO.Path.GetDirectoryName (request.fileName);
				if (FileHelper.IsShortcutFile(request.fileName)) {
					actualpath = FileHelper.GetShortcutTarget(request.fileName);
				}
				
				// Only the next page of the configured folders (a bare "more" tag) has no folder; a drive root has none either
				if((!Utility.IsStringEmpty(dirname) || request.fileType != (int)CommandInfo.FileType.MOREDATA) && !IsActionPathAllowed(actualpath)){
					SendFileExplorerError (seqno, (int)FileExpErrors.ERR_ACCESS_DENIED);
					return -1;
				}

				Utility.LogMessage("Enumerating folder- " + actualpath);

				try {
					int startIndex = 0;
					int endIndex = MAX_CHUNK_VAL;

					if (request.fileType == (int)CommandInfo.FileType.MOREDATA) {

						// The last component of a "more" name is the offset; for "C:\Data\20" the
						// listing of "C:\Data\" resumes at 20 and ends before 40.
						string morename = System.IO.Path.GetFileName (actualpath);
						startIndex = GetStartOffsetFromMoreTag(morename);
						endIndex = startIndex + MAX_CHUNK_VAL;
						
						if (dirname.Length == 0 || dirname.Equals("")) {
							status = EnumerateConfiguredFolders (seqno, moretagneeded, startIndex, endIndex, request.orderBy, request.asc);
						} else {
							Utility.LogMessage ("More Request:- tag:" + morename + " :" + dirname);
							Utility.LogMessage ("Start offset:" + startIndex);
							status = EnumerateFilesFolder (seqno, dirname, moretagneeded, CommandInfo.FileType.ALLFILES, request.orderBy, request.asc, startIndex, endIndex);
						}
						
						if (status != FileExpErrors.ERR_SUCCESS) {
							SendFileExplorerError(seqno, (int)status);
						}
					} else {
						// A trailing separator is added so the reply's BF is the folder path
						// ending in one and the entries' tags are bare names.
						dirname = actualpath;
						if(!actualpath.EndsWith(Path.DirectorySeparatorChar.ToString())){
							dirname = dirname + System.IO.Path.DirectorySeparatorChar.ToString ();
						}
						if ((status = EnumerateFilesFolder (seqno, dirname, moretagneeded, (CommandInfo.FileType)request.fileType, request.orderBy, request.asc, request.offset, request.offset + request.entries)) != FileExpErrors.ERR_SUCCESS) {
							SendFileExplorerError(seqno, (int)status);	
						}
					}
				} catch (Exception ex) {
					Utility.LogMessage ("EnumerateFileExplorer : " + ex.Message);
					SendFileExplorerError(seqno, (int)FileExpErrors.ERR_UNKNOWN_ERROR);
				}

			}
			
			return 0;
		}
		//-------------------------
		private FileExpErrors GetFileFolderList (string basefolder, ref FileSystemInfo[] fileinfos, CommandInfo.FileType type) {
			
			// Lists a folder filtered by type. Audio, video and image types gather the matches for
			// each extension from Utility. Hidden entries are removed. Access and IO failures give
			// ERR_ACCESS_DENIED; any other type leaves fsArray null, so the loop throws and the
			// result is ERR_UNKNOWN_ERROR.
			FileSystemInfo[] fsArray = null;
			
			try{
				fsArray = null;
				System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo (basefolder);
				
				switch(type){
					case CommandInfo.FileType.ALLFILES:
						fsArray = dir.GetFileSystemInfos();
						break;
						
					case CommandInfo.FileType.FOLDER:
						fsArray = dir.GetDirectories();
						break;
							
					case CommandInfo.FileType.RAWFILE:
						fsArray = dir.GetFiles();
						break;
						
					case CommandInfo.FileType.AUDIOFILES:
					case CommandInfo.FileType.VIDEOFILES:
					case CommandInfo.FileType.IMAGEFILES:
						ArrayList matchingFiles = new ArrayList();
						string[] extensionList = Utility.GetFileTypeExtensionList(type);
						foreach(string extension in extensionList){
							matchingFiles.AddRange(dir.GetFiles("*" + extension));
						}
						fsArray = (FileSystemInfo[])matchingFiles.ToArray(typeof(FileSystemInfo)); 
					break;
				}

				ArrayList resultlist = new ArrayList ();
				for (int i = 0; i < fsArray.Length; i++) {
					if (IsHiddenFile (fsArray[i].Attributes) == false) {
						resultlist.Add (fsArray[i]);
					}
				}
				fileinfos = (FileSystemInfo[])resultlist.ToArray (typeof(FileSystemInfo));
				return FileExpErrors.ERR_SUCCESS;
				
			}catch(UnauthorizedAccessException ex){
				Utility.LogMessage ("Unauthorized exception(GetFileFolderList): " + ex.Message);
				return FileExpErrors.ERR_ACCESS_DENIED;
			}catch(System.IO.IOException ex){
				Utility.LogMessage ("IOException exception(GetFileFolderList): " + ex.Message);
				return FileExpErrors.ERR_ACCESS_DENIED;
			}catch(Exception ex){
				Utility.LogMessage ("Exception(GetFileFolderList): " + ex.Message);
			}
			return FileExpErrors.ERR_UNKNOWN_ERROR;
		}
		//------------------
		private int AddRecordsToJson(string basefolder, int seqno, bool moretagneeded, FileSystemInfo[] filelist, int filelength, int startoffset, int endoffset)
		{
			
			// A non-empty base folder means entry tags are bare names, and the header carries the
			// folder, with a trailing separator, and its modified time.
			bool partialPath = false;
			
			if(!Utility.IsStringEmpty(basefolder)){
				if(!basefolder.EndsWith(Path.DirectorySeparatorChar.ToString ())){
					basefolder = basefolder + Path.DirectorySeparatorChar.ToString ();
				}
				partialPath = true;
			}
			
			string modifieddate = "";
			
			if(!Utility.IsStringEmpty(basefolder)){
				modifieddate = Utility.SecondsElapsed(Utility.LastModifiedDateTime(basefolder));
			}
			
			// EN is the smaller of the page size and the total. Example: 45 entries with offsets
			// 20 to 40 give EN 20, and entries 20 through 39 are written.
			int chunkcount = endoffset - startoffset < filelength ? endoffset - startoffset :  filelength;
			
			Utility.LogMessage("AddRecordsToJson : InitializeFileExplorerJson");
			InitializeFileExplorerJson (basefolder, Environment.MachineName, modifieddate,
				filelength, chunkcount, startoffset, (int)FileExpErrors.ERR_SUCCESS);
			
			for (int i = startoffset; i < filelength && i < endoffset ; i++) {
				
				try{
					AddFileDetailsToJson (filelist[i].FullName, partialPath, moretagneeded);
				}catch(Exception ex){
					Utility.LogMessage("AddRecordsToJson : " + ex.Message);
				}
			}
			Utility.LogMessage("AddRecordsToJson : AddMoreTagToJson");
			// The "more" entry is added only when one was asked for and entries remain past
			// endoffset; in the example above the tag is "40".
			if (moretagneeded && filelength > endoffset) {
				AddMoreTagToJson (endoffset);
			}
			Utility.LogMessage("AddRecordsToJson : FinalizeExplorerJson");
			FinalizeExplorerJson (seqno);
			
			return 0;
		}
		//--------------------
		private FileExpErrors EnumerateFilesFolder (int seqno, string basefolder, bool moretagneeded, CommandInfo.FileType type, string orderby, string ascdec, int startoffset, int endoffset) {

			// Lists, sorts and sends one page. A listing failure is returned before anything is
			// sent, so the caller sends the error listing instead.
			FileExpErrors ret = FileExpErrors.ERR_SUCCESS;
			
			Utility.LogMessage ("EnumerateFilesFolder: Enumerating files : " + basefolder);
			
			FileSystemInfo[] filelist = null;
			if ((ret = GetFileFolderList (basefolder, ref filelist, type)) != FileExpErrors.ERR_SUCCESS) {
				Utility.LogMessage ("GetFileFolderList failed");
				return ret;
			}
			
			Utility.LogMessage ("EnumerateFilesFolder: Sorting files ");
			SortFileList(ref filelist, orderby, ascdec);
			
			Utility.LogMessage ("EnumerateFilesFolder: Sending Response ");
			AddRecordsToJson (basefolder, seqno, moretagneeded, filelist, filelist.Length, startoffset, endoffset);
			
			Utility.LogMessage ("EnumerateFilesFolder: Return");
			
			return FileExpErrors.ERR_SUCCESS;
		}
	}
}
