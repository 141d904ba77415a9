using System;
using System.Runtime.InteropServices;


/**
  * Provides methods of the User32 native library.
 */

namespace PocketCloudAgent {
    /// <summary>
    /// Holds DestroyIcon, used to free shell icon handles after cloning.
    /// </summary>
    public class User32 {
        /**
         * Destroys an icon and frees any memory the icon occupied.
         */
        [DllImport("User32.dll")]
        public static extern int DestroyIcon(IntPtr hIcon);

    }
}
