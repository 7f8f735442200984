namespace PrepareFilesForProcessing.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // Esta clase fue generada automáticamente por la clase StronglyTypedResourceBuilder
    // a través de una herramienta como ResGen o Visual Studio.
    // Para agregar o quitar un miembro, edite el archivo .ResX y, a continuación, vuelva a ejecutar ResGen
    // con la opción /str o recompile su proyecto de VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PrepareFilesForProcessing.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        internal static string archived {
            get {
                return ResourceManager.GetString("archived", resourceCulture);
            }
        }
        internal static string archivedTo {
            get {
                return ResourceManager.GetString("archivedTo", resourceCulture);
            }
        }
        internal static byte[] Aspose_Total {
            get {
                object obj = ResourceManager.GetObject("Aspose_Total", resourceCulture);
                return ((byte[])(obj));
            }
        }
        internal static string attAddOueue {
            get {
                return ResourceManager.GetString("attAddOueue", resourceCulture);
            }
        }
        internal static string attCopied {
            get {
                return ResourceManager.GetString("attCopied", resourceCulture);
            }
        }
        internal static string attSavedLocal {
            get {
                return ResourceManager.GetString("attSavedLocal", resourceCulture);
            }
        }
        internal static string attSaving {
            get {
                return ResourceManager.GetString("attSaving", resourceCulture);
            }
        }
        internal static string commandlineArguments {
            get {
                return ResourceManager.GetString("commandlineArguments", resourceCulture);
            }
        }
        internal static string commandlineProcess {
            get {
                return ResourceManager.GetString("commandlineProcess", resourceCulture);
            }
        }
        internal static string connectFailed {
            get {
                return ResourceManager.GetString("connectFailed", resourceCulture);
            }
        }
        internal static string converted {
            get {
                return ResourceManager.GetString("converted", resourceCulture);
            }
        }
        internal static string converting {
            get {
                return ResourceManager.GetString("converting", resourceCulture);
            }
        }
        internal static string defaultLoginProfile {
            get {
                return ResourceManager.GetString("defaultLoginProfile", resourceCulture);
            }
        }
        internal static string deleteArchivedMail {
            get {
                return ResourceManager.GetString("deleteArchivedMail", resourceCulture);
            }
        }
        internal static string destinationProcess {
            get {
                return ResourceManager.GetString("destinationProcess", resourceCulture);
            }
        }
        internal static string downloaded {
            get {
                return ResourceManager.GetString("downloaded", resourceCulture);
            }
        }
        internal static string downloadedTo {
            get {
                return ResourceManager.GetString("downloadedTo", resourceCulture);
            }
        }
        internal static string endConversion {
            get {
                return ResourceManager.GetString("endConversion", resourceCulture);
            }
        }
        internal static string errorCommandline {
            get {
                return ResourceManager.GetString("errorCommandline", resourceCulture);
            }
        }
        internal static string errorOSExecuting {
            get {
                return ResourceManager.GetString("errorOSExecuting", resourceCulture);
            }
        }
        internal static string failed {
            get {
                return ResourceManager.GetString("failed", resourceCulture);
            }
        }
        internal static string finishExitCode {
            get {
                return ResourceManager.GetString("finishExitCode", resourceCulture);
            }
        }
        internal static string msgAddQueue {
            get {
                return ResourceManager.GetString("msgAddQueue", resourceCulture);
            }
        }
        internal static string msgAlfSaved {
            get {
                return ResourceManager.GetString("msgAlfSaved", resourceCulture);
            }
        }
        internal static string msgArchived {
            get {
                return ResourceManager.GetString("msgArchived", resourceCulture);
            }
        }
        internal static string msgCopied {
            get {
                return ResourceManager.GetString("msgCopied", resourceCulture);
            }
        }
        internal static string msgDeleted {
            get {
                return ResourceManager.GetString("msgDeleted", resourceCulture);
            }
        }
        internal static string msgMoved {
            get {
                return ResourceManager.GetString("msgMoved", resourceCulture);
            }
        }
        internal static string msgSavedLocal {
            get {
                return ResourceManager.GetString("msgSavedLocal", resourceCulture);
            }
        }
        internal static string msgSaving {
            get {
                return ResourceManager.GetString("msgSaving", resourceCulture);
            }
        }
        internal static string noLicense {
            get {
                return ResourceManager.GetString("noLicense", resourceCulture);
            }
        }
        internal static string none {
            get {
                return ResourceManager.GetString("none", resourceCulture);
            }
        }
        internal static string pathTooLong {
            get {
                return ResourceManager.GetString("pathTooLong", resourceCulture);
            }
        }
        internal static string processed {
            get {
                return ResourceManager.GetString("processed", resourceCulture);
            }
        }
        internal static string processFolder {
            get {
                return ResourceManager.GetString("processFolder", resourceCulture);
            }
        }
        internal static string rootArchiveFolderMSG {
            get {
                return ResourceManager.GetString("rootArchiveFolderMSG", resourceCulture);
            }
        }
        internal static string rootArchiveFolderPDF {
            get {
                return ResourceManager.GetString("rootArchiveFolderPDF", resourceCulture);
            }
        }
        internal static string savingAttMail {
            get {
                return ResourceManager.GetString("savingAttMail", resourceCulture);
            }
        }
        internal static string savingForAlf {
            get {
                return ResourceManager.GetString("savingForAlf", resourceCulture);
            }
        }
        internal static string servicesNotConfigured {
            get {
                return ResourceManager.GetString("servicesNotConfigured", resourceCulture);
            }
        }
        internal static string startConversion {
            get {
                return ResourceManager.GetString("startConversion", resourceCulture);
            }
        }
        internal static string templateNotDefined {
            get {
                return ResourceManager.GetString("templateNotDefined", resourceCulture);
            }
        }
        internal static string uploaded {
            get {
                return ResourceManager.GetString("uploaded", resourceCulture);
            }
        }
    }
}
