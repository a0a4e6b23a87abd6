namespace IXVIVAN.meltaNex.CommonServices.Properties {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal class EventIdCatalog {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal EventIdCatalog() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("IXVIVAN.meltaNex.CommonServices.Properties.EventIdCatalog", typeof(EventIdCatalog).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string ICS0001 {
            get {
                return ResourceManager.GetString("ICS0001", resourceCulture);
            }
        }
        
        internal static string ICS0002 {
            get {
                return ResourceManager.GetString("ICS0002", resourceCulture);
            }
        }
        
        internal static string ICS0003 {
            get {
                return ResourceManager.GetString("ICS0003", resourceCulture);
            }
        }
        
        internal static string ICS0004 {
            get {
                return ResourceManager.GetString("ICS0004", resourceCulture);
            }
        }
        
        internal static string ICS0005 {
            get {
                return ResourceManager.GetString("ICS0005", resourceCulture);
            }
        }
        
        internal static string ICS0007 {
            get {
                return ResourceManager.GetString("ICS0007", resourceCulture);
            }
        }
        
        internal static string ICS0008 {
            get {
                return ResourceManager.GetString("ICS0008", resourceCulture);
            }
        }
        
        internal static string ICS0009 {
            get {
                return ResourceManager.GetString("ICS0009", resourceCulture);
            }
        }
        
        internal static string ICS0010 {
            get {
                return ResourceManager.GetString("ICS0010", resourceCulture);
            }
        }
        
        internal static string ICS0015 {
            get {
                return ResourceManager.GetString("ICS0015", resourceCulture);
            }
        }
        
        internal static string ICS0022 {
            get {
                return ResourceManager.GetString("ICS0022", resourceCulture);
            }
        }
        
        internal static string ICS0046 {
            get {
                return ResourceManager.GetString("ICS0046", resourceCulture);
            }
        }
        
        internal static string ICS0049 {
            get {
                return ResourceManager.GetString("ICS0049", resourceCulture);
            }
        }
        
        internal static string ICS0115 {
            get {
                return ResourceManager.GetString("ICS0115", resourceCulture);
            }
        }
        
        internal static string ICS0116 {
            get {
                return ResourceManager.GetString("ICS0116", resourceCulture);
            }
        }
        
        internal static string ICS0117 {
            get {
                return ResourceManager.GetString("ICS0117", resourceCulture);
            }
        }
        
        internal static string ICS0122 {
            get {
                return ResourceManager.GetString("ICS0122", resourceCulture);
            }
        }
        
        internal static string ICS0123 {
            get {
                return ResourceManager.GetString("ICS0123", resourceCulture);
            }
        }
        
        internal static string ICS0124 {
            get {
                return ResourceManager.GetString("ICS0124", resourceCulture);
            }
        }
        
        internal static string ICS0125 {
            get {
                return ResourceManager.GetString("ICS0125", resourceCulture);
            }
        }
        
        internal static string ICS0126 {
            get {
                return ResourceManager.GetString("ICS0126", resourceCulture);
            }
        }
        
        internal static string ICS0127 {
            get {
                return ResourceManager.GetString("ICS0127", resourceCulture);
            }
        }
        
        internal static string ICS0128 {
            get {
                return ResourceManager.GetString("ICS0128", resourceCulture);
            }
        }
        
        internal static string ICS0129 {
            get {
                return ResourceManager.GetString("ICS0129", resourceCulture);
            }
        }
        
        internal static string ICS0130 {
            get {
                return ResourceManager.GetString("ICS0130", resourceCulture);
            }
        }
        
        internal static string ICS0131 {
            get {
                return ResourceManager.GetString("ICS0131", resourceCulture);
            }
        }
        
        internal static string ICS0132 {
            get {
                return ResourceManager.GetString("ICS0132", resourceCulture);
            }
        }
        
        internal static string ICS0133 {
            get {
                return ResourceManager.GetString("ICS0133", resourceCulture);
            }
        }
        
        internal static string ICS0134 {
            get {
                return ResourceManager.GetString("ICS0134", resourceCulture);
            }
        }
        
        internal static string ICS0135 {
            get {
                return ResourceManager.GetString("ICS0135", resourceCulture);
            }
        }
        
        internal static string ICS0136 {
            get {
                return ResourceManager.GetString("ICS0136", resourceCulture);
            }
        }
        
        internal static string ICS0137 {
            get {
                return ResourceManager.GetString("ICS0137", resourceCulture);
            }
        }
        
        internal static string ICS0139 {
            get {
                return ResourceManager.GetString("ICS0139", resourceCulture);
            }
        }
        
        internal static string ICS0140 {
            get {
                return ResourceManager.GetString("ICS0140", resourceCulture);
            }
        }
        
        internal static string ICS0141 {
            get {
                return ResourceManager.GetString("ICS0141", resourceCulture);
            }
        }
        
        internal static string ICS0142 {
            get {
                return ResourceManager.GetString("ICS0142", resourceCulture);
            }
        }
        
        internal static string ICS0143 {
            get {
                return ResourceManager.GetString("ICS0143", resourceCulture);
            }
        }
        
        internal static string ICS0144 {
            get {
                return ResourceManager.GetString("ICS0144", resourceCulture);
            }
        }
        
        internal static string ICS0145 {
            get {
                return ResourceManager.GetString("ICS0145", resourceCulture);
            }
        }
        
        internal static string ICS0146 {
            get {
                return ResourceManager.GetString("ICS0146", resourceCulture);
            }
        }
        
        internal static string ICS5066 {
            get {
                return ResourceManager.GetString("ICS5066", resourceCulture);
            }
        }
        
        internal static string ICSNone {
            get {
                return ResourceManager.GetString("ICSNone", resourceCulture);
            }
        }
    }
}
