/*
 * Provides a lazily created single DBHelper whose connection string comes from an explicitly set
 * value or, failing that, from the running plugin's Connection property.
 */
using InvPlusDBProvider;

namespace RfidJewellery
{
    public class DBHelper : DBHelperInvPlus
    {
        public string _ConnectionString;
        private static DBHelper instance;

        private DBHelper() { }

        public override string ConnectionString
        {
            get
            {
                // An explicit _ConnectionString takes priority; otherwise the plugin's Connection
                // is read on every access, and an empty string results when there is no plugin or
                // no connection.
                if (string.IsNullOrEmpty(_ConnectionString))
                {
                    if (RfidJewelleryPlugin.Instance?.Connection != null)
                        return RfidJewelleryPlugin.Instance?.Connection ?? "";
                    else
                        return "";
                }
                else
                    return _ConnectionString;
            }
        }
        public static DBHelper Instance
        {
            get
            {
                if (instance == null)
                    instance = new DBHelper();

                return instance;
            }
        }
    }
}
