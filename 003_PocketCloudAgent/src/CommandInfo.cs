using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PocketCloudAgent
{     
     public class CommandInfo
    {  
      /// <summary>
      /// Command numbers are shared with the client, so an existing value must never be renumbered
      /// or reused for another meaning.
      /// </summary>
      public const int CLIENT_LOADURL = 1;
      public const int CLIENT_REFRESH = 2;
      public const int CLIENT_FORWARD = 3;
      public const int CLIENT_BACK = 4;
      public const int CLIENT_STOP = 5;
      public const int CLIENT_SETBOOKMARK = 6;
      public const int CLIENT_GETBOOKMARK = 7;
      public const int CLIENT_GETHISTORY = 8;
      public const int CLIENT_SCROLL = 9;
      public const int CLIENT_ZOOM = 10;
      public const int CLIENT_SHOWAPP = 11;
      public const int CLIENT_HIDEAPP = 12;
      public const int CLIENT_GETSNAPSHOT = 13;
      public const int CLIENT_SHOWKEYBOARD = 14;
      public const int CLIENT_HIDEKEYBOARD = 15;
      public const int CLIENT_FILEEXPLORE = 16;
      public const int CLIENT_GETICON = 17;
      //This command is sent by a client to Server to let the server know about its identity
      public const int CLIENT_INIT = 20;
      //This command is sent by a client to Server asking it to retrun details of the active window
      public const int CLIENT_GETACTIVEWIN = 21;
      //This command is sent by a client to Server asking it to display a particular window
      public const int CLIENT_SHOWWINDOW = 22;
	  //This command is sent by a client to Server asking it to retrun the start menu tree
      public const int CLIENT_GETSTARTMENU = 23;
      //This command is sent by a client to Server asking it to lauch an application
      // identified by the application id and execute path
      public const int CLIENT_LAUNCHAPP = 24;
      // This command is sent by a client to Server asking it search for the specifed
      // file type in the given search string and folder
      public const int CLIENT_SEARCHFILE = 25;
      //This command is sent by a client to server requesting to delete a bookmark
      public const int CLIENT_DELBOOKMARK = 32;
      //This command is sent by a client to server to get capabilities of the server
      public const int CLIENT_GETCAPABILITIES = 33;
      //This command is sent by a client to server to cancel the search
      public const int CLIENT_CANCELSEARCH = 34;
      //This command is sent by a client to server to instruct logoff
      public const int CLIENT_LOGOFF = 35;
      //This command is sent by a client to server to instruct shutdown
      public const int CLIENT_SHUTDOWN = 36;
      //This command is sent by a client to server to instruct restart
      public const int CLIENT_RESTART = 37;
      //This command is sent by a client to Server asking it to retrun the MRU list
      public const int CLIENT_GETMRULIST = 38;
      //This command is sent by a client to Server asking it to retrun the detailed info on file
      public const int CLIENT_GETRAWFILEINFO = 39;
      //This command is sent by a client to Server asking it to start video boost
      public const int CLIENT_STARTVIDEOBOOST = 40;
      //This command is sent by a client to Server asking it to stop video boost
      public const int CLIENT_STOPVIDEOBOOST = 41;
      //This command is sent by a client to Server asking it to seek in video boost
      public const int CLIENT_SEEKVIDEOBOOST = 42;
      //This command is sent by a client to Server asking it to retrun the canned raw file data
      public const int CLIENT_GETRAWFILEDATA = 43;
      //This command is sent by a client to Server requesting the server to return the printers' list
      public const int CLIENT_GETPRINTERS = 44;
      //This command is sent by a client to Server requesting the server to print the provided file in printer by process it via ShellExcecute on Printer mode
      public const int CLIENT_PRINTFILE = 45;
      //This command is sent by a client to Server requesting the server to enquire about policy settings
      public const int CLIENT_GETTSPOLICY = 46;
      //This command is sent by a client to Server requesting the server to start web upload
      public const int CLIENT_HTTPPOSTFILE = 47;
      //This command is sent by a client to Server asking it to start data upload
      public const int CLIENT_UPLOADINIT = 48;
      //This command is sent by a client to Server asking it to upload data
      public const int CLIENT_UPLOAD = 49;
      //This command is sent by a client to Server informing it has uploaded all chunks
      public const int CLIENT_UPLOADFINISHED = 50;
      //This command is sent by client to move file
      public const int CLIENT_MOVEFILE = 51;
      //This command is sent by a client to Server asking it to delete a file or folder
      public const int CLIENT_DELETEFILE = 52;
      //This command is sent by a client to Server requesting to rename the file
      public const int CLIENT_RENAMEFILE = 53;
      //This command is sent by a client to Server requesting paste a file or folder
      public const int CLIENT_COPYPASTE = 54;
      //This command is sent by a client to Server requesting to a create a new dir
      public const int CLIENT_MKDIR = 55;
      //This command is sent by a client to Server requesting to start web download
      public const int CLIENT_HTTPGETFILE = 56;
      //This command is sent by a client to Server requesting the server to return the advanced file browser list
      public const int CLIENT_ADV_FILEEXPLORE = 57;
      //This command is sent by a client to Server requesting the server to post a folder/zi[p
      public const int CLIENT_POSTARCHIVE = 58;
      //This command is sent by a client to Server requesting the server to media post a file
      public const int CLIENT_MEDIAPOSTFILE = 59;
      //This command is sent by a client to Server requesting the server to return the advanced search file list
      public const int CLIENT_ADV_SEARCHFILE = 60;
      //This command is sent by a client to Server requesting the server to return thethumbnail image
      public const int CLIENT_GETTHUMBNAIL = 61;
      //This command is sent by a client to Server requesting the server to return the file info
      public const int CLIENT_GETFILEINFO = 62;
      //This command is sent by a client to Server requesting the server to return the advanced icon image
      public const int CLIENT_ADV_GETICON = 63;
      //This command is sent by a client to Server requesting the server to cancel the raw file data transfer
      public const int CLIENT_CANCEL_GETRAWFILEDATA = 0x40;
      //This command is sent by a client to Server as a ping
      public const int CLIENT_PING = 0x41;
      /// <summary>
      /// The values 0x40 to 0x45 are 64 to 69, so they continue straight on from CLIENT_ADV_GETICON
      /// at 63 even though they are written in hex.
      /// </summary>
      public const int CLIENT_ADVSTREAMING = 0x42;
      //This command is sent by a client to Server requesting the server to cancel upload
      public const int CLIENT_CANCEL_HTTPPOSTFILE = 0x43;
      //This command is sent by a client to Server requesting the server to cancel download
      public const int CLIENT_CANCEL_HTTPGETFILE = 0x44;
      //This command is sent by a client to Server requesting the server to share a file to multiple devices or public
      public const int CLIENT_SHAREFILE = 0x45;

      /// <summary>
      /// 70 and 71 follow CLIENT_SHAREFILE at 0x45 (69); a new client command taking 70 or 71 would
      /// collide with these.
      /// </summary>
      public const int CLIENT_START_DIRECTEDPRESENCE = 70;
      public const int CLIENT_STOP_DIRECTEDPRESENCE = 71;

      //This command is sent by the Server to issue a command to the client     
      public const int SERVER_INIT_CLIENT = 0x1000;
      //This command is sent by the Server to issue a command to the client     
      public const int SERVER_DESTROY_CLIENT = 0x1001;
      //This command is send by the Server to inform the client
      // to return the current url navigated to
      public const int SERVER_CURRENT_URL = 0x1002;
      //This command is send by the Server to inform the client
      // of the progress of the current url
      public const int SERVER_PROGRESS = 0x1003;
      //This command is send by the Server to inform the client
      // of the information of the current html page
      public const int SERVER_PAGE_INFO = 0x1004;
      //This command is send by the Server to inform the client
      // of the Title of the current html page
	  public const int SERVER_PAGE_TITLE = 0x1005;
      //This command is send by the Server to inform the client
      // of the rect and flags required for a newwindow
      public const int SERVER_NEWWINRECT = 0x1006;
      //This command is send by the Server to inform the client to start video boost
      public const int SERVER_STARTVIDEOBOOST = 0x1007;
      //This command is sent by the Server to Client to let the client know about the 3GServers DNS alias and til password
      public const int SERVER_REGISTER = 0x1008;
      //This command is sent by the Server to Client to unregister
      public const int SERVER_UNREGISTER = 0x1009;


      //This command is used by a service ie TBucket to internally give a handle in search result
      public const int INTERN_NEWWIN_HANDLE = 0x3000;
      //This command is used by a service ie PINGER to internally give a ping count
      public const int INTERN_PING = 0x3001;

      /// <summary>
      /// These are int constants, while VersionT stores its fields as short, so a value put into
      /// VersionT must fit in a short.
      /// </summary>
      public const int nMajor = 1;
      public const int nMinor = 0;
      public const int nBuild = 0;

      /// <summary>
      /// 1024 is the start of the Windows range for application-defined window messages.
      /// </summary>
      public const int WM_USER = 1024;

      /// <summary>
      /// True only for the three commands listed here; every other command, including any added
      /// later, falls to the default and is treated as having no binary payload.
      /// </summary>
      public static bool IsResposeHasBinaryData(int commandId)
      {
          switch (commandId)
          {
              case CLIENT_GETRAWFILEDATA:
                  return true;
              case CLIENT_GETICON:
                  return true;
              case CLIENT_ADV_GETICON:
                  return true;
              default:
                  return false;
          }
      }

      //Packing to 1 is VERY IMPORTANT.
      [StructLayout(LayoutKind.Sequential, Pack=1)]
      public struct CommandT
      {
        /// <summary>
        /// With Pack=1 and three int fields the header is exactly 12 bytes: sequence number,
        /// command id, then payload size.
        /// </summary>
        public int nSeqNo;
        public int nCommandId;
        /// <summary>
        /// Holds the payload length only; the 12 header bytes are not counted in it.
        /// </summary>
        public int nDataSize;
      }

    //Older sidewinder versions
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct OldXmppCommandT
      {
          public int nSeqNo;
          public int nCommandId;
          public int nDataSize;
          /// <summary>
          /// A string field is a reference, not inline text, so unlike CommandT this struct has no
          /// fixed byte size and cannot be copied as raw bytes.
          /// </summary>
          public String data;
      }

      //Packing to 1 is VERY IMPORTANT.
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct VersionT
      {
        /// <summary>
        /// With Pack=1 these three shorts take 6 bytes; default packing could pad the struct, so
        /// its size is part of the wire format.
        /// </summary>
        public short nMajor;
        public short nMinor;
        public short  nBuild;
      }

      
      //Packing to 1 is VERY IMPORTANT.
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct RegisterCommandT
      {
          /// <summary>
          /// Every field is a string reference, so Pack=1 decides only how the references are laid
          /// out, not where the text goes.
          /// </summary>
          public string companionVersion;
          public string hostName;
          public string mac;
          public string os;
          public string osVersion;
      }

      [StructLayout(LayoutKind.Sequential, Pack=1)]
      public struct PageInfoT 
      {
        public int nWidth;
        public int nHeight;
      }


      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct ScrollInfoT
      {
          /// <summary>
          /// Short fields limit each scroll position to the range -32768 to 32767.
          /// </summary>
          public short nXPos;
          public short nYPos;
      }

      /// <summary>
      /// No StructLayout is given here, so the default layout applies.
      /// </summary>
      public struct SnapShotInfo
      {
          public int xPos;
          public int yPos;
          public int nWidth;
          public int nHeight;
          public int nZoomLevel;
      }

      //Stucture of the commands sent from client to Server
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct XmppCommandT
      {
          /// <summary>
          /// Every field here except cmdId is a string.
          /// </summary>
          public String index;
          public int cmdId;
          public String data;
          public String token;
          public String jid;
          public String url;
          public String fromAddr;
      }



      // This structure will consist of the Information of ActiveWindow
      public struct ActiveWindowT
      {
           public int nWindowId;
           public int nIconIndex;
           public string WindowTitle;
      }


      //This structure used to send color information
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct ColorInfoT
      {
          public int nRed;
          public int nGreen;
          public int nBlue;
      }
     
      //Type of application
      public enum AppType
      {
          APPTYPE_NONE,
          APPTYPE_SERVICE,
          APPTYPE_APPLICATION
      }

      //This is the File Types enum used by the SideWinder
      public enum FileType
      {
          /// <summary>
          /// Value 8 is not defined, so a cast from 8 gives an unnamed FileType.
          /// </summary>
          MORE_DATA = 1,
          RAWFILE=2,
          FOLDER=3,
          ALLFILES = 4,
          AUDIOFILES = 5,
          VIDEOFILES = 6,
          IMAGEFILES = 7,
          HISTORY_URL = 9,
      }
     

      //Following structure is used in client-server command request
      public class FileExplorerObseleteReqT
      {
          public int nFileType;
          public int nFileNameLen;
          public string FileName;          
      };

      public class FileExplorerReqT
      {
        public int fileType;
        public int fileNameLen;
        public int offset;
        public int entries;
        public string fileName;
		public string orderBy;
		public string asc;

        /// <summary>
        /// Every string starts as "" rather than null, so code that reads a request can call string
        /// methods on fields the sender left unset.
        /// </summary>
        public FileExplorerReqT()
        {
            fileType = 0;
            fileNameLen = 0;
            offset = 0;
            entries = 0;
            fileName = "";
            orderBy = "";
            asc = "";
        }
      }

      //Following structure is used in search
      public struct ObsoleteSearchFileReqT
      {
          public int nFileType;
          public int nFolderLen;
          public int nSearchStrLen;
          public string FolderName;
          public string SearchString; 
      };

      public class SearchReqT
      {
        public int sequenceNumber;
        public int fileType;
        public string searchString;
	    public string folderName;
        public int offset;
        public int entries;
        public string filter;
        public bool moreTagNeeded;

        /// <summary>
        /// sequenceNumber is not set here and keeps its default of 0.
        /// </summary>
        public SearchReqT()
        {
            fileType = 0;
            searchString = "";
            folderName = "";
            offset = 0;
            entries = 0;
            filter = "";
            moreTagNeeded = false;
        }
      }



      public struct HistoryReqT
      {
          public int nFileType;
      };

    //Following structure used in File explorehdr response
      [StructLayout(LayoutKind.Sequential)]
      public struct FileExplorerInfoT
      {
          public int nFileNameLen;
          public int nFileType;
          public int nAttribute;
          public int nCategoryId;
          public int nIconIndex;
          public long nFileSize;
          public int nTagLen;
          public string szTag;
          public string szDateModified;
          public string FileName;
      };

      public class FolderRecord
      {
        public int enable;
        public string folderpath;
        public string id;
      }

      public struct CapabilitiesT
      {
          /// <summary>
          /// One char per permission flag; what value counts as allowed is decided by the code that
          /// fills this struct.
          /// </summary>
          public char nIsRebootAllowed;
          public char nIsShutdownAllowed;
          public char nIsLogoffAllowed;
      };

    //The following well defined ids are used straight by sidewinder client.
    //They will directly map to the folder/desktop, which the user is interested in.
      public const string DESKTOP_ID = "Desktop";
      public const string MYDOCUMENT_ID = "MyDocuments";
      public const string MYMUSIC_ID = "MyMusic";
      public const string MYVIDEO_ID = "MyVideo";
      public const string MYPICTURE_ID = "MyPicture";

    //All others are normal.
    public const string NORMAL_ID = "Normal";
        
      public struct GetAdvIconReqT
      {
        public int iconIndex;
        public int width;
        public int height;
      }

      public class IconRequest
      {
          public int IconIndex;
      }
     
      public class TSPolicyValues
      {
          public int printingenabled;
          public int drivemapenabled;
      }

      public struct PrintFileReqT
      {
        public string PrinterName;
        public string FileName;
      }

      public struct MultipleFileActionsReqT
      {
          public List<string> fileNames;
          public string destFolder;
      }
      public struct FileActionsReqT
      {
          public string fileName;
          public string destFolder;
      }
      public struct RenameFileReqT
      {
          public string fileName;
          public string newFileName;
      }
      public struct FileActionsResponseT
      {
          public int status;
          public string error;
          public string fileFailed;
      }
      public struct CreateDirectoryReqT
      {
          public string directory;
      }
    
      public struct VideoBoostReqT
      {
          public string FileName;
      }

      public struct FileUploadDataResponseT
      {
          public int transId;
          public int chunkid;
          public int status;
      }

      public struct FileInfoRequestT
      {
          public String filename;
          public int chunksize;
      }

      public struct FileUploadRequestT
      {
          public string filename;
          public string destination;
          public int transId;
          public int size;
          public int chunks;
          public int chunksize;
          public string md5Hash;
      }

      public class FileUploadRecordT
      {
          /// <summary>
          /// Copies every request field except destination. filename_temp stays null until it is
          /// set elsewhere.
          /// </summary>
          public FileUploadRecordT(FileUploadRequestT request) { 
              this.md5 = request.md5Hash;
              this.chunks = request.chunks;
              this.chunksize = request.chunksize;
              this.filename_org = request.filename;
              this.size = request.size;
              this.transid = request.transId;
          }
          public string filename_org;
          public string filename_temp;
          public int transid;
          /// <summary>
          /// Declared long although the request carries an int size, so the int widens on
          /// assignment with no loss.
          /// </summary>
          public long size;
          public int chunks;
          public int chunksize;
          public string md5;
      }
     
      public struct WebUploadDownloadReqT
      {
          /// <summary>
          /// Here transId is a string, while the chunked upload structures use int, so the two
          /// transfer paths do not share an id type.
          /// </summary>
          public string transId;
          public string fileName;
          public string webLocation;
      }
      //File Uplaod complete
      public struct FileUploadCompleteResponseT
      {
          public int transId;
          public int status;
      }
      //File Upload Intit response
      public struct FileUploadInitResponseT
      {
          public int transId;
          public int status;
      }

      public struct FilePostGetResponseT
      {
          public string transId;
          public int status;
      }
      public struct FileProgressResponseT
      {
          public string transId;
          public int progress;
      }
      public struct FileShareResT
      {
          public string key;
          public int status;
      }
      public struct FileInfoResponseT
      {
          public int TransId;
          public long Size;
          public int Chunks;
          public int status;
          public string fileName;
      }
      public struct FileGetDataRequestT
      {
          public int TransId;
          public int ChunkId;
      }
      public class MediaFilePostParam
      {
          public string transId;
          public string fileName;
          public string webLocation;
      }
      
      public class CancelDownload
      {
          public int transId;
      }
      
      public struct GetFileInfoReqT
      {
          public string fileName;
          /// <summary>
          /// An int flag, not a bool; the handler decides what counts as skip.
          /// </summary>
          public int skipMD5;
      }

      public struct GetFileInfoResT
      {
          public string fileName;
          public int fileType;
          /// <summary>
          /// Size is carried as a string in this response, unlike the long in FileInfoResponseT.
          /// </summary>
          public string size;
          public string modifiedDate;
          public string md5Hash;
      }
    }
}
