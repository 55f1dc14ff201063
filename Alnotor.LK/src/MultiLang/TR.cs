/*
 * Looks up UI strings in the assembly's embedded resources by an underscore-prefixed ID. Lookups
 * follow the current UI culture, which UseCulture sets for the calling thread only. The
 * two-argument Translate returns the supplied text when the resource is missing, empty or throws,
 * and this is how the log messages here get their English defaults.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace MultiLang
{
    internal static class TR
    {
        private static string RootNamespace = "Alnotor.LK";
        public static string[] SupportedCultures = { "en" /*английский*/, "ru" /*русский*/ };
        private static readonly ResourceManager _resMgr; //ResMgr - RM - ResourceManager

        static TR()
        {
            // RootNamespace is non-empty as written, so the base name becomes
            // 'Alnotor.LK.MultiLang' and must match the embedded resource name.
            if (RootNamespace.Length > 0)
                _resMgr = new ResourceManager(RootNamespace + ".MultiLang", Assembly.GetExecutingAssembly());
            else
                _resMgr = new ResourceManager("MultiLang", Assembly.GetExecutingAssembly());
        }

        public static void UseCulture(CultureInfo ci)
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }

        /// <summary>
        /// ID 'ClLkDb-1' is looked up as '_ClLkDb-1'. An unknown key returns null, a missing
        /// resource set throws MissingManifestResourceException, and a null ID throws
        /// NullReferenceException.
        /// </summary>
        public static string Translate(object StringID)
        {
            return _resMgr.GetString("_" + StringID.ToString());
        }

        /// <summary>Возвращает перевод строки из ресурсов в зависимости от текущей установленной культуры интерфейса. Работа без исключений. Если перевод не найден, возвращается Text.</summary>
        public static string Translate(object StringID, string Text)
        {
            try
            {
                string val = Translate(StringID);
                if (string.IsNullOrEmpty(val))
                    return Text;
                else
                    return val;
            }
            catch
            {
                return Text;
            }

        }
    }
}
