/*
 * Defines the shared vocabulary of the agent's command protocol as constants, enums and plain data
 * types, with almost no logic. Ids prefixed CLIENT_ run from 1 to 71, SERVER_ ids start at 4096
 * (0x1000) and INTERN_ ids at 12288 (0x3000), so the three ranges never overlap. The CmdBase,
 * COMMAND_ID and COMMAND_TYPE enums restate those numbers, and ServiceAppComm's, under other
 * names, so changing a constant here moves the enum members too. The request and response types
 * carry only fields and default-setting constructors. IsResposeHasBinaryData is the one method,
 * deciding from a command id whether a reply carries raw bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace PocketCloudAgent
{
    /// <summary>
    /// Every type and constant is nested here, so callers refer to them as CommandInfo members.
    /// </summary>
    public class CommandInfo
    {
        /// <summary>
        /// Numbers 18, 19 and 26 to 31 are not assigned; the extra CmdBase values start at 72,
        /// after CLIENT_STOP_DIRECTEDPRESENCE.
        /// </summary>
        public const int CLIENT_LOADURL          = 1;
        public const int CLIENT_REFRESH          = 2;
        public const int CLIENT_FORWARD          = 3;
        public const int CLIENT_BACK             = 4;
        public const int CLIENT_STOP             = 5;
        public const int CLIENT_SETBOOKMARK      = 6;
        public const int CLIENT_GETBOOKMARK      = 7;
        public const int CLIENT_GETHISTORY       = 8;
        public const int CLIENT_SCROLL           = 9;
        public const int CLIENT_ZOOM             = 10;
        public const int CLIENT_SHOWAPP          = 11;
        public const int CLIENT_HIDEAPP          = 12;
        public const int CLIENT_GETSNAPSHOT      = 13;
        public const int CLIENT_SHOWKEYBOARD     = 14;
        public const int CLIENT_HIDEKEYBOARD     = 15;
        public const int CLIENT_FILEEXPLORE      = 16;
        public const int CLIENT_GETICON          = 17;
        public const int CLIENT_INIT             = 20;
        public const int CLIENT_GETACTIVEWIN     = 21;
        public const int CLIENT_SHOWWINDOW       = 22;
        public const int CLIENT_GETSTARTMENU     = 23;
        public const int CLIENT_LAUNCHAPP        = 24;
        public const int CLIENT_SEARCHFILE       = 25;
        public const int CLIENT_DELBOOKMARK      = 32; 	    
        public const int CLIENT_GETCAPABILITIES  = 33;
        public const int CLIENT_CANCELSEARCH     = 34;
        public const int CLIENT_LOGOFF           = 35;
        public const int CLIENT_SHUTDOWN         = 36;
        public const int CLIENT_RESTART          = 37;
        public const int CLIENT_GETMRULIST       = 38;
        public const int CLIENT_GETRAWFILEINFO   = 39;
        public const int CLIENT_STARTVIDEOBOOST  = 40;
        public const int CLIENT_STOPVIDEOBOOST   = 41;
        public const int CLIENT_SEEKVIDEOBOOST   = 42;
        public const int CLIENT_GETRAWFILEDATA   = 43;
        public const int CLIENT_GETPRINTERS      = 44;
        public const int CLIENT_PRINTFILE        = 45;
        public const int CLIENT_GETTSPOLICY      = 46;
        public const int CLIENT_HTTPPOSTFILE     = 47;
        public const int CLIENT_UPLOADINIT       = 48;
        public const int CLIENT_UPLOAD           = 49;
        public const int CLIENT_UPLOADFINISHED   = 50;
        public const int CLIENT_MOVEFILE         = 51;
        public const int CLIENT_DELETEFILE       = 52;
        public const int CLIENT_RENAMEFILE       = 53;
        public const int CLIENT_COPYPASTE        = 54;
        public const int CLIENT_MKDIR            = 55;
        public const int CLIENT_HTTPGETFILE      = 56;
        public const int CLIENT_ADV_FILEEXPLORE  = 57;
        public const int CLIENT_POSTARCHIVE      = 58;
        public const int CLIENT_MEDIAPOSTFILE    = 59;
        public const int CLIENT_ADV_SEARCHFILE   = 60;
        public const int CLIENT_GETTHUMBNAIL     = 61;
        public const int CLIENT_GETFILEINFO      = 62;
        public const int CLIENT_ADV_GETICON      = 63;
        public const int CLIENT_CANCEL_GETRAWFILEDATA = 64;
        public const int CLIENT_PING             = 65;
        public const int CLIENT_ADVSTREAMING     = 66;
        public const int CLIENT_CANCEL_HTTPPOSTFILE = 67;
        public const int CLIENT_CANCEL_HTTPGETFILE = 68;
        public const int CLIENT_SHAREFILE        = 69;
        public const int CLIENT_START_DIRECTEDPRESENCE = 70;
        public const int CLIENT_STOP_DIRECTEDPRESENCE  = 71;

        /// <summary>
        /// SERVER_ ids begin at 4096 (0x1000), well above the CLIENT_ range, so one int field such
        /// as CommandT.nCommandId can hold either kind without ambiguity.
        /// </summary>
        public const int SERVER_INIT_CLIENT      = 4096;
        public const int SERVER_DESTROY_CLIENT   = 4097;
        public const int SERVER_CURRENT_URL      = 4098;
        public const int SERVER_PROGRESS         = 4099;
        public const int SERVER_PAGE_INFO        = 4100;
        public const int SERVER_PAGE_TITLE       = 4101;
        public const int SERVER_NEWWINRECT       = 4102; 
        public const int SERVER_STARTVIDEOBOOST  = 4103;
        public const int SERVER_REGISTER         = 4104;
        public const int SERVER_UNREGISTER       = 4105;

        /// <summary>
        /// INTERN_ ids begin at 12288 (0x3000), a third range apart from both the CLIENT_ and
        /// SERVER_ values.
        /// </summary>
        public const int INTERN_NEWWIN_HANDLE    = 12288;
        public const int INTERN_PING             = 12289;

        /// <summary>
        /// Three Int16 fields with Pack=1 marshal as 6 contiguous bytes in the order major, minor,
        /// build.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]public struct VersionT
        {
            public Int16 nMajor;
            public Int16 nMinor;
            public Int16 nBuild;
        }

        /// <summary>
        /// Constants with the same names as VersionT's fields, holding 1, 0 and 0.
        /// </summary>
        public const int nMajor         = 1;
        public const int nMinor         = 0;
        public const int nBuild         = 0;

        //SERVICE COMMANDS
		//User defined message wm_user+ N where 0 < N < 0x3FFF
        public const int WM_USER        = 0x400;
        public const string DESKTOP_ID  = "Desktop";
        public const string MYDOCUMENT_ID = "MyDocuments";
        public const string MYMUSIC_ID = "MyMusic";
        public const string MYVIDEO_ID = "MyVideo";
        public const string MYPICTURE_ID = "MyPicture";
        public const string NORMAL_ID = "Normal";

        //VERSION 1.0.0.0
        [StructLayout(LayoutKind.Sequential, Pack=1)]public struct CommandT
        {
            /// <summary>
            /// A packed header of 12 bytes: three Int32 fields in this order with no padding.
            /// VirtualChannel passes it by ref to the native SendVCCommand, so reordering or
            /// retyping a field changes the bytes the native side receives.
            /// </summary>
            public Int32 nSeqNo;
            public Int32 nCommandId;
            public Int32 nDataSize;
        }
        
        //VERSION 1.0.0.0
        /* OBSOLETE */
        [StructLayout(LayoutKind.Sequential, Pack=1)]public struct OldXmppCommandT
        {
            public Int32 nSeqNo;
            public Int32 nCommandId;
            public Int32 nDataSize;     	
            public string data;
        }
        
        //VERSION USING XMPP-TRANSPORT
        [StructLayout(LayoutKind.Sequential, Pack=1)]public struct XmppCommandT
        {
            /// <summary>
            /// Unlike CommandT, the sequence value index is a string and there is no size field;
            /// the payload travels as the data string next to token, jid, url and fromAddr.
            /// </summary>
            public String index;
            public Int32 cmdId;
            public string data;     	
            public string token;
            public string jid;
            public string url;
            public string fromAddr;
        }

        public struct CapabilitiesT
        {
            /// <summary>
            /// Each permission is held in a char, not a bool.
            /// </summary>
            public char nIsRebootAllowed;
            public char nIsShutdownAllowed;
            public char nIsLogoffAllowed;
        }
        
        public struct VideoBoostReqT
        {
            public String FileName;
        };

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct ScrollInfoT
        {
            /// <summary>
            /// Two packed Int16 values take 4 bytes; positions outside -32768 to 32767 do not fit.
            /// </summary>
            public Int16 nXPos;
            public Int16 nYPos;
        }
        
        public struct SnapShotInfo
        {
            /// <summary>
            /// Five ints; unlike the packed structs around it, this one has no layout attribute.
            /// </summary>
            public int xPos;
            public int yPos;
            public int nWidth;
            public int nHeight;
            public int nZoomLevel;                 
        }
        
        [StructLayout(LayoutKind.Sequential, Pack=1)]public struct PageInfoT
        {
            /// <summary>
            /// Two ints, 8 bytes when packed.
            /// </summary>
            public int nWidth;
            public int nHeight;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]public struct ColorInfoT
        {
            /// <summary>
            /// Three ints of 12 bytes in total, so each colour channel has a full Int32 range
            /// rather than a byte.
            /// </summary>
            public int nRed;
            public int nGreen;
            public int nBlue;
        }

        public enum AppType 
            {
            /// <summary>
            /// Explicit values 0 to 3; APPTYPE_NONE is 0, which is also the value of a default,
            /// uninitialised AppType.
            /// </summary>
            APPTYPE_NONE = 0,
            APPTYPE_SERVICE = 1,
            APPTYPE_APPLICATION = 2,
            APPTYPE_EXPLORER = 3
            };
            
        public struct HistoryReqT
        {
            public int nFileType;
        }
        
        public struct ActiveWindowT
        {
            public int nWindowId;
            public int nIconIndex;
            public string WindowTitle;
        }

        public struct ObsoleteSearchFileReqT
        {
            /// <summary>
            /// Explicit lengths sit beside both strings, and nothing here keeps nFolderLen or
            /// nSearchStrLen equal to the actual string lengths.
            /// </summary>
            public int nFileType;
            public int nFolderLen;
            public int nSearchStrLen;
            public string FolderName;
            public string SearchString;
        }
        
        public class FileExplorerObseleteReqT //As it can have variable 'FileName' field
        {
            public int nFileType;
            public int nFileNameLen;
            public string FileName;
        }

        public class FileExplorerReqT //As it can have variable 'FileName' field
        {
            public int fileType;
            public int fileNameLen;
            public int offset;
            public int entries;
            public string fileName;
            public string orderBy;
            public string asc;

            /// <summary>
            /// Sets every string to empty rather than null, so string members of a freshly built
            /// request can be used without a null check; the int assignments only restate their
            /// default of 0.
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

        public class SearchReqT //As it can have variable field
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
            /// sequenceNumber is not assigned here and keeps the default 0; the strings start empty
            /// and moreTagNeeded starts false.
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

        public class FolderRecord //As it can have variable field
        {
            public int enable;
            public string folderpath;
            public string id;
        }

        public class IconRequest //As it can have variable field
        {
            public int II;
        }

        public struct CreateDirectoryReqT
        {
            public string directory;
        }

        public struct FileActionsReqT
        {
            public string fileName;
            public string destFolder;
        }

        public struct FileActionsResponseT
        {
            public int status; //0 ok, others failed
            public string error;//is required
            public string fileFailed;//may be there in some operations
        }

        public struct RenameFileReqT
        {
            public string fileName;
            public string newFileName;
        }

        public struct PrintFileReqT
        {
            public string PrinterName;
            public string FileName;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)] public struct RegisterCommandT
        {
            public string companionVersion;
            public string hostName;
            public string mac;
            public string os;
            public string osVersion;
        }

        public struct GetFileInfoReqT
        {
            public string fileName;
            public int skipMD5;
        }

        public struct GetFileInfoResT
        {
            public string fileName;
            public int fileType;
            /// <summary>
            /// size and modifiedDate are strings here, while FileInfoResponseT and
            /// FileUploadRequestT carry size as a long.
            /// </summary>
            public string size;
            public string modifiedDate;
            public string md5Hash;
        }

        public class TSPolicyValues
        {
            public int printingenabled;
            public int drivemapenabled;
        }

        public struct FileExplorerInfoT
        {            
            public Int32 nFileNameLen;
            public Int32 nFileType;
            public Int32 nAttribute;
            public Int32 nCategoryId;
            public Int32 nIconIndex;
            /// <summary>
            /// nFileSize is a long while the other numbers are Int32; nFileNameLen and nTagLen sit
            /// beside FileName and szTag with nothing keeping them in step.
            /// </summary>
            public long nFileSize;
            public Int32 nTagLen;
            public string szTag;
            public string szDateModified;
            public string FileName;
        }
        
        public struct FileInfoRequestT
        {
            public String filename;
            public Int32 chunksize;
        }

        public struct FileInfoResponseT
        {
            public Int32 TransId;
            /// <summary>
            /// Size is a long, so sizes beyond the Int32 range fit, while TransId and Chunks stay
            /// Int32.
            /// </summary>
            public long Size;
            public Int32 Chunks;
            public Int32 status;
            public String fileName;
        };

        /// <summary>
        /// FileUploadRecordT copies every field of this request except destination.
        /// </summary>
        public struct FileUploadRequestT
        {
            public String filename;
            public String destination;
            public Int32 transId;
            public long size;
            public Int32 chunks;
            public Int32 chunksize;
            public String md5Hash;
        };

        public class FileUploadRecordT
        {
            public string filename_org;
            public string filename_temp;
            public Int32 transid;
            public long size;
            public Int32 chunks;
            public Int32 chunksize;
            public string md5;

            /// <summary>
            /// Copies six request fields; destination is not copied, and filename_temp stays null
            /// after construction.
            /// </summary>
            public FileUploadRecordT(FileUploadRequestT request)
            {
                filename_org = request.filename;
                transid = request.transId;
                size = request.size;
                chunks = request.chunks;
                chunksize = request.chunksize;
                md5 = request.md5Hash;
            }
        };

        public struct FileUploadInitResponseT
        {
            public Int32 transId;
            public Int32 status;
        };

        public struct FileUploadDataResponseT
        {
            public Int32 transId;
            public Int32 chunkid;
            public Int32 status;
        };

        public struct FileUploadCompleteResponseT
        {
            public Int32 transId;
            public Int32 status;
        };

        public struct FileGetDataRequestT
        {
            public Int32 TransId;
            public Int32 ChunkId;
        };

        //For web upload and download
        public struct WebUploadDownloadReqT //As it can have variable filed
        {
            /// <summary>
            /// transId is a string here and in FileProgressResponseT and FilePostGetResponseT, but
            /// an Int32 in the chunked upload types.
            /// </summary>
            public string transId;
            public string fileName;
            public string webLocation;
        };

        public struct FileProgressResponseT
        {
            public string transId;
            public int progress;
        };

        public struct FilePostGetResponseT
        {
            public string transId;
            public int status; //0 ok, others failed
        };

        public class MediaFilePostParam //As it can have variable field
        {
            public string transId;
            public string fileName;
            public string webLocation;
        };

        //Used for adv client
        public struct MultipleFileActionsReqT
        {
            /// <summary>
            /// As a struct field, fileNames starts null unless assigned; FileActionsReqT carries a
            /// single name instead.
            /// </summary>
            public List<string> fileNames;
            public string destFolder;
        }

        public struct GetAdvIconReqT
        {
            public int iconIndex;
            public int width;
            public int height;
        }

        public class CancelDownload
        {
            public int transId;
        }

        public enum FileType
        {
            /// <summary>
            /// Value 8 is not defined; casting 8 still yields a FileType, but it matches no named
            /// member.
            /// </summary>
            MOREDATA = 1,
            RAWFILE = 2,
            FOLDER = 3,
            ALLFILES = 4,
            AUDIOFILES = 5,
            VIDEOFILES = 6,
            IMAGEFILES = 7,
            HISTORY_URL = 9,
        }

        /// <summary>
        /// Commands of the phone's file channel (WYSEB) by the names the handlers use. Each takes the
        /// value of the CLIENT_/SERVER_ constant it stands for; the four that have none take free
        /// numbers after CLIENT_STOP_DIRECTEDPRESENCE. This is the list a client follows.
        /// </summary>
        public enum CmdBase
        {
            /// <summary>
            /// Qualified with CommandInfo because the enum declares its own SERVER_INIT_CLIENT;
            /// unqualified, the name would refer to this member itself and fail to compile as a
            /// circular definition.
            /// </summary>
            SERVER_INIT_CLIENT = CommandInfo.SERVER_INIT_CLIENT,
            /// <summary>
            /// Unqualified names such as SERVER_DESTROY_CLIENT resolve to the CommandInfo
            /// constants, because the enum has no member of that name.
            /// </summary>
            CLIENT_DESTROY = SERVER_DESTROY_CLIENT,
            SERVER_GETSERVERCAPABILITES = CLIENT_GETCAPABILITIES,
            SERVER_LOGOFFSYSTEM = CLIENT_LOGOFF,
            SERVER_SHUTDOWNSYSTEM = CLIENT_SHUTDOWN,
            SERVER_RESTARTSYSTEM = CLIENT_RESTART,
            /// <summary>
            /// SERVER_SHOWWINDOW and CLIENT_SHOWWINDOW share the value 22, so a switch over CmdBase
            /// cannot have separate cases for both, and ToString may report either name.
            /// </summary>
            SERVER_SHOWWINDOW = CommandInfo.CLIENT_SHOWWINDOW,
            CLIENT_GETBASEFOLDERLIST = CLIENT_FILEEXPLORE,
            CLIENT_GETICONDATA = CLIENT_GETICON,
            CLIENT_SHOWACTIVEWINDOW = CLIENT_GETACTIVEWIN,
            CLIENT_SHOWWINDOW = CommandInfo.CLIENT_SHOWWINDOW,
            CLIENT_GETALLPROGRAMS = CLIENT_GETSTARTMENU,
            CLIENT_LAUNCHAPP = CommandInfo.CLIENT_LAUNCHAPP,
            CLIENT_SEARCHFILE = CommandInfo.CLIENT_SEARCHFILE,
            CLIENT_STOPSEARCH = CLIENT_CANCELSEARCH,
            CLIENT_GETMRUAPPLICATION = CLIENT_GETMRULIST,
            CLIENT_GETRAWFILEINFO = CommandInfo.CLIENT_GETRAWFILEINFO,
            CLIENT_STARTVIDEOBOOST = CommandInfo.CLIENT_STARTVIDEOBOOST,
            CLIENT_STOPTVIDEOBOOST = CLIENT_STOPVIDEOBOOST,
            CLIENT_VIDEOSEEK = CLIENT_SEEKVIDEOBOOST,
            CLIENT_GETRAWFILEDATA = CommandInfo.CLIENT_GETRAWFILEDATA,
            CLIENT_GETPRINTERS = CommandInfo.CLIENT_GETPRINTERS,
            CLIENT_PRINTFILE = CommandInfo.CLIENT_PRINTFILE,
            CLIENT_GETTSPOLICY = CommandInfo.CLIENT_GETTSPOLICY,
            CLIENT_HTTPPOSTFILE = CommandInfo.CLIENT_HTTPPOSTFILE,
            CLIENT_UPLOADINIT = CommandInfo.CLIENT_UPLOADINIT,
            CLIENT_UPLOAD = CommandInfo.CLIENT_UPLOAD,
            CLIENT_UPLOAD_COMPLETE = CLIENT_UPLOADFINISHED,
            CLIENT_MOVEFILE = CommandInfo.CLIENT_MOVEFILE,
            CLIENT_DELETEFILE = CommandInfo.CLIENT_DELETEFILE,
            CLIENT_RENAMEFILE = CommandInfo.CLIENT_RENAMEFILE,
            CLIENT_COPYFILE = CLIENT_COPYPASTE,
            CLIENT_CREATEDIRECTORY = CLIENT_MKDIR,
            CLIENT_HTTPGETFILE = CommandInfo.CLIENT_HTTPGETFILE,
            CLIENT_GETFILEFOLDERLIST = CLIENT_ADV_FILEEXPLORE,
            CLIENT_SEARCHFILE2 = CLIENT_ADV_SEARCHFILE,
            CLIENT_GETFILEINFO = CommandInfo.CLIENT_GETFILEINFO,
            CLIENT_GETADVICONDATA = CLIENT_ADV_GETICON,
            CLIENT_CANCELDOWNLOAD = CLIENT_CANCEL_GETRAWFILEDATA,
            CLIENT_ECHODATA = CLIENT_PING,
            CLIENT_FILESHARE = CLIENT_SHAREFILE,
            /// <summary>
            /// 72 to 75 do not come from CommandInfo constants; a new CLIENT_ constant at one of
            /// these numbers would give two meanings to one value.
            /// </summary>
            CLIENT_PROGRESS = 72,
            CLIENT_PRINTSTATUS = 73,
            CLIENT_VIDEOPAUSE = 74,
            CLIENT_VIDEOPLAY = 75
        }

        /// <summary>
        /// Commands of the control port (PocketCloudService.ProcessCommands), as ServiceAppComm numbers them.
        /// </summary>
        public enum COMMAND_ID
        {
            /// <summary>
            /// Mirrors ServiceAppComm's CMD_ values 1 and 3 to 12; CMD_CONNECT (2) has no member
            /// here, so casting 2 yields an unnamed COMMAND_ID.
            /// </summary>
            CMD_LOGIN = ServiceAppComm.CMD_LOGIN,
            CMD_DESTROY = ServiceAppComm.CMD_DESTROY,
            CMD_GETSERVICESTATUS = ServiceAppComm.CMD_GETSTATE,
            CMD_VCCONNECT = ServiceAppComm.CMD_VIRTUALCHANNEL,
            CMD_SETVNCPORT = ServiceAppComm.CMD_SETVNCPORT,
            CMD_REGISTER_SERVICETYPE = ServiceAppComm.CMD_SAVESTARTUPSETTINGS,
            CMD_SETNOTIFICATIONPORT = ServiceAppComm.CMD_SETNOTIFYPORT,
            CMD_FS_SAVEFOLDERDETAILS = ServiceAppComm.CMD_SAVEFOLDERCONFIG,
            CMD_SAVEFBENABLESETTINGS = ServiceAppComm.CMD_SAVEFBENABLESETTINGS,
            CMD_SAVEDEBUGSETTINGS = ServiceAppComm.CMD_CHANGEDEBUGSETTINGS,
            CMD_UPDATE_PRESENCE = ServiceAppComm.CMD_UPDATEPRESENCE
        }

        /// <summary>
        /// StartupType of the configuration: sign in when the service starts.
        /// </summary>
        public enum PCCStartupSettings
        {
            LOGIN_ON_STARTUP = 1
        }

        /// <summary>
        /// Result of VideoBoost.StartVideoStreaming and SeekVideoStream; any other value is sent to the
        /// client as the error status.
        /// </summary>
        public enum VbstatusError
        {
            COMPLETED = 0,
            FILE_NOT_FOUND = 1,
            NOT_A_VIDEO = 2,
            TRANSCODER_FAILED = 3,
            SEGMENT_FAILED = 4
        }

        /// <summary>
        /// Error codes that a search sends to the client.
        /// </summary>
        public enum Error
        {
            NO_ERROR = 0,
            OPEN_DOCUMENT_FOLDER_NOT_FOUND = 1,
            OPEN_DOCUMENT_NO_FRAGMENTS_FOUND = 2
        }

        public enum FileErrors
        {
            /// <summary>
            /// Only success is named; any nonzero code has no member.
            /// </summary>
            ERROR_SUCCESS = 0
        }

        /// <summary>
        /// Where a channel command goes; passed as SendVirtualChannelCommand's timeout argument.
        /// </summary>
        public enum Target
        {
            TARGET_APPWINDOW = -1
        }

        /// <summary>
        /// Search results go out under the search command's id.
        /// </summary>
        public enum COMMAND_TYPE
        {
            /// <summary>
            /// Equal to CLIENT_SEARCHFILE (25), so results carry the same id as that request;
            /// CLIENT_ADV_SEARCHFILE (60) has no member here.
            /// </summary>
            SEND_SEARCH_RESULT = CLIENT_SEARCHFILE
        }

        /// <summary>
        /// True only for CLIENT_GETICON (17), CLIENT_GETRAWFILEDATA (43) and CLIENT_ADV_GETICON
        /// (63); every other id, including unknown and SERVER_ ones, gives false. A command whose
        /// reply carries binary data is reported as such only once it is listed here.
        /// </summary>
        public static bool IsResposeHasBinaryData(int commandId)
        {
            if(commandId == CLIENT_GETICON || 
               commandId == CLIENT_GETRAWFILEDATA || 
               commandId == CLIENT_ADV_GETICON)
            {
                return true;
            }

            return false;
        }
        //For file share
        public struct FileShareResT
        {
            public string key;
            public int status;
        }
    }
}
