namespace CefTools.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("CefTools.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Drawing.Bitmap direction_left {
            get {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("direction_left")));
            }
        }
        
        internal static global::System.Drawing.Bitmap direction_right {
            get {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("direction_right")));
            }
        }
        
        internal static global::System.Drawing.Bitmap refresh {
            get {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("refresh")));
            }
        }
    }
}
