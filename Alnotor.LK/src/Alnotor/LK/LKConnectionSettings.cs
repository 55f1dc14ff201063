/*
 * Stores the signed-in user's AlnotorUserInfo as JSON in one machine-wide file under the common
 * application data folder and reads parts of it back. Every member is static and recomputes the
 * path on each access, so all callers share the same file. The readers return an empty string or
 * null when the file is missing or unreadable, and they log read and parse errors instead of
 * throwing. Saving and deleting let file errors reach the caller, while refreshing the timestamp
 * logs them as warnings.
 */
using Alnotor.Connectivity.CloudLite;
using MultiLang;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Alnotor.LK
{
    public class LKConnectionSettings
    {
        private const string USER_AUTHORIZATION_DATA_FILENAME = "lk.json";

        public static string AuthorizationFilePath
        {
            get
            {
                // The Alnotor\Common folder is not created here, so saving fails unless it already
                // exists.
                var lkFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Alnotor\Common");
                return Path.Combine(lkFolder, USER_AUTHORIZATION_DATA_FILENAME);
            }
        }

        /// <summary>
        /// Replaces the whole file, so fields absent from info are lost rather than merged.
        /// </summary>
        public static void SaveAlnotorUserInfoFile(AlnotorUserInfo info)
        {
            if (File.Exists(AuthorizationFilePath))
            {
                File.Delete(AuthorizationFilePath);
            }

            // A null info serializes to the JSON literal null, which later reads back as a null
            // object, so GetUserToken then returns empty.
            File.WriteAllText(AuthorizationFilePath, JsonConvert.SerializeObject(info));
        }

        /// <summary>
        /// Returns empty when the file is absent, unparsable or holds null. A parsed file with no
        /// UserToken yields null, which DatabasesManagementService treats the same as empty through
        /// IsNullOrEmpty.
        /// </summary>
        public static string GetUserToken()
        {
            if (File.Exists(AuthorizationFilePath))
            {
                try
                {
                    var payload = File.ReadAllText(AuthorizationFilePath);
                    var info = JsonConvert.DeserializeObject<AlnotorUserInfo>(payload);
                    if (info != null)
                    {
                        return info.UserToken;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format(TR.Translate("LKConnSett-1", "Error getting user token from {0} file."), AuthorizationFilePath), ex);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Same read path as GetUserToken, but it returns UserCode.
        /// </summary>
        public static string GetUserId()
        {
            if (File.Exists(AuthorizationFilePath))
            {
                try
                {
                    var payload = File.ReadAllText(AuthorizationFilePath);
                    var info = JsonConvert.DeserializeObject<AlnotorUserInfo>(payload);
                    if (info != null)
                    {
                        return info.UserCode;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format(TR.Translate("LKConnSett-2", "Error getting user id from {0} file."), AuthorizationFilePath), ex);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Unlike the two string readers, it returns the deserialized object as is, so a file
        /// containing null gives null, and any read or parse error also gives null.
        /// </summary>
        public static AlnotorUserInfo GetUserObject()
        {
            if (File.Exists(AuthorizationFilePath))
            {
                try
                {
                    var payload = File.ReadAllText(AuthorizationFilePath);
                    var info = JsonConvert.DeserializeObject<AlnotorUserInfo>(payload);
                    return info;
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format(TR.Translate("LKConnSett-3", "Error getting user object from {0} file."), AuthorizationFilePath), ex);
                }
            }
            return null;
        }

        public static bool AuthorizationFileExists()
        {
            if (File.Exists(AuthorizationFilePath))
            {
                return true;
            }
            return false;
        }

        public static void DeleteAuthorizationFile()
        {
            if (File.Exists(AuthorizationFilePath))
            {
                File.Delete(AuthorizationFilePath);
            }
        }

        /// <summary>
        /// Touches only the last-write time and leaves the content unchanged. A missing file is
        /// ignored. Permission errors get their own warning text, and any other failure is logged
        /// with a general warning.
        /// </summary>
        public static void RefreshAuthorizationFile()
        {
            try
            {
                if (File.Exists(AuthorizationFilePath))
                    File.SetLastWriteTime(AuthorizationFilePath, DateTime.Now);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Write(TR.Translate("LKConnSett-4", "Insufficient permissions to edit the authorization file lk.json. Interaction with the personal account will operate in reduced functionality mode. Try running diagnostics and automatic error fixing."), ex, Log.LogType.Warning);
            }
            catch (Exception ex)
            {
                Log.Write(TR.Translate("LKConnSett-5", "Failed to edit the authorization file lk.json. Interface interaction with the personal account will operate in a limited mode. Try running diagnostics and automatic error fixing."), ex, Log.LogType.Warning);
            }
        }
    }
}
