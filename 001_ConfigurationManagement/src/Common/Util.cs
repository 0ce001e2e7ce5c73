/*
 * Reads and writes appSettings in component config files under the installation path, and keeps a
 * stored password setting in encrypted form. decryptSaciPDBValue reads a flag key to decide
 * whether the value must be decrypted. When the flag is present but not true, it returns the plain
 * value and calls encryptItem, which encrypts the setting in the file and sets the flag to "true".
 * Encryption and decryption go through wrappers that log failures and fall back to their input, so
 * callers always get a string and check an out flag.
 */
using ConfigurationManagement.TalmeNix;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using UtilsCryptography;

namespace ConfigurationManagement.Common
{
    public class Util
    {
        /// <summary>
        /// With the flag "True" the decoded input is decrypted; on failure the decoded input itself
        /// is returned. With "false" or any other non-null value, the decoded input is returned and
        /// the file setting is encrypted. With the key missing, the flag is null and nothing is
        /// written.
        /// </summary>
        public static string decryptSaciPDBValue(string configFolder, string toDecrypt)
        {
            string result = string.Empty;

            string toDecrypt_decoded = DecodeValue(toDecrypt);
            string cryptoField = getAppSettingValueFromProject(configFolder, "Saci.exe", "DBPassword_crypto");
            // The "true" test runs first, so a flag containing both words takes the decrypt
            // branch.
            if (!string.IsNullOrEmpty(cryptoField) && cryptoField.ToLower().Contains("true"))
            {
                bool done;
                result = tryDecrypt(toDecrypt_decoded, out done);
                if (!done)
                {
                    LoggerMessage.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Error al realizar el desencriptado del campo: DBPassword", "Util");              
                }
                    
            }
            else if (!string.IsNullOrEmpty(cryptoField) && cryptoField.ToLower().Contains("false"))
            {
                result = toDecrypt_decoded;
                encryptItem(configFolder, "DBPassword", "DBPassword_crypto");
            }
            else if (cryptoField != null)
            {
                result = toDecrypt_decoded;
                encryptItem(configFolder, "DBPassword", "DBPassword_crypto");
            }
            else
            {
                result = toDecrypt_decoded;
            }

            return result;
        }

        #region    [ Data Codifying ]
        /// <summary>
        /// Unescapes XML entity references, so "p&amp;amp;q" becomes "p&amp;q". Text containing
        /// '&lt;' or '&gt;' is escaped first, so the Text getter hands it back unchanged. Null or
        /// empty input yields an empty string.
        /// </summary>
        public static string DecodeValue(string toDecode)
        {
            string result = string.Empty;

            if (toDecode != null && toDecode != string.Empty)
            {
                SecurityElement se = new SecurityElement("unescape", EscapeXML(toDecode));
                result = se.Text;
            }

            return result;
        }

        private static string EscapeXML(string nodeText)
        {
            if (!SecurityElement.IsValidText(nodeText))
                return SecurityElement.Escape(nodeText);
            else
                return nodeText;
        }
        #endregion

        #region Encrypt Functions

        public static string encryptValue(string toEncrypt)
        {
            string result;

            string toEncrypt_decoded = DecodeValue(toEncrypt);
            bool done;
            result = tryEncrypt(toEncrypt_decoded, out done);
            if (!done)
            {
                LoggerMessage.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, "Error al realizar el encriptado de los datos", "Util");
                result = toEncrypt_decoded;
            }
                
            return result;
        }

