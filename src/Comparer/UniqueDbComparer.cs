/*
 * Decides when two connection-string DTOs name the same database: the server and database must
 * match, ignoring case under the current culture. User and password play no part, so entries that
 * differ only in credentials count as one database.
 */
using System;
using System.Collections.Generic;
using bnNETElasticSearchManagementService.Model;

namespace bnNETElasticSearchManagementService.Comparer
{
    internal class UniqueDbComparer : IEqualityComparer<DtoUniqueConnectionString>
    {
        public bool Equals(DtoUniqueConnectionString? x, DtoUniqueConnectionString? y)
        {
            // A null DTO or a null field is read as an empty string, so two null arguments compare
            // equal.
            return string.Equals(x?.SqlServer ?? string.Empty, y?.SqlServer ?? string.Empty, StringComparison.CurrentCultureIgnoreCase) &&
                   string.Equals(x?.Database ?? string.Empty, y?.Database ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
        }

        public int GetHashCode(DtoUniqueConnectionString uniqueConnStr)
        {
            var serverHashCode = StringComparer.CurrentCultureIgnoreCase.GetHashCode(uniqueConnStr.SqlServer ?? string.Empty);
            var databaseHashCode = StringComparer.CurrentCultureIgnoreCase.GetHashCode(uniqueConnStr.Database ?? string.Empty);
            // Both hashes use the same case-insensitive comparer as Equals, so "SRV" and "srv"
            // give equal hashes, which distinct-by-comparer lookups need.
            return serverHashCode ^ databaseHashCode;
        }
    }
}
