/*
 * Resolves the base address of the personal-account API from the loaded common configuration. An
 * empty setting falls back to the built-in production address. A set value must parse as an
 * absolute Uri, or construction logs the value and rethrows. A null configuration is logged and
 * rejected with ArgumentNullException, so an instance is never created without an address.
 */
using Alnotor.Common.AppSettings;
using MultiLang;
using System;

namespace Alnotor.LK
{
    public class LKApiOptions
    {
        private const string APPSETTINGS_FILE_NAME = "common.config";
        private const string PROD_LK_ADDRESS = "https://account.example/api/LocalBases/";

        public Uri LKAddress { get; set; }

        /// <summary>Будет сгенерировано исключение, если не удастся проинициализировать корректные настройки сервиса</summary>
        public LKApiOptions(CommonConfig commonConfig)
        {
            if (commonConfig != null)
            {
                if (string.IsNullOrEmpty(commonConfig.LKAddress))
                {
                    LKAddress = new(PROD_LK_ADDRESS);
                }
                else
                {
                    try
                    {
                        // A relative value such as 'api/LocalBases/' throws UriFormatException
                        // here. Keep a trailing slash, since DatabasesManagementService appends
                        // its relative endpoints to this address.
                        LKAddress = new(commonConfig.LKAddress);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format(TR.Translate("ClLkDb-5", "Address {0} from {1} is not valid."), commonConfig.LKAddress, APPSETTINGS_FILE_NAME), ex);
                        throw ex;
                    }
                }
            }
            else
            {
                Log.Write(TR.Translate("ClLkDb-6", "Common config was not loaded."));
                throw new ArgumentNullException(nameof(commonConfig));
            }
        }
    }
}
