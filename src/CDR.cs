using System.Collections.Generic;
using System.Linq;
using TALRETRA.LDAPSync.Models;

namespace TALRETRA.LDAPSync
{
    public static class CDR
    {
        /// <summary>
        /// Reads the lazy CSV records into a list while the file is still open.
        /// </summary>
        public static List<CSVUserModel> CreateCDR(IEnumerable<CSVUserModel> records)
        {
            return records.ToList();
        }
    }
}
