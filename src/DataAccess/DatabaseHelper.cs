/*
 * Gets the two connection strings from a sibling executable's config file and writes them into
 * this application's own config. It then uses the options table in the config database to read and
 * store a startup-display flag, a news URL and an encrypted help-centre URL. A locale option, read
 * once in the constructor, decides whether the startup flag lives in that table or in the local
 * machine registry. Each query opens its own connection, which is closed only when its command is
 * disposed.
 */
using Microsoft.Win32;
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Windows.Media.Animation;

namespace CyvaRo.DataAccess
{
    public class DatabaseHelper : IDatabaseHelper
    {
        private string cdConnStr;
        private string cdCfgConnStr;
        /// <summary>
        /// Stays true unless the locale option reads "machine". It routes both reads and saves of
        /// the startup flag.
        /// </summary>
        private bool _global = true;

        /// <summary>
        /// Order matters: _getCfgLocale queries through cdCfgConnStr, which only
        /// doSynchronizeConfigFile fills.
        /// </summary>
        public DatabaseHelper()
        {
            doSynchronizeConfigFile();
            _getCfgLocale();
        }

        private void _getCfgLocale()
        {
            string sql = string.Format("SELECT [fld_strLocale] FROM [tbl_CfgOption] WHERE [fld_strOptName] = 'NewsWPF_ShowWhenStartup'");
            using (SqlCommand sc = _getSQLCommand(sql, true))
            {
                object result = sc.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    // For example, " Machine " becomes "machine" and selects the registry. A
                    // missing row, a NULL or any other text keeps the database.
                    if(result.ToString().ToLower().Trim() == "machine")
                    {
                        _global = false;
                    }
                }
            }
        }

        private SqlConnection _getSQLConnection(bool cfgDB = false)
        {
            // With false, the main connection string is used; with true, the config database
            // string is used.
            if (!cfgDB) return new SqlConnection(cdConnStr);
            else return new SqlConnection(cdCfgConnStr);
        }

        private SqlCommand _getSQLCommand(string sql, bool cfgDB = false)
        {
            SqlConnection conn = _getSQLConnection(cfgDB);
            if (conn.State != System.Data.ConnectionState.Open) conn.Open();
            SqlCommand sc = new SqlCommand(sql, conn);
            // The connection is closed only through this handler, so every caller must dispose the
            // command, as the using blocks here do.
            sc.Disposed += (sender, e) => conn.Close();
            return sc;
        }

