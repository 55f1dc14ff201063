/*
 * Looks up newer releases of a product by reading a versions index and then, for each listed
 * version newer than the current one, that version's own update descriptor. It returns the highest
 * acceptable version with merged release notes, or null. The main HTTP path
 * (IsUpdateAvailableFullInfo) downloads base/name/versions.xml, falls back to the reserve server
 * when the base starts with the primary server path, and picks a localized descriptor. It filters
 * entries by tags and, unless the latest version is forced, by a machine-based rollout percentage.
 * Parallel parsers handle an already loaded remote index and a local folder. The base path is read
 * from common.config when the type is initialized, with the primary server as the default.
 */
using System;
using System.IO;
using System.Net;
using System.Globalization;
using System.Xml;
using System.Linq;
using System.Threading;
using Alnotor.Compact.Common;
using Alnotor.Security;
using Alnotor.Web.Configuration;

namespace Alnotor.Infrastructure
{  
    public class CheckUpdate
    {
        private const string FILE_VERSIONS = "versions.xml";
        private const string PLUGINS_PATH = "/downloads/plugins/";
        private const string FILE_PLUGINS_VERSIONS = "/downloads/plugins/versionsPlugins.xml";
        private const string FILE_UPDATE = "update";

        /// <summary>
        /// Primary server base. IsUpdateAvailableFullInfo checks download paths against it as a
        /// prefix to decide whether the reserve can be tried, and IsUpdateAvailableFullInfoPath
        /// uses it when no path is given.
        /// </summary>
        public static string PATH_SERVER = "https://files.example/updates";

        /// <summary>
        /// Replaces the primary prefix in a failed versions.xml URL; only the part after that
        /// prefix is kept.
        /// </summary>
        public static string PATH_SERVER_RESERVE = "https://files.example/updates";

        /// <summary>
        /// Prefix for installer links when a descriptor's fromdownloads flag is true, and for the
        /// default FilePath.
        /// </summary>
        public static string PATH_SERVER_ROOT = "https://files.example";

        public static string PATH_SERVER_ROOT_RESERVE = "https://files.example";

        /// <summary>
        /// Backing field of UpdatesBasePath, filled by the static constructor.
        /// </summary>
        private static string updPath;

        /// <summary>
        /// Runs once before the type is first used; an exception from reading the config here
        /// surfaces as TypeInitializationException at that use.
        /// </summary>
        static CheckUpdate()
        {
            UpdatesBasePath = LoadCustomUpdateBase();
        }

        /// <summary>
        /// Result record of an update check: the highest accepted version plus the notes, file link
        /// and flags taken from its descriptor.
        /// </summary>
        public class SoftwareVersionDescription
        {
            /// <summary>
            /// Принудительное обновление
            /// </summary>
            public bool Forced { get; set; }

            /// <summary>
            /// Notes start empty so the format step can put new text in front of them. The
            /// installer link starts at a default under the server root and is kept when a
            /// descriptor has no fromdownloads node.
            /// </summary>
            public SoftwareVersionDescription()
            {
                Description = "";
                FilePath = PATH_SERVER_ROOT + "/downloads/MobileSMARTS.msi";
            }

            public string ProductName { get; set; }

            /// <summary>
            /// Semicolon-separated tags copied from the accepted descriptor's updateTags node.
            /// </summary>
            public string UpdateTags { get; set; }

            public Version Version { get; set; }

            public string Description { get; set; }

            public DateTime ReleaseDate { get; set; }

            string _filePath;
            public string FilePath 
            {
                get { 
                    return _filePath;
                }

                set { 
                    _filePath = value;
                }
            }

            /// <summary>
            /// Set only when the product name starts with "Platform"; it stays false otherwise, or
            /// when the showforall node is missing.
            /// </summary>
            public bool ShowForAll { get; set; }

            /// <summary>
            /// The base actually used for the download, which is the reserve base after a fallback.
            /// </summary>
            public string DirectUpdateBasePath { get; set; }
        }

