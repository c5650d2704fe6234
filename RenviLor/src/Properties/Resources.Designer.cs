namespace RenviLor.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("RenviLor.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        public static System.Drawing.Bitmap screenDark {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("screenDark"))); }
        }
        
        public static System.Drawing.Bitmap screenLight {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("screenLight"))); }
        }
        
        public static System.Drawing.Bitmap screenDark_noRec {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("screenDark_noRec"))); }
        }
        
        public static System.Drawing.Bitmap screenLight_noRec {
            get { return ((System.Drawing.Bitmap)(ResourceManager.GetObject("screenLight_noRec"))); }
        }
    }
}
