/*
 * Caches file icons and thumbnails and hands them out by integer key, the key being a hash of the
 * image. On newer Windows versions, GetFileIconIndex computes a key at once from a 32x32 native
 * image and queues a larger fetch for that key. A background thread works through that queue with
 * the native ServerNetworkInterface object, stores each result in the in-memory table and as a
 * file in the icon cache folder, and then signals iconAvailEvent. GetIconData resolves a key from
 * the table, then from the cache files, waiting on the worker when needed, and otherwise falls
 * back to the default icon. On older versions the shell icon is hashed and stored synchronously,
 * and a second thread trims the cache folder once at construction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Collections;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace PocketCloudAgent
{


    public class IconHelper: IDisposable
    {
        /// <summary>
        /// Handle to the native helper created in the constructor; every GetThumbnail and GetIcon
        /// call passes it, and Dispose destroys it and resets it to zero.
        /// </summary>
        private IntPtr nativeObject = IntPtr.Zero;

        [DllImport("ServerNetworkInterface.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateIconHelperObject();

        [DllImport("ServerNetworkInterface.dll")]
        private static extern void DestroyIconHelper(IntPtr obj);

        [DllImport("ServerNetworkInterface.dll")]
        private static extern IntPtr GetThumbnail(IntPtr obj, byte[] filename, int length, int width, int height);

        [DllImport("ServerNetworkInterface.dll")]
        private static extern IntPtr GetIcon(IntPtr obj, byte[] filename, int length, int width, int height);


        /// <summary>
        /// With SHGFI_USEFILEATTRIBUTES and FILE_ATTRIBUTE_NORMAL the shell picks the icon from the
        /// name as if it were a normal file, so the path need not exist. The flag values are
        /// distinct bits, so adding them sets each one.
        /// </summary>
        private Icon GetFileIcon(string name, IconSize size, bool linkOverlay) {
            ShellHelper.SHFILEINFO shfi = new ShellHelper.SHFILEINFO();
            uint flags = ShellHelper.SHGFI_ICON | ShellHelper.SHGFI_USEFILEATTRIBUTES;
            if (linkOverlay) flags += ShellHelper.SHGFI_LINKOVERLAY;
            if (IconSize.Small == size)  flags += ShellHelper.SHGFI_SMALLICON; else flags += ShellHelper.SHGFI_LARGEICON;
            ShellHelper.SHGetFileInfo(name, ShellHelper.FILE_ATTRIBUTE_NORMAL, ref shfi, (uint)Marshal.SizeOf(shfi), flags);
            // The icon is cloned before its handle is destroyed, so the returned Icon does not
            // depend on the destroyed shell handle.
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
            User32.DestroyIcon(shfi.hIcon);
            return icon;
        }

        /// <summary>
        /// Unlike GetFileIcon, this passes no file attributes and no SHGFI_USEFILEATTRIBUTES, so
        /// the shell inspects the real path. Any exception yields null; GetFileIconIndexFromWinXP
        /// then fails on the null and returns the default index.
        /// </summary>
        public static Icon GetSpecialFolderIcon(string name, IconSize size) {
            try {
                uint flags = ShellHelper.SHGFI_ICON;
                if (IconSize.Small == size) flags += ShellHelper.SHGFI_SMALLICON; else flags += ShellHelper.SHGFI_LARGEICON;
                ShellHelper.SHFILEINFO shfi = new ShellHelper.SHFILEINFO();
                ShellHelper.SHGetFileInfo(name, 0, ref shfi, (uint)Marshal.SizeOf(shfi), flags);
                Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
                User32.DestroyIcon(shfi.hIcon);
                return icon;
            } catch (Exception ) { }
            return null;
        }


        private int index = 2;
        /// <summary>
        /// Key of the bundled default icon, set by StoreDefaultIcon in the constructor; it stays -1
        /// if that store throws.
        /// </summary>
        private int defaultIconIndex = -1;
        /// <summary>
        /// Maps an int key to an IconInformation. Every access goes through the three helpers
        /// below, under iconTableSyncObject, because the worker thread writes the table while
        /// callers read it.
        /// </summary>
        private System.Collections.Hashtable iconTable = new System.Collections.Hashtable();
        private Object iconTableSyncObject = new Object();

        private class IconInformation {
            /// <summary>
            /// Decides the output format in GetIconData (JPEG if true, PNG otherwise) and the cache
            /// file extension (.thumb or .icon).
            /// </summary>
            public bool isThumbNail;
            public Bitmap bitmap;
        }

        /// <summary>
        /// Pending IconMessageQueueData fetches, guarded by iconMessageLock. The worker peeks the
        /// front item and StoreIconToQueue dequeues it, so an item stays counted until it has been
        /// handled.
        /// </summary>
        public System.Collections.Queue  iconMessageQueue = new Queue();
        public Object iconMessageLock = new Object();
        /// <summary>
        /// Set after each successful store so that a GetIconData waiter can recheck the table. As
        /// an AutoResetEvent, one Set releases only one waiter; the others time out after their
        /// 1000 ms wait and recheck.
        /// </summary>
        public AutoResetEvent iconAvailEvent = new AutoResetEvent(false);
        public bool isIconHelperRunning = true;
        /// <summary>
        /// Set by FetchIcon to wake the worker when it is waiting on an empty queue.
        /// </summary>
        public AutoResetEvent iconFetchEvent = new AutoResetEvent(false);

        /// <summary>
        /// Read from the "IconCache" config value when the worker starts; until then it is empty,
        /// and the file save and load methods do nothing and return null.
        /// </summary>
        private String iconcache_location = "";
        public IconHelper() {
            // The native object and the default icon are created before the threads start, because
            // the worker calls into the native object and every failure path returns
            // defaultIconIndex.
            nativeObject = CreateIconHelperObject();
            StoreDefaultIcon();
            Thread thread = new Thread(new ParameterizedThreadStart(IconProcessingThread));
            // Both threads are background threads, so they do not keep the process alive on exit.
            thread.IsBackground = true;
            thread.Start(this);

            Thread threadCleanup = new Thread(new ParameterizedThreadStart(IconCleanupThread));
            threadCleanup.IsBackground = true;
            threadCleanup.Start(this);

        }

        public static void IconCleanupThread(object paramter) {
            // We want to clean up the store icons if they are more then 50 Mb or 52428800 bytes
            // Only do this upon agent startup
            try {
                String iconcachedir = Utility.GetValueFromConfigFile("IconCache");
                if (iconcachedir == null) return;
                DirectoryInfo info = new DirectoryInfo(iconcachedir);
                // GetFiles lists only the top level of the folder. A file whose Length throws is
                // left out of the total.
                FileInfo[] files = info.GetFiles();
                long iconFileSize = 0;
                foreach (FileInfo file in files) {
                    try {
                        iconFileSize += file.Length;
                    } catch { }
                }
                if (iconFileSize > (50 * 1024 * 1024)) {
                    IComparer comparer = new LastWriteTimeComparer(false);
                    // With descOrder false, the files are sorted by last write time in ascending
                    // order, so the oldest come first.
                    Array.Sort(files, comparer);
                    // The counter is tested after each delete and decremented after the test, so
                    // files.Length/2 + 1 of the oldest files are deleted. For example, with 10
                    // files, 6 are deleted, and with 1 file, that file is deleted.
                    int deleteCount = (files.Length/2);
                    foreach (FileInfo file in files) {
                        try {
                            file.Delete();
                        } catch{}
                        if (deleteCount-- == 0) break;
                    }
                }
            } catch {
            }
        }

        private class LastWriteTimeComparer : System.Collections.IComparer {
            private bool descOrder;
            public LastWriteTimeComparer(bool desc) {
                this.descOrder = desc;
            }
            public int Compare(Object info1, Object info2) {
                FileSystemInfo first = info1 as FileSystemInfo;
                FileSystemInfo second = info2 as FileSystemInfo;
                // A null or non-FileSystemInfo argument counts as DateTime.MinValue, so it sorts
                // before any real file in ascending order.
                DateTime firstAt = first == null ? DateTime.MinValue : first.LastWriteTime;
                DateTime secondAt = second == null ? DateTime.MinValue : second.LastWriteTime;
                if (descOrder) {
                    if (firstAt < secondAt) return 1;
                    if (firstAt > secondAt) return -1;
                } else {
                    if (firstAt > secondAt) return 1;
                    if (firstAt < secondAt) return -1;
                }
                return 0;
            }
        }


        /// <summary>
        /// Thread entry point; the parameter must be the IconHelper instance. An exception that
        /// escapes the loop is logged and ends the worker, and after that nothing drains the queue.
        /// </summary>
        public static void IconProcessingThread(object paramter) {
            try {
                IconHelper thisObj = (IconHelper)paramter;
                thisObj.ProcessIconFetchMessages();

            } catch (Exception e) {
                Utility.LogMessage("IconProcessingThread :" + e.Message);
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for any exception, so callers cannot tell the
        /// two apart.
        /// </summary>
        private Object GetItemFromIconTable(int key) {
            try {
                lock (iconTableSyncObject) {
                    return iconTable[key];
                }
            } catch (Exception) { }
            return null;
        }

        private void AddItemToIconTable(int key, Object data) {
            try {
                lock (iconTableSyncObject) {
                    iconTable[key] = data;
                }
            } catch { }
        }

        private bool ContainsItemInIconTable(int key) {
            try {
                lock (iconTableSyncObject) {
                    return iconTable.Contains(key);
                }
            } catch (Exception) { }
            return false;
        }
        private int GetMessageIconCount() {
            try {
                lock (iconMessageLock) {
                    return iconMessageQueue.Count;
                }
            } catch (Exception) { }
            return 0;
        }

        /// <summary>
        /// Peek rather than Dequeue: the item stays in the queue, so GetMessageIconCount still
        /// counts it while StoreIconToQueue works on it.
        /// </summary>
        private IconMessageQueueData GetMessageDataFromQueue() {
            try {
                lock (iconMessageLock) {
                    return (IconMessageQueueData)iconMessageQueue.Peek();
                }
            } catch { }
            return null;
        }
        private void AddMessageDataToQueue(IconMessageQueueData data) {
            try {
                lock (iconMessageLock) {
                    iconMessageQueue.Enqueue(data);
                }
            } catch { }
        }
        private void PopItemFromFront() {
            try {
                lock (iconMessageLock) {
                    iconMessageQueue.Dequeue();
                }
            } catch { }
        }

        public class IconMessageQueueData {
            public int iconindex;
            public String filepath;
        }

        public void ProcessIconFetchMessages() {
            iconcache_location = Utility.GetValueFromConfigFile("IconCache");
            while (isIconHelperRunning) {
                try {
                    // The event is reset before waiting when the queue is empty. The 5000 ms
                    // timeout makes the loop recheck the queue and isIconHelperRunning at least
                    // every five seconds.
                    if (GetMessageIconCount() <= 0) {
                        iconFetchEvent.Reset();
                        iconFetchEvent.WaitOne(5000, false);
                    }
                    if (GetMessageIconCount() > 0) {
                        try {
                            IconMessageQueueData data = GetMessageDataFromQueue();
                            // StoreIconToQueue pops the item, whether it is stored or not.
                            StoreIconToQueue(data.iconindex, data.filepath);
                        } catch { }
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Only queues the request and wakes the worker; the result is always 0, whatever happened.
        /// Results are found later through GetIconData with the same iconindex.
        /// </summary>
        public int FetchIcon(int iconindex, String filepath) {
            try {
                IconMessageQueueData data = new IconMessageQueueData();
                data.filepath = filepath;
                data.iconindex = iconindex;
                AddMessageDataToQueue(data);
                iconFetchEvent.Set();
            } catch (Exception e) {
                Utility.LogMessage("FetchIcon exception: " + e.Message);
            }
            return 0;
        }

        public void Dispose() {
            Dispose(true);
        }

        protected virtual void Dispose(Boolean bDisposing) {
            try {
                // Clearing the flag ends the worker loop at its next check, which is at most one
                // 5000 ms wait later.
                isIconHelperRunning = false;
                // nativeObject is zeroed after it is destroyed, so a second Dispose or the
                // finalizer does not destroy it again.
                if (nativeObject != IntPtr.Zero) {
                    DestroyIconHelper(nativeObject);
                    nativeObject = IntPtr.Zero;
                }
                if (bDisposing) {
                    GC.SuppressFinalize(this);
                }
            } catch (Exception) { }
        }

        ~IconHelper() {
            Dispose(false);
        }

        /**
         * Method to Store the default iconData to the hash table
         */
        private void StoreDefaultIcon() {
            try {
                Bitmap icondata = PocketCloudAgent.Resource.deficon;
                // Stored with thumbnail false, so the default icon is served as PNG.
                defaultIconIndex = StoreIconToHashTable(icondata, false );
            } catch (Exception ) { }
        }


        internal static class BitmapIntf {
            [DllImport("gdi32", EntryPoint = "GetObject", CharSet = CharSet.Auto)]
            public static extern Int32 GetObjectBitmap(IntPtr hObject, Int32 nCount, ref BITMAP lpObject);

            [DllImport("gdi32.dll")]
            internal static extern bool DeleteObject(IntPtr hObject);

            [StructLayout(LayoutKind.Sequential)]
            public struct BITMAP {
                public Int32 bmType;
                public Int32 bmWidth;
                public Int32 bmHeight;
                public Int32 bmWidthBytes;
                public UInt16 bmPlanes;
                public UInt16 bmBitsPixel;
                public IntPtr bmBits;
            }
        }

        /// <summary>
        /// Wraps the DIB pixels in a temporary Bitmap and draws them into a Bitmap that owns its
        /// own memory, and only then deletes the HBITMAP. The result does not use the native pixels
        /// after DeleteObject. The handle is consumed, so callers must not use it afterwards.
        /// </summary>
        public Bitmap CopyHBitmapToBitmap( IntPtr nativehbitmap, bool rotate ) {
            BitmapIntf.BITMAP bmp = new BitmapIntf.BITMAP();
            BitmapIntf.GetObjectBitmap(nativehbitmap, Marshal.SizeOf(bmp), ref bmp);
            // The stride of bmWidth * 4 assumes 32 bits per pixel with a pixel pointer in bmBits.
            Bitmap sourceBitmap = new Bitmap(bmp.bmWidth, bmp.bmHeight, bmp.bmWidth * 4, PixelFormat.Format32bppArgb, bmp.bmBits);
            Bitmap resultBitmap = new Bitmap(bmp.bmWidth, bmp.bmHeight, PixelFormat.Format32bppArgb);
            Graphics graphics = Graphics.FromImage(resultBitmap);
            graphics.DrawImage(sourceBitmap, 0, 0);
            graphics.Dispose();
            sourceBitmap.Dispose();
            BitmapIntf.DeleteObject(nativehbitmap);
            // Rotate180FlipX turns the image upside down, a vertical flip; it is applied only when
            // the image came from the icon fallback.
            if(rotate) resultBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
            return resultBitmap;
        }



        /// <summary>
        /// The key is taken from a hash of a 32x32 resize, but the bitmap stored is the original.
        /// The first bitmap stored under a key is kept, and later calls with an image that gives
        /// the same key return that key and store nothing.
        /// </summary>
        public int StoreIconToHashTable(Bitmap bitmap, bool thumbnail) {
            ImageConverter converter = new ImageConverter();
            Byte[] data = converter.ConvertTo(ResizeBitmap(bitmap, 32, 32), typeof(Byte[])) as Byte[];
            SHA256Managed sha256_ = new SHA256Managed();
            byte[] hashValue_ = sha256_.ComputeHash(data);
            string strHash = Convert.ToBase64String(hashValue_);
            // The SHA-256 bytes are Base64-encoded and then reduced to 32 bits with
            // string.GetHashCode, so different images can share a key.
            Int32 key = strHash.GetHashCode();

            // The sign is flipped to make the key non-negative. Negating int.MinValue under
            // unchecked arithmetic leaves it unchanged.
            if (key < 0) key = -key;
            if (ContainsItemInIconTable(key)) return key;
            IconInformation iconinfo = new IconInformation();

            iconinfo.bitmap = bitmap;
            iconinfo.isThumbNail = thumbnail;
            AddItemToIconTable(key, iconinfo);
            return key;
        }


        /// <summary>
        /// The minor-version test applies to every major version of 6 or more. So 6.1 takes the
        /// Win7 path, while 6.0 and, for example, 10.0 take the XP path.
        /// </summary>
        public int GetFileIconIndex( String filepath ) {
            if (Environment.OSVersion.Version.Major >= 6) {
                if (Environment.OSVersion.Version.Minor >= 1) {
                    return GetFileIconIndexFromWin7(filepath);
                }
                return GetFileIconIndexFromWinXP(filepath);
            }
            return GetFileIconIndexFromWinXP(filepath);

        }

        // Only used for xp
        public int GetFileIconIndexFromWinXP(String filepath) {
            try {
                Icon largeIcon;
                // A folder takes the shell icon of its real path; anything else gets the icon
                // chosen by its name. Either way the key is computed and stored synchronously.
                if (Utility.IsFileOrDirectory(filepath) == CommandInfo.FileType.FOLDER) {
                    largeIcon = GetSpecialFolderIcon(filepath, IconHelper.IconSize.Large);
                } else {
                    largeIcon = GetFileIcon(filepath, IconHelper.IconSize.Large, false);
                }

                Bitmap bitmap = largeIcon.ToBitmap();

                return StoreIconToHashTable(bitmap, false);
            } catch (Exception e) {
                Utility.LogMessage("GetFileIconIndexFromWinXP : " + e.Message);
            }
            return defaultIconIndex;
        }

        /// <summary>
        /// Stretches the bitmap to exactly nWidth by nHeight, with no regard to its aspect ratio;
        /// the input bitmap is left as it is.
        /// </summary>
        public Bitmap ResizeBitmap(Bitmap b, int nWidth, int nHeight) {
            Bitmap result = new Bitmap(nWidth, nHeight);
            using (Graphics g = Graphics.FromImage(result)) {
                g.DrawImage(b, 0, 0, nWidth, nHeight);
            }
            return result;
        }

        /// <summary>
        /// Same reduction as StoreIconToHashTable, but it hashes the bitmap as it is, without
        /// resizing, and stores nothing.
        /// </summary>
        public int CalculateIconHashIndex( Bitmap bitmap) {
            ImageConverter converter = new ImageConverter();
            Byte[] data = converter.ConvertTo(bitmap , typeof(Byte[])) as Byte[];
            SHA256Managed sha256_ = new SHA256Managed();
            byte[] hashValue_ = sha256_.ComputeHash(data);
            string strHash = Convert.ToBase64String(hashValue_);
            Int32 key = strHash.GetHashCode();

            if (key < 0) key = -key;
            return key;
        }

        /// <summary>
        /// Runs on the worker thread. When the code fell back to the 96x96 icon, isIcon triggers
        /// the flip, and the saved isThumbNail is its inverse.
        /// </summary>
        public int StoreIconToQueue(int iconindex, String filepath) {
            try {
                bool isIcon = false;

                Bitmap bitmap;
                IntPtr nativehandle = IntPtr.Zero;
                byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(filepath);

                // Tries a 512x512 thumbnail first, and falls back to a 96x96 icon only when the
                // native call returns a zero handle.
                nativehandle = GetThumbnail(nativeObject, pathBytes, pathBytes.Length, 512, 512);
                if ( nativehandle == IntPtr.Zero ) {
                    isIcon = true;
                    nativehandle = GetIcon(nativeObject, pathBytes, pathBytes.Length, 96, 96);
                }
                if (nativehandle != IntPtr.Zero) {
                    bitmap = CopyHBitmapToBitmap(nativehandle, isIcon);
                    // A non-zero handle from GetThumbnail counts as a thumbnail only for a file
                    // that Utility reports as video or audio, or for a .jpg file. A folder or
                    // shortcut never counts. For example, a thumbnail of a .png file is stored as
                    // an icon, saved as .icon and served as PNG.
                    bool isThumbNail = !isIcon;
                    if (isThumbNail) {
                        if (Utility.IsFileOrDirectory(filepath) == CommandInfo.FileType.FOLDER || FileHelper.IsShortcutFile(filepath) ) {
                            isThumbNail = false;
                        } else if (!Utility.IsOfFileType( filepath, CommandInfo.FileType.VIDEOFILES) && !Utility.IsOfFileType(filepath, CommandInfo.FileType.AUDIOFILES)) {
                            string fileExtension = Path.GetExtension(filepath);
                            if (!fileExtension.Equals(".jpg", StringComparison.CurrentCultureIgnoreCase)) {
                                isThumbNail = false;
                            }
                        }
                    }
                    IconInformation iconinfo = new IconInformation();
                    // The table keeps a clone, while the original is written to disk, so the
                    // cached bitmap and the saved bitmap are separate objects.
                    iconinfo.bitmap = (Bitmap)bitmap.Clone();
                    iconinfo.isThumbNail = isThumbNail;
                    // The table entry is added before the event is set, because waiters in
                    // GetIconData check the table once the wait ends.
                    AddItemToIconTable(iconindex, iconinfo);
                    PopItemFromFront();
                    SaveIconDataToFile(iconindex, isThumbNail, bitmap);
                    Utility.LogMessage("Wrote icon with index  " + iconindex + " to file");
                    iconAvailEvent.Set();
                    return iconindex;

                }

            } catch (Exception e) {
                Utility.LogMessage("GetFileIconIndexFromWin7 : " + e.Message);
            }
            // Not stored: the item leaves the queue all the same, and its waiters take the default.
            PopItemFromFront();
            return defaultIconIndex;
        }

        // XP to win7 Need to call different method
        public int GetFileIconIndexFromWin7(String filepath) {
            try {
                bool isIcon = false;

                Bitmap bitmap;
                IntPtr nativehandle = IntPtr.Zero;
                byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(filepath);

                nativehandle = GetThumbnail(nativeObject, pathBytes, pathBytes.Length, 32, 32);
                if ( nativehandle == IntPtr.Zero ) {
                    isIcon = true;
                    nativehandle = GetIcon(nativeObject, pathBytes, pathBytes.Length, 32, 32);
                }
                if (nativehandle != IntPtr.Zero) {
                    bitmap = CopyHBitmapToBitmap(nativehandle, isIcon);
                    int  iconindex = CalculateIconHashIndex( bitmap);
                    if (!ContainsItemInIconTable(iconindex)) {
                        FetchIcon( iconindex, filepath );
                    }
                    return iconindex;
                }
            
            } catch (Exception e) {
                Utility.LogMessage("GetFileIconIndexFromWin7 : " + e.Message);
            }
            return defaultIconIndex;
        }


        /// <summary>
        /// An existing file is not overwritten, so the first image saved for an index stays on disk
        /// even when a later one has a different thumbnail flag.
        /// </summary>
        private void SaveIconDataToFile(int index, bool thumbnail, Bitmap bitmap ) {
            try {
                String strPath = iconcache_location;
                if (Utility.IsStringEmpty(strPath)) return;
                if (thumbnail) {
                    strPath = Path.Combine(strPath, index.ToString() + ".thumb");
                } else {
                    strPath = Path.Combine(strPath, index.ToString() + ".icon");
                }
                if (!File.Exists(strPath)) {
                    bitmap.Save(strPath);
                }
            } catch { }
        }

        /// <summary>
        /// ".icon" wins when both files exist. The bitmap is a copy, so the file is closed again.
        /// </summary>
        private IconInformation GetIconDataFromFile(int index) {
            try {
                IconInformation iconinfo = new IconInformation();
                String strPath = iconcache_location;
                if ( Utility.IsStringEmpty(strPath) ) {
                    Utility.LogMessage("GetIconDataFromFile: cannot locate icon cache");
                    return null;
                }
                String iconfilename = Path.Combine(strPath, index.ToString() + ".icon");
                String thumbfilename = Path.Combine(strPath, index.ToString() + ".thumb");
                if ( File.Exists(iconfilename)) {
                    using (Image image = Image.FromFile(iconfilename)) iconinfo.bitmap = new Bitmap(image);
                    iconinfo.isThumbNail = false;
                } else if (File.Exists(thumbfilename)) {
                    using (Image image = Image.FromFile(thumbfilename)) iconinfo.bitmap = new Bitmap(image);
                    iconinfo.isThumbNail = true;
                } else {
                    Utility.LogMessage("GetIconDataFromFile: cannot locate " + iconfilename);
                    Utility.LogMessage("GetIconDataFromFile: cannot locate " + thumbfilename);
                    return null;
                }
                return iconinfo;
            } catch (Exception e) {
                Utility.LogMessage("GetIconDataFromFile( " + index + ")" + e.Message );
            }
            return null;
        }


        /// <summary>
        /// Returns the requested index and the encoded image, or the default icon through a
        /// recursive call. The search order is: the table, then the cache files, then waits of up
        /// to 1000 ms on iconAvailEvent while the queue is not empty. After that comes the files
        /// again, and then up to four more file reads 500 ms apart.
        /// </summary>
        public int GetIconData(int index, int width, int height, out Byte[] icon_buffer) {
            try {
                Utility.LogMessage("Retreiving icon data with index = " + index);
                IconInformation iconinfo = (IconInformation)GetItemFromIconTable(index);
                if ( iconinfo == null ) {
                    iconinfo = GetIconDataFromFile(index);
                    if ( iconinfo == null ) {
                        // The loop ends when the key appears in the table or the queue is empty.
                        // An empty queue means no pending fetch can still produce the key.
                        while (!ContainsItemInIconTable(index)) {
                            Utility.LogMessage("Could not find the icon with index(waiting for 1000ms): " + index);
                            if (GetMessageIconCount() > 0) {
                                iconAvailEvent.WaitOne(1000, false);
                                Utility.LogMessage("Wait complete: " + index);
                            } else {
                                iconinfo = (IconInformation)GetItemFromIconTable(index);
                                break;
                            }
                            iconinfo = (IconInformation)GetItemFromIconTable(index);
                            if (iconinfo != null ) break;
                        }
                        if (iconinfo == null) {
                            iconinfo = GetIconDataFromFile(index);
                            if (iconinfo == null) {
                                int retryCount = 0;
                                Utility.LogMessage("GetIconData: No icon found. Waiting for service to generate " + index);
                                //Let the icon generated code store it in cache
                                do {
                                    Thread.Sleep(500);
                                    iconinfo = GetIconDataFromFile(index);
                                    retryCount++;
                                } while (iconinfo == null && retryCount < 4);
                                if (iconinfo == null) {
                                    Utility.LogMessage("GetIconData: No icon found. Sending stock icon " + index);
                                    return GetIconData(defaultIconIndex, width, height, out icon_buffer);
                                }
                            }
                        }
                    }
                }

                Bitmap cachedBitmap = iconinfo.bitmap;
                Bitmap bitmap;
                Size iconsize = new Size(width, height);
                // A cached image of another size is redrawn into a new 32bpp ARGB bitmap of the
                // requested size with high-quality bicubic scaling. An image of the right size is
                // encoded as it is.
                if ( cachedBitmap.Size != iconsize ) {
                    bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    Graphics g = Graphics.FromImage(bitmap);
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;                    
                    g.DrawImage(cachedBitmap, 0, 0, width, height);
                    g.Dispose();
                } else {
                    bitmap = cachedBitmap;
                }
                ImageConverter converter = new ImageConverter();
                converter.ConvertTo(bitmap, typeof(byte[]));
                MemoryStream stream = new MemoryStream();
                // Thumbnails are encoded as JPEG and icons as PNG, which keeps the icon
                // transparency.
                if(iconinfo.isThumbNail) {
                    bitmap.Save(stream, ImageFormat.Jpeg);
                } else {
                    bitmap.Save(stream, ImageFormat.Png);
                }
                // Only the temporary resized bitmap is disposed; the cached bitmap stays in the
                // table for later requests.
                if (bitmap != cachedBitmap) bitmap.Dispose();
                icon_buffer = stream.ToArray();
                return index;
            } catch (Exception e) {
                Utility.LogMessage("GetIconData : " + e.Source + " : " + e.Message);
            }
            // When the default icon itself fails, the caller gets a null buffer and
            // defaultIconIndex, instead of another recursive call.
            if ( defaultIconIndex == index ) {
                icon_buffer = null;
                return defaultIconIndex;
            }
            Utility.LogMessage("GetIconData : Sending default icon " + index);
            return GetIconData(defaultIconIndex, width, height, out icon_buffer);
        }
        public enum IconSize {
            Large = 0,
            Small = 1
        }

        public enum FolderType {
            Open = 0,
            Closed = 1
        }
    }
}
