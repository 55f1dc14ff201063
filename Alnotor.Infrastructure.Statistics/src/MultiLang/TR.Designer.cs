namespace MultiLang {
    internal static class TR {
        
        private static string RootNamespace = "Alnotor.Infrastructure.Statistics";
        
        public static string[] SupportedCultures = new string[] {
                "ru"};

        private static readonly global::System.Resources.ResourceManager _resMgr;

        static TR() {
            if ((RootNamespace.Length > 0)) {
                _resMgr = new global::System.Resources.ResourceManager((RootNamespace + ".MultiLang"), global::System.Reflection.Assembly.GetExecutingAssembly());
            }
            else {
                _resMgr = new global::System.Resources.ResourceManager("MultiLang", global::System.Reflection.Assembly.GetExecutingAssembly());
            }
        }
        
        /// <summary>
        ///    Setup current culture used by resource manager
        /// </summary>
        public static void UseCulture(System.Globalization.CultureInfo ci) {
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }

        /// <summary>
        ///    Translates valued for key with "_"+StringID
        /// </summary>
        public static string Translate(object StringID) {
            return _resMgr.GetString(("_" + StringID.ToString()));
        }

        /// <summary>
        ///    Translates valued for key with "_"+StringID for resource manager with defualt Text in cause of error
        /// </summary>
        public static string Translate(object StringID, string Text) {
          try {
            var STR= Translate(StringID);
            if(string.IsNullOrEmpty(STR))return Text;
            return STR;
            }
          catch {
            return Text;
          }
        }
    }
}