        public string GetNewsURL()
        {
            // Returned unchanged when the option row is missing or its value is NULL.
            string ret = "https://news.zalrorex.com/";
            string sql = string.Format("SELECT [fld_strOptions] FROM [tbl_CfgOption] WHERE [fld_strOptName] = 'NewsWPF_NewsURL'");
            using (SqlCommand sc = _getSQLCommand(sql, true))
            {
                object result = sc.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    ret = result.ToString();
                }
            }
            return ret;
        }

        public bool GetShowWhenStartupValue()
        {
            if (_global)
            {
                return GetShowWhenStartupValueFromDB();
            }
            else
            {
                return GetShowWhenStartupValueFromMachine();
            }
        }

        private bool GetShowWhenStartupValueFromDB()
        {
            bool ret = true;
            string sql = string.Format("SELECT [fld_strOptions] FROM [tbl_CfgOption] WHERE [fld_strOptName] = 'NewsWPF_ShowWhenStartup'");
            using (SqlCommand sc = _getSQLCommand(sql, true))
            {
                object result = sc.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    // A missing row or a NULL leaves the result true. However, text that does not
                    // parse, such as "yes", makes TryParse set it to false.
                    bool.TryParse(result.ToString(), out ret);
                }
            }
            return ret;
        }

        private bool GetShowWhenStartupValueFromMachine()
        {
            bool ret = true;
            try
            {
                string keyValue = string.Empty;
                // CreateSubKey opens or creates the key under HKLM and needs write access there.
                // Any failure is swallowed, so the result stays true.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mivedex Technology Inc.\ClearDent\NewsWPF"))
                {
                    if (key == null || key.GetValue("NewsWPF_ShowWhenStartup") == null)
                    {
                        return ret;
                    }

                    keyValue = key.GetValue("NewsWPF_ShowWhenStartup").ToString();
                    bool.TryParse(keyValue, out ret);
                }
            }
            catch (Exception) { }

            return ret;
        }

        /// <summary>
        /// Always returns true when it returns at all. Database or registry errors propagate to the
        /// caller instead.
        /// </summary>
        public bool SaveShowWhenStartupValue(bool show)
        {
            if (_global)
            {
                SaveShowWhenStartupValueToDB(show);
            }
            else
            {
                SaveShowWhenStartupValueToMachine(show);
            }
            return true;
        }

        private void SaveShowWhenStartupValueToDB(bool show)
        {
            // Only updates an existing row. If the option row is absent, nothing is stored. The
            // value is written as "True" or "False", which bool.TryParse reads back.
            string sql = string.Format("UPDATE tbl_CfgOption SET fld_strOptions = @fld_strOptions WHERE [fld_strOptName] = 'NewsWPF_ShowWhenStartup'");
            using (SqlCommand sc = _getSQLCommand(sql, true))
            {
                sc.Parameters.AddWithValue("fld_strOptions", show.ToString());
                sc.ExecuteNonQuery();
            }
        }

        public void SavePatchSecret()
        {
            // IF NOT EXISTS makes repeat calls do nothing, so an existing value is never
            // overwritten.
            string sql = string.Format(
                    @"
                        IF NOT EXISTS (SELECT * FROM tbl_CfgOption WHERE fld_strOptName = 'ZalroRex_MenuItem_HelpCentre_Secret')
                        BEGIN
                        INSERT INTO tbl_CfgOption (fld_strOptName,fld_strOptions,fld_strDataType,fld_strLocale) VALUES('ZalroRex_MenuItem_HelpCentre_Secret','ENCRYPTED_HELP_CENTRE_URL','System.String','Global')
                        END
                        ");
            using (SqlCommand sc = _getSQLCommand(sql, true))
            {
                sc.ExecuteNonQuery();
            }
        }

        public bool IsFirstInstall()
        {
            // Checks the same option name that SavePatchSecret inserts, so this returns false once
            // that insert has run.
            string sql = string.Format("SELECT 1 FROM tbl_CfgOption WHERE fld_strOptName = 'ZalroRex_MenuItem_HelpCentre_Secret'");
            using (SqlCommand sc = _getSQLCommand(sql, true))
            {
                object result = sc.ExecuteScalar();
                if (result == null || result == DBNull.Value)
                {
                    return true;
                }
            }

            return false;
        }

        public string GetHelpCentreURL()
        {
            string sql = string.Format("SELECT fld_strOptions FROM tbl_CfgOption WHERE fld_strOptName = 'ZalroRex_MenuItem_HelpCentre_Secret'");
            using (SqlCommand sc = _getSQLCommand(sql, true))
            {
                object result = sc.ExecuteScalar();

                if (result != null && result != DBNull.Value)
                {
                    string encryptedURL = result.ToString();
                    // Any error during decryption propagates from APIKeyHelper.
                    return APIKeyHelper.AesDecryptBase64(encryptedURL);
                }
            }

            // Reached when the row is absent or its value is NULL.
            throw new Exception("Cannot find help centre URL");
        }

        private void SaveShowWhenStartupValueToMachine(bool show)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mivedex Technology Inc.\ClearDent\NewsWPF"))
            {
                // Unlike the registry read, errors here are not caught.
                key.SetValue("NewsWPF_ShowWhenStartup", show.ToString());
            }
        }

        private void doSynchronizeConfigFile()
        {
            try
            {
                // A missing setting makes the indexer return null, so the .Value access throws and
                // the catch rethrows it, which stops the constructor.
                string exeFile = AppDomain.CurrentDomain.BaseDirectory + @"\ClearDent.exe.config";
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = exeFile;
                System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                cdConnStr = config.AppSettings.Settings["ZalroRex.SQLConnection"].Value;
                cdCfgConnStr = config.AppSettings.Settings["ZalroRex_Cfg.SQLConnection"].Value;

                // Copies both strings into this application's own config file. Only modified
                // settings are saved.
                System.Configuration.Configuration localConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                localConfig.AppSettings.Settings["ZalroRex.SQLConnection"].Value = cdConnStr;
                localConfig.AppSettings.Settings["ZalroRex_Cfg.SQLConnection"].Value = cdCfgConnStr;
                localConfig.Save(ConfigurationSaveMode.Modified);
                // Reloads the section so that later ConfigurationManager.AppSettings reads see the
                // copied values.
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
