/*
 * Detects which configured PKCS#11 driver currently sees an inserted token. The pkcs11 app setting
 * lists setting names separated by commas, and each name maps to a library path. Each path is
 * checked on disk under the current directory, then loaded to list the slots that have a token.
 * The first name that finds a token is returned in ErrMsg with code 000.
 */
using log4net;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace DranoTec.Helper
{
    public static class TokenPresent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static StatusInfo Token()
        {
            StatusInfo status = new StatusInfo();
            string lib = ConfigurationManager.AppSettings.Get("pkcs11");
            string checkToken = null;
            // Names are tried in list order, so "GPKI,SafeNet" tries GPKI first. They are not
            // trimmed, so a space after a comma becomes part of the next name.
            string[] pkcs11List = lib.Split(',');
            try
            {
                for (int i = 0; i < pkcs11List.Length; i++)
                {
                    var name = pkcs11List[i];
                    var pkcs11LibraryPath = ConfigurationManager.AppSettings.Get(name);
                    log.Info("Token : " + System.IO.Directory.GetCurrentDirectory() + "/" + pkcs11LibraryPath);
                    // A library missing on disk is logged and skipped, so the next configured name
                    // is tried.
                    if (File.Exists(System.IO.Directory.GetCurrentDirectory() + "/" + pkcs11LibraryPath))
                    {
                        using (Pkcs11 pkcs11 = new Pkcs11(pkcs11LibraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded))
                        {
                            foreach (Net.Pkcs11Interop.HighLevelAPI.Slot slot in pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent))
                            {
                                if (slot.GetSlotInfo().SlotFlags.TokenPresent)
                                {
                                    checkToken = name;
                                    log.Info("Detected Token" + checkToken);
                                    status.ErrCode = "000";
                                    status.ErrMsg = checkToken;
                                    return status;
                                }
                                else
                                {
                                    log.Info("Status : Not Found");
                                    log.Info("");
                                }

                            }
                        }
                    }
                    else
                    {
                        log.Info("Driver not installed");
                    }

                }
            }
            catch (Exception e)
            {
                // Any failure, such as a library that exists but cannot be loaded, ends the scan
                // with -100 and the exception message, and the remaining names are not tried.
                status.ErrCode = "-100";
                status.ErrMsg = e.Message;
                return status;
            }
            // Reached when no listed library reports a token, including when every library is
            // missing from disk.
            status.ErrCode = "205";
            status.ErrMsg = "Token Not Found";
            return status;
        }
    }
}
