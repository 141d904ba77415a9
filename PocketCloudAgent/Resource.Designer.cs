namespace PocketCloudAgent {
    /// <summary>
    ///   A strongly-typed resource class for the service's own images (Resource.resx).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal Resource() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("PocketCloudAgent.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   The default file icon (IconHelper.StoreDefaultIcon).
        /// </summary>
        internal static System.Drawing.Bitmap deficon {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("deficon")));
            }
        }
    }
}
