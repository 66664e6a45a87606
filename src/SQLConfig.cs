/*
 * Holds SQL server, database, user and password strings; the dynamic constructor reads each from
 * the same-named member of the given object through ToString, so every member must be present.
 */
namespace witnav_setup
{
    class SQLConfig
    {
        public string server { get; set; } = "";
        public string database { get; set; } = "";
        public string user { get; set; } = "";
        public string password { get; set; } = "";

        public SQLConfig()
        {

        }
        public SQLConfig(dynamic info)
        {
            this.server = (info.server).ToString();
            this.database = (info.database).ToString();
            this.user = (info.user).ToString();
            this.password = (info.password).ToString();
        }
    }
}