        /// <summary>
        /// Reads CustomUpdatePath from common.config in the platform infrastructure folder; without
        /// that key the primary server is used.
        /// </summary>
        public static string LoadCustomUpdateBase()
        {
            ConfigurationFile configBase = new ConfigurationFile(Path.Combine(Alnotor.Infrastructure.FolderInfo.GetPlatformInfrastructureDir(), "common.config"));
            if (configBase.AppSettings.ContainsKey("CustomUpdatePath"))
                return configBase.AppSettings["CustomUpdatePath"];
            else
                return PATH_SERVER;
        }
        
        /// <summary>
        /// Базовый путь обновлений - хранится в updPath и получается проверками
        /// </summary>
        public static string UpdatesBasePath
        {
            get
            {
                if (!CheckUpdateAppBase)
                    CheckCustomUpdatePath();
                return updPath;
            }
            // Setting this replaces the base used by the IsUpdateAvailableFullInfo overload that
            // takes no server argument.
            set { updPath = value; }
        }
        /// <summary>
        /// Получить имя файла обновления с учетом локали
        /// </summary>
        /// <param name="ci">Культура</param>
        /// <returns></returns>
        private static string GetFileUpdateName(CultureInfo ci)
        {
            // Example: a culture whose two-letter name is "ru" gives "update.ru.xml", while null
            // or the invariant culture gives the neutral "update.xml".
            if (null == ci || ci == CultureInfo.InvariantCulture)
                return FILE_UPDATE + ".xml";
            return FILE_UPDATE + "." + ci.TwoLetterISOLanguageName.ToLower() + ".xml";
        }

        /// <summary>
        /// When false, each read of UpdatesBasePath first calls CheckCustomUpdatePath.
        /// </summary>
        public static bool CheckUpdateAppBase { get; set; }

        /// <summary>
        /// Проверка пути обновления - метод существует для совместимости, так как обновления теперь храняться в папке установки
        /// </summary>
        private static void CheckCustomUpdatePath()
        {
        }

        /// <summary>
        /// Получить файл обновления
        /// </summary>
        /// <param name="path">Путь к файлу</param>
        /// <param name="isLocal">true - чтение файла с локального диска, false - загрузка файла</param>
        /// <returns></returns>
        private static XmlDocument GetUpdateFileXml(string path, bool isLocal = false)
        {
            // Only the remote case loads anything; with isLocal true the method returns null.
            if (!isLocal)
            {
                WebClientTimeout downloader = new WebClientTimeout();
                downloader.Credentials = CredentialCache.DefaultCredentials;
                downloader.UseDefaultCredentials = true;
                // Download errors are not caught here and propagate to the caller.
                var data = downloader.DownloadData(path);

                using (MemoryStream ms = new MemoryStream(data))
                {
                    XmlDocument result = new XmlDocument();
                    result.Load(ms);
                    return result;
                }
            }
            else
                return null;
         }

        /// <summary>
        /// Checks existence with a HEAD request and 3-second timeouts. It returns true only for
        /// status 200 with a positive Content-Length, so a response that omits the length (-1)
        /// reports false.
        /// </summary>
        public static bool IsHttpFileExist(string path)
        {
            bool bExists = false;
            HttpWebResponse response = null;
            var request = (HttpWebRequest) WebRequest.Create (path);
            request.Method = "HEAD";
            request.ReadWriteTimeout = 3000;
            request.Timeout = 3000;
            request.Credentials = CredentialCache.DefaultCredentials;
            DefaultCertificatePolicy.SetServicePointManagerCertificateValidation();
            try
            {
                // Non-success statuses raise WebException, which is swallowed and leaves the
                // result false; other exception types propagate.
                response = (HttpWebResponse) request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK && response.ContentLength > 0)
                    bExists = true;
            }
            catch (WebException) { }
            finally
            {
                // Closing in finally releases the connection whether or not the status check
                // passed.
                if (null!=response)
                    response.Close();
            }
            return bExists;
        }

        /// <summary>
        /// Returns the downloaded bytes, or null after logging any failure at Debug level.
        /// </summary>
        public static byte[] TryGetFile(string path)
        {
            try
            {
                WebClientTimeout downloader = new WebClientTimeout();
                downloader.Credentials = CredentialCache.DefaultCredentials;
                downloader.UseDefaultCredentials = true;
                byte[] versionFileBytes = downloader.DownloadData(path);
                return versionFileBytes;
            }
            catch (Exception e)
            {
                Log.Write(e, Log.LogType.Debug);
            }
            return null;
        }

