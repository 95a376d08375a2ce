/*
 * Describes one SQL Server database connection with the Mandaten and Kataloge tied to it, rendered
 * in two string forms.
 */
using System.Collections.Generic;

namespace bnNETElasticSearchManagementService.Model
{
    public class DtoUniqueConnectionString
    {
        public DtoUniqueConnectionString()
        {
            Kataloge = new Dictionary<string, List<string>>();
        }

        public string SqlServer { get; set; }
        public string Database { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// True only when both User and Password are null or empty; if either one is set, the
        /// result is false.
        /// </summary>
        public bool IntegratedSecurity => string.IsNullOrEmpty(User) && string.IsNullOrEmpty(Password);

        public IEnumerable<string> Mandaten { get; set; }

        public Dictionary<string, List<string>> Kataloge { get; set; }

        public string AsAlvedorConnectionString => $"SQL:=|{SqlServer}|{Database}|S|{User}|{Password}|";
        /// <summary>
        /// Backslashes are dropped before joining, so server "srv\inst" with database "db" gives
        /// "srvinst_db".
        /// </summary>
        public string AsCleanDbString => $"{SqlServer.Replace("\\", "")}_{Database}";
    }
}