        public static void encryptItem(string configFolder, string fieldEncrypt, string fieldCrypto)
        {
            try
            {
                // A null flag (missing key) makes the ToLower call below throw, and the exception
                // is logged by the catch.
                string flagEncrypt = getAppSettingValueFromProject(configFolder, "Saci.exe", fieldCrypto);
                if (flagEncrypt.ToLower().Equals("false") || flagEncrypt.Equals("") || flagEncrypt.Any(x => Char.IsWhiteSpace(x)) || flagEncrypt != "")
                {
                    bool done;
                    string strToEncrypt = getAppSettingValueFromProject(configFolder, "Saci.exe", fieldEncrypt);
                    // A value that decrypts without error is taken as already encrypted, so only
                    // the flag is set and the stored value is left as is.
                    tryDecrypt(strToEncrypt, out done);
                    if (done)
                    {
                        setAppSettingValue(configFolder, "Saci.exe", fieldCrypto, "true");
                        LoggerMessage.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, "El valor ya esta encriptado..", "Util");
                        return;
                    }
                    
                    string dataEncrypted = tryEncrypt(strToEncrypt, out done);                    
                    // The flag becomes "true" only when the write succeeded and encryption did not
                    // fail.
                    if (setAppSettingValue(configFolder, "Saci.exe", fieldEncrypt, dataEncrypted) && done)
                    {
                        setAppSettingValue(configFolder, "Saci.exe", fieldCrypto, "true");
                    }
                }

            }
            catch (Exception e)
            {
                LoggerMessage.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message, "Util");
            }
        }

        /// <summary>
        /// Returns the ciphertext and true, or, after logging the exception, the input unchanged
        /// and false.
        /// </summary>
        private static string tryEncrypt(string value, out bool isEncrypt)
        {
            string retorno;

            try
            {
                retorno = CryptoProvider.Encrypt(value);
                isEncrypt = true;
            }
            catch (Exception ex)
            {
                LoggerMessage.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, "No es posible encriptar el valor recibido, " + ex.Message, "Util");
                retorno = value;
                isEncrypt = false;
            }

            return retorno;
        }

        /// <summary>
        /// If decryption throws, this returns the input unchanged and false; encryptItem relies on
        /// that to test for already-encrypted data.
        /// </summary>
        private static string tryDecrypt(string value, out bool isEncrypt)
        {
            string retorno;

            try
            {
                retorno = CryptoProvider.Decrypt(value);
                isEncrypt = true;
            }
            catch (Exception ex)
            {
                LoggerMessage.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message, "Util");
                retorno = value;
                isEncrypt = false;
            }

            return retorno;
        }
        #endregion

        /// <summary>
        /// Opens installPath/configFolder/componentName with ".config" appended, which
        /// OpenExeConfiguration adds to the given path. It returns null after logging when the file
        /// can't be read or the key is missing, because indexing a missing key gives null and
        /// reading Value then throws. An existing empty key returns an empty string.
        /// </summary>
        public static string getAppSettingValueFromProject(string configFolder, string componentName, string keyName)
        {
            string result = string.Empty;

            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                string filePath = Path.Combine(Path.Combine(ConfigFileManager.getSaciInstallationPath(), configFolder), componentName);
                fileMap.ExeConfigFilename = filePath;

                System.Configuration.Configuration appConfig = ConfigurationManager.OpenExeConfiguration(fileMap.ExeConfigFilename);

                result = appConfig.AppSettings.Settings[keyName].Value;

            }
            catch (Exception e)
            {
                LoggerMessage.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message, "Util");
                LoggerMessage.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name,  "La etiqueta " + keyName + " no existe en el archivo config", "Util");
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Returns true on success. The key must already exist: a missing key throws, is logged and
        /// returns false, so no key is ever added.
        /// </summary>
        public static bool setAppSettingValue(string configFolder, string componentName, string keyName, string value)
        {

            bool error = true;
            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                string filePath = Path.Combine(Path.Combine(ConfigFileManager.getSaciInstallationPath(), configFolder), componentName);
                fileMap.ExeConfigFilename = filePath;

                System.Configuration.Configuration appConfig =
                ConfigurationManager.OpenExeConfiguration(fileMap.ExeConfigFilename);

                appConfig.AppSettings.Settings[keyName].Value = value;
                appConfig.Save(ConfigurationSaveMode.Modified);
                // Saves only modified settings and refreshes appSettings, so later
                // ConfigurationManager reads in this process see the new value.
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception e)
            {
                LoggerMessage.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name, e.Message, "Util");
                error = false;
            }

            return error;
        }
    }
}