        private static XmlDocument GetVersionsFileXml(string path, bool isLocal = false)
        {
            if (!isLocal)
            {
                using (MemoryStream ms = new MemoryStream(TryGetFile(path)))
                {
                    XmlDocument result = new XmlDocument();
                    result.Load(ms);
                    return result;
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Remote parser for an already loaded versions index. For each listed version above
        /// versionCurrent it loads that version's descriptor from path + productName + "/" + folder
        /// + "/update". It keeps the descriptor if its own version beats the best so far and its
        /// tags match. Example: path "u/", productName "P" and folder "2.1" give "u/P/2.1/update";
        /// no slash is added between path and productName.
        /// </summary>
        public static SoftwareVersionDescription ParseVersionsDescription(XmlDocument xmlDoc, string path,
                                                                           Version versionCurrent, 
                                                                           string productName = "Mobile SMARTS",
                                                                           string updateTags = "",
                                                                           bool isLocal = false)
        {
            SoftwareVersionDescription svDescription = new SoftwareVersionDescription();
            svDescription.ProductName = productName;
            svDescription.Version = new Version(0, 0, 0, 0);

            //Цикл по эл="version" узлу
            XmlNodeList xnlVersions = xmlDoc.SelectNodes("update/versions/version");
            foreach (XmlNode xnVersion in xnlVersions)
            {
                //Получим значение нода имени обновления
                string nameVersion = xnVersion.SelectSingleNode("name").InnerText;

                // The name node is read outside the try, so a version entry with no name or an
                // unparsable one throws out of the whole method instead of being skipped.
                if (new Version(nameVersion) > versionCurrent)
                {
                    //Нужно проверить доступность файлов в папках
                    try
                    {
                        //Получим значение нода пути к файлу
                        string pathVersion = nameVersion;
                        // The optional path node overrides the folder name, which defaults to the
                        // version name.
                        XmlNode xnFilePath = xnVersion.SelectSingleNode("path");
                        if(null!=xnFilePath)
                            pathVersion = xnFilePath.InnerText;

                        string spath2 = path + (string.IsNullOrEmpty(productName) ? "" : productName);
                        // A slash is inserted only when spath2 does not already end with one.
                        xmlDoc = GetUpdateFileXml(spath2 + (spath2.EndsWith("/") ? pathVersion : "/" + pathVersion) + "/" + FILE_UPDATE, isLocal);
                        XmlNode xn = xmlDoc.SelectSingleNode("update/version");
                        Version vs = new Version(xn.InnerText);
                        
                        XmlNode tagsNode = xmlDoc.SelectSingleNode("update/updateTags");
                        string remoteUpdateTags = string.Empty;
                        if (tagsNode != null && !string.IsNullOrEmpty(tagsNode.InnerText))
                            remoteUpdateTags = tagsNode.InnerText;

                        // Only a version higher than the one already accepted replaces it. With
                        // entries 1.1 then 1.2 both are taken in turn, but after 1.2 a later 1.1
                        // is ignored.
                        if (vs > svDescription.Version && checkTags(remoteUpdateTags, updateTags))
                        {
                            if (tagsNode != null)
                            {
                                svDescription.UpdateTags = tagsNode.InnerText;
                            }

                            XmlNode xnFile = xmlDoc.SelectSingleNode("update/file");
                            // A descriptor without a file node is skipped before its version is
                            // taken.
                            if (xnFile == null) continue;
                            string file = xnFile.InnerText;

                            svDescription.Version = vs;
                            
                            XmlNode xnDate = xmlDoc.SelectSingleNode("update/date");
                            // The date must match dd.MM.yyyy HH:mm:ss exactly; a mismatch throws
                            // into the catch below, which silently ends this entry.
                            if (xnDate != null) svDescription.ReleaseDate = DateTime.ParseExact(xnDate.InnerText, "dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture);

                            XmlNode xnFd = xmlDoc.SelectSingleNode("update/fromdownloads");
                            if (xnFd != null)
                            {
                                // bool.Parse accepts only true or false text, in any letter case;
                                // other text throws into the catch.
                                if (bool.Parse(xnFd.InnerText))
                                    svDescription.FilePath = PATH_SERVER_ROOT + "/downloads/" + file;
                                else
                                    svDescription.FilePath = file;
                            }

                            XmlNode xndescr = xmlDoc.SelectSingleNode("update/description");
                            // Each accepted version's notes go above the earlier ones. After 1.1
                            // (notes A) and then 1.2 (notes B), the text is 1.2, B, a blank line,
                            // 1.1, A; trailing line breaks are trimmed at the end.
                            if (xndescr != null && !string.IsNullOrEmpty(xndescr.InnerXml.Trim()))
                                svDescription.Description = string.Format("{0}\r\n{1}\r\n\r\n{2}", vs.ToString(), xndescr.InnerXml.Trim(), svDescription.Description);
                        }
                    }
                    catch{}
                }
            }
            svDescription.Description = svDescription.Description.Trim();
            if (svDescription.Version > versionCurrent)
                return svDescription;
            return null;
        }

        /// <summary>
        /// Local-folder twin of ParseVersionsDescription. Descriptor paths are built with
        /// Path.Combine as path/productName/folder/update and loaded from disk, and file names not
        /// taken from downloads have forward slashes turned into backslashes.
        /// </summary>
        private static SoftwareVersionDescription ParseVersionsDescriptionLocal(XmlDocument xmlDoc, string path,
                                                                         Version versionCurrent, 
                                                                         string productName = "Mobile SMARTS",
                                                                         string updateTags = "")
        {
            SoftwareVersionDescription svDescription = new SoftwareVersionDescription();
            svDescription.ProductName = productName;
            svDescription.Version = new Version(0, 0, 0, 0);

            //Цикл по эл="version" узлу
            XmlNodeList xnlVersions = xmlDoc.SelectNodes("update/versions/version");
            foreach (XmlNode xnVersion in xnlVersions)
            {
                //Получим значение нода имени обновления
                string nameVersion = xnVersion.SelectSingleNode("name").InnerText;

                if (new Version(nameVersion) > versionCurrent)
                {
                    //Нужно проверить доступность файлов в папках
                    try
                    {
                        //Получим значение нода пути к файлу
                        string pathVersion = nameVersion;
                        XmlNode xnFilePath = xnVersion.SelectSingleNode("path");
                        if (null != xnFilePath)
                            pathVersion = xnFilePath.InnerText;

                        string spath2 = Path.Combine(path, productName);
                        spath2 = Path.Combine(spath2, pathVersion);
                        spath2 = Path.Combine(spath2, FILE_UPDATE);
                        xmlDoc = new XmlDocument();
                        xmlDoc.Load(spath2);
                        XmlNode xn = xmlDoc.SelectSingleNode("update/version");
                        Version vs = new Version(xn.InnerText);

                        XmlNode tagsNode = xmlDoc.SelectSingleNode("update/updateTags");
                        string remoteUpdateTags = string.Empty;
                        if (tagsNode != null && !string.IsNullOrEmpty(tagsNode.InnerText))
                            remoteUpdateTags = tagsNode.InnerText;

                        if (vs > svDescription.Version && checkTags(remoteUpdateTags, updateTags))
                        {
                            if (tagsNode != null)
                            {
                                svDescription.UpdateTags = tagsNode.InnerText;
                            }

                            XmlNode xnFile = xmlDoc.SelectSingleNode("update/file");
                            if (xnFile == null) continue;
                            string file = xnFile.InnerText;

                            svDescription.Version = vs;

                            XmlNode xnDate = xmlDoc.SelectSingleNode("update/date");
                            if (xnDate != null) svDescription.ReleaseDate = DateTime.ParseExact(xnDate.InnerText, "dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture);

                            XmlNode xnFd = xmlDoc.SelectSingleNode("update/fromdownloads");
                            if (xnFd != null)
                            {
                                if (bool.Parse(xnFd.InnerText))
                                    svDescription.FilePath = PATH_SERVER_ROOT + "/downloads/" + file;
                                else
                                    svDescription.FilePath = file.Replace("/", "\\");
                            }

                            XmlNode xndescr = xmlDoc.SelectSingleNode("update/description");
                            if (xndescr != null && !string.IsNullOrEmpty(xndescr.InnerXml.Trim()))
                                svDescription.Description = string.Format("{0}\r\n{1}\r\n\r\n{2}", vs.ToString(), xndescr.InnerXml.Trim(), svDescription.Description);
                        }
                    }
                    catch { }
                }
            }
            svDescription.Description = svDescription.Description.Trim();
            if (svDescription.Version > versionCurrent)
                return svDescription;
            return null;
        }
        /// <summary>
        /// Loads path/name/versions.xml from disk and hands it to the local parser with path as the
        /// root; any exception, including a missing file, yields null.
        /// </summary>
        public static SoftwareVersionDescription IsUpdateAvailableFullInfoPathLocal(string path, Version versionCurrent, string name = "Mobile SMARTS", string updateTags = "")
        {
            try
            {
                string spath = Path.Combine(path, name);
                spath = Path.Combine(spath, FILE_VERSIONS);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(spath);

                if (xmlDoc != null)
                    return ParseVersionsDescriptionLocal(xmlDoc, path, versionCurrent, name, updateTags);
            }
            catch (Exception)
            {
            }
            return null;

        }

        /// <summary>
        /// Uses the primary server when path is null or empty. It then runs the HTTP check with
        /// name as both the product folder and ProductName, and with forceLastVersion true, so
        /// rollout percentages are not applied; exceptions give null.
        /// </summary>
        public static SoftwareVersionDescription IsUpdateAvailableFullInfoPath(string path, Version versionCurrent, string name = "Mobile SMARTS", string updateTags = "", bool isLocal = false)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    path = PATH_SERVER;

                return IsUpdateAvailableFullInfo(path, name, versionCurrent, name, updateTags, true);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Joins a relative path onto a base URI while keeping the base's path. For a base whose
        /// path is /upd and "a.xml", it resolves "/upd/a.xml" against the base, whereas plain Uri
        /// resolution would replace the last segment and give /a.xml. An invalid base yields an
        /// empty string.
        /// </summary>
        public static string CombineUriToString(string baseUri, string relativeOrAbsoluteUri)
        {
            try
            {
                var baseUriNew = new Uri(baseUri);

                if (!string.IsNullOrEmpty(baseUriNew.AbsolutePath) && baseUriNew.AbsolutePath != "/")
                {
                    // The trailing slash means Path.Combine adds no separator of its own.
                    var path = System.IO.Path.Combine(baseUriNew.AbsolutePath + "/", relativeOrAbsoluteUri);
                    return new Uri(baseUriNew, path).ToString();
                }
                return new Uri(baseUriNew, relativeOrAbsoluteUri).ToString();
            }
            catch (Exception)
            {
            }
            return String.Empty;
        }
         
        /// <summary>
        /// Same check, run against the current UpdatesBasePath.
        /// </summary>
        public static SoftwareVersionDescription IsUpdateAvailableFullInfo(string strName, Version versionCurrent, string name = "Mobile SMARTS", string updateTags = "", bool forceLastVersion = true)
        {
            return IsUpdateAvailableFullInfo(UpdatesBasePath, strName, versionCurrent, name, updateTags, forceLastVersion);            
        }

        /// <summary>
        /// Main HTTP check: strName names the product folder under the base, and name only fills
        /// ProductName. Returns the highest accepted version above versionCurrent with merged
        /// notes, or null; any exception is logged and gives null.
        /// </summary>
        public static SoftwareVersionDescription IsUpdateAvailableFullInfo(string baseServerUrl, string strName, Version versionCurrent, string name = "Mobile SMARTS", string updateTags = "", bool forceLastVersion = true)
        {
            try
            {   
                // An empty base returns null without sending any request.
                if (string.IsNullOrEmpty(baseServerUrl))
                    return null;

                XmlNode xn;
                string spath = baseServerUrl;
                var pathFile = Path.Combine(spath, strName);
                pathFile = Path.Combine(pathFile, FILE_VERSIONS);

                //Первично загружаем файл версий
                WebClientTimeout downloader = new WebClientTimeout();
                downloader.Credentials = CredentialCache.DefaultCredentials;
                downloader.UseDefaultCredentials = true;
                byte[] data = null;
                try
                {
                    data = downloader.DownloadData(pathFile);
                }
                catch(WebException)
                {
                    // Only a base that starts with the primary server can be retried on the
                    // reserve; any other base rethrows to the outer catch, which also receives a
                    // second failure.
                    if(spath.StartsWith(PATH_SERVER))
                    {
                        spath = PATH_SERVER_RESERVE + spath.Substring(PATH_SERVER.Length);
                        pathFile = Path.Combine(spath, strName);
                        pathFile = Path.Combine(pathFile, FILE_VERSIONS);
                        data = downloader.DownloadData(pathFile); // Если и резервом не удалось воспользоваться - поймаем сверху
                    }
                    else
                        throw;
                    
                }
                MemoryStream stream = new MemoryStream(data);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(stream);
                Version vs = new Version(0, 0, 0, 0);
                SoftwareVersionDescription svDescription = new SoftwareVersionDescription();
                svDescription.ProductName = name;
                svDescription.Version = vs;

                //Цикл по эл="version" узлу
                XmlNodeList xnlVersions = xmlDoc.SelectNodes("update/versions/version");
                foreach (XmlNode xnVersion in xnlVersions)
                {
                    //Получим значение нода имени обновления
                    string nameVersion = xnVersion.SelectSingleNode("name").InnerText;
                    // The name is parsed outside the per-entry try, so one missing or malformed
                    // name ends the whole check with a logged null.
                    Version ver = new Version(nameVersion);

                    if (ver > versionCurrent)
                    {
                        //Нужно проверить доступность файлов в папках
                        try
                        {
                            //Получим значение нода пути к файлу
                            string pathVersion = nameVersion;
                            xn = xnVersion.SelectSingleNode("path");
                            if (null != xn)
                                pathVersion = xn.InnerText;

                            string spath2 = Path.Combine(spath, strName);
                            spath2 = Path.Combine(spath2, pathVersion);


                            // The descriptor language comes from the thread's UI culture; anything
                            // other than Russian or English falls back to English, so a German UI
                            // reads update.en.xml.
                            var ci = Thread.CurrentThread.CurrentUICulture;
                            
                            if (ci.TwoLetterISOLanguageName.ToLower() != "ru" && ci.TwoLetterISOLanguageName.ToLower() != "en")
                                ci = new CultureInfo("en");

                            spath2 = Path.Combine(spath2, GetFileUpdateName(ci));

                            //Первично загружаем файл обновлений
                            downloader = new WebClientTimeout();
                            downloader.Credentials = CredentialCache.DefaultCredentials;
                            downloader.UseDefaultCredentials = true;
                            data = null;
                            try
                            {
                                data = downloader.DownloadData(spath2);
                            }
                            catch (WebException)
                            {
                                // If the localized descriptor cannot be downloaded, the neutral
                                // update.xml in the same folder is tried; a failure there goes to
                                // this entry's catch.
                                spath2 = Path.Combine(spath, strName);
                                spath2 = Path.Combine(spath2, pathVersion);
                                spath2 = Path.Combine(spath2, GetFileUpdateName(null));
                                data = downloader.DownloadData(spath2);
                            }   

                            stream = new MemoryStream(data);
                            xmlDoc = new XmlDocument();
                            xmlDoc.Load(stream);

                            XmlNode xnUpdateVersion = xmlDoc.SelectSingleNode("update/version");
                            vs = new Version(xnUpdateVersion.InnerText);

                            //В узле принудительного обновления forced проверим тег forced и для пометки обязательного обновления
                            XmlNode xnr = xmlDoc.SelectSingleNode("update/forced");
                            // A missing forced node means the update is optional;
                            // Convert.ToBoolean throws on text other than true or false, which
                            // drops the entry.
                            bool forced = xnr != null && System.Convert.ToBoolean(xnr.InnerText);

                            //В узле distribution у обновления находится процент обновленных устройств для релиза
                            xnr = xmlDoc.SelectSingleNode("update/distribution");
                            var updateDistribution = 0;

                            try
                            {
                                // No distribution node means full rollout (100). Unparsable text
                                // leaves 0, which blocks the entry whenever the percentage is
                                // checked.
                                updateDistribution = xnr == null ? 100 : System.Convert.ToInt32(xnr.InnerText);
                            }
                            catch { }


                            XmlNode tagsNode = xmlDoc.SelectSingleNode("update/updateTags");
                            string remoteUpdateTags = "";
                            if (tagsNode != null && !string.IsNullOrEmpty(tagsNode.InnerText))
                                remoteUpdateTags = tagsNode.InnerText;

                            // Same rule as the other parsers: only a version higher than the
                            // accepted one replaces it, and every local tag must appear in the
                            // remote list.
                            if (vs > svDescription.Version && checkTags(remoteUpdateTags, updateTags))
                            {
                                if (tagsNode != null)
                                {
                                    svDescription.UpdateTags = tagsNode.InnerText;
                                }

                                XmlNode xnFile = xmlDoc.SelectSingleNode("update/file");
                                if (xnFile == null) continue;
                                string file = xnFile.InnerText;

                                // With forceLastVersion false the rollout check runs, seeded by
                                // the entry's version name followed by the file name, so each
                                // release splits machines on its own.
                                if (!forceLastVersion)
                                {
                                    if (!CheckUpdateAvailableByPercent(updateDistribution, ver + file))
                                        continue;
                                }                               

                                svDescription.DirectUpdateBasePath = spath;
                                svDescription.Version = vs;
                                svDescription.Forced = forced;

                                XmlNode xnd = xmlDoc.SelectSingleNode("update/date");
                                if (xnd != null)
                                    svDescription.ReleaseDate = DateTime.ParseExact(xnd.InnerText, "dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture);

                                XmlNode xnfd = xmlDoc.SelectSingleNode("update/fromdownloads");
                                if (xnfd != null)
                                {
                                    if (bool.Parse(xnfd.InnerText))
                                        svDescription.FilePath = PATH_SERVER_ROOT + "/downloads/" + file;
                                    else
                                        svDescription.FilePath = file;
                                }

                                XmlNode xndescr = xmlDoc.SelectSingleNode("update/description");
                                if (null!=xndescr && !string.IsNullOrEmpty(xndescr.InnerXml.Trim()))
                                    svDescription.Description = string.Format("{0}\r\n{1}\r\n\r\n{2}", vs.ToString(), xndescr.InnerXml.Trim(), svDescription.Description);

                                if (strName.StartsWith("Platform"))
                                {
                                    svDescription.ShowForAll = false;
                                    var showForAll = xmlDoc.SelectSingleNode("update/showforall");
                                    if (showForAll != null)
                                        svDescription.ShowForAll = string.Equals(showForAll.InnerText, "true", StringComparison.InvariantCultureIgnoreCase);
                                }
                            }
                        }
                        catch(Exception ex) {
                            // Per-entry failures are logged and the loop moves on to the next
                            // version.
                            Log.Write(ex);
                        }
                    }
                }
                svDescription.Description = svDescription.Description.Trim();
                if (svDescription.Version > versionCurrent)
                    return svDescription;
                return null;
            }
            catch (Exception e)
            {
                Log.Write("CheckUpdate::IsUpdateAvailable failed", e);
                return null;
            }
        }

        /// <summary>
        /// Rollout gate: 0 always refuses and 100 or more always admits. Otherwise the XOR of the
        /// checksums of the machine prefix value and of the seed is compared with percents × 2.56,
        /// so 50 gives a threshold of 128. The result depends only on these two inputs, so one
        /// machine gets the same answer for a given release on every check.
        /// </summary>
        private static bool CheckUpdateAvailableByPercent(float percents, string seed)
        {
            if (percents == 0) return false;

            if (percents >= 100f) return true;

            var local = CRC8.GetCRC(WinMachineHardwareId.WinPrefixValue());
            var remote = CRC8.GetCRC(seed);
            if ((local ^ remote) < (percents*2.56f))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Passes when either list is empty; otherwise only when every semicolon-separated local
        /// tag appears exactly, case-sensitive, in the remote list. Remote "a;b" with local "a"
        /// passes, while local "a;c" fails.
        /// </summary>
        private static bool checkTags(string updateTagsRemote, string updateTags)
        {
            if (string.IsNullOrEmpty(updateTagsRemote) || string.IsNullOrEmpty(updateTags))
                return true;

            var remote = updateTagsRemote.Split(';');
            return updateTags.Split(';').Aggregate(true, (current, tag) => current && remote.Any(x => x == tag));
        }
    }
}
