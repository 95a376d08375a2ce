/*
 * Three-part version number with value equality and ordering: Major decides first, then Minor,
 * then Revision.
 */
namespace bnNETElasticSearchManagementService.Model.Versionierung
{
    public class DtoVersion
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Revision { get; set; }
        
        public static bool operator >(DtoVersion v1, DtoVersion v2)
        {
            // For example, 2.0.0 > 1.9.9 is decided by Major alone, and 1.2.3 > 1.2.0 holds
            // because Major and Minor tie and 3 > 0. Both operands are dereferenced, so neither
            // may be null.
            return v1.Major > v2.Major
                   || (v1.Major == v2.Major && v1.Minor > v2.Minor)
                   || (v1.Major == v2.Major && v1.Minor == v2.Minor && v1.Revision > v2.Revision);
        }
        
        public static bool operator <(DtoVersion v1, DtoVersion v2)
        {
            return v1.Major < v2.Major
                   || (v1.Major == v2.Major && v1.Minor < v2.Minor)
                   || (v1.Major == v2.Major && v1.Minor == v2.Minor && v1.Revision < v2.Revision);
        }

        public static bool operator >=(DtoVersion v1, DtoVersion v2)
        {
            // Combines the strict comparison with ==, and since the strict comparison is evaluated
            // first, the operands must be non-null here as well.
            return v1 > v2 || v1 == v2;
        }

        public static bool operator <=(DtoVersion v1, DtoVersion v2)
        {
            return v1 < v2 || v1 == v2;
        }

        public static bool operator ==(DtoVersion v1, DtoVersion v2)
        {
            return VersionEquals(v1, v2);
        }

        public static bool operator !=(DtoVersion v1, DtoVersion v2)
        {
            return !VersionEquals(v1, v2);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is DtoVersion v2))
                return false;

            return VersionEquals(this, v2);
        }

        public override int GetHashCode()
        {
            // Built from the same three fields that equality uses, so equal versions hash alike.
            var hashCode = Major;
            hashCode = (hashCode * 397) ^ Minor;
            hashCode = (hashCode * 397) ^ Revision;
            return hashCode;
        }

        private static bool VersionEquals(DtoVersion v1, DtoVersion v2)
        {
            // Null-conditional access makes two nulls equal and a null never equal to a version;
            // ==, != and Equals all rely on this.
            return v1?.Major == v2?.Major && v1?.Minor == v2?.Minor && v1?.Revision == v2?.Revision;
        }

        public override string ToString()
        {
            return $"{Major}.{Minor}.{Revision}";
        }
    }
}
