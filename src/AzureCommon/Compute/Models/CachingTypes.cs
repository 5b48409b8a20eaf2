/*
 * Defines the three caching modes of a disk and converts them to and from their wire strings
 * through extension methods.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Defines values for CachingTypes.
    /// </summary>
    public enum CachingTypes
    {
        /// <summary>
        /// Specifies that the caching is not enabled for the data disk.
        /// </summary>
        None,

        /// <summary>
        /// Specifies that the caching is enabled for read only for the data disk.
        /// </summary>
        ReadOnly,

        /// <summary>
        /// Specifies that the caching is enabled for read and write for the data
        /// disk.
        /// </summary>
        ReadWrite
    }

    /// <summary>
    /// These helpers are internal, so only code in this assembly converts caching values this way.
    /// </summary>
    internal static class CachingTypesEnumExtension
    {
        internal static string ToSerializedValue(this CachingTypes? value)
        {
            // A null nullable gives null; otherwise the value is unwrapped and the non-null
            // overload does the mapping.
            return value == null ? null : ((CachingTypes)value).ToSerializedValue();
        }

        internal static string ToSerializedValue(this CachingTypes value)
        {
            // Each mode maps to its own name, so ReadOnly gives "ReadOnly". A value outside the
            // three, such as an integer 7 cast to CachingTypes, falls through to null.
            switch( value )
            {
                case CachingTypes.None:
                    return "None";
                case CachingTypes.ReadOnly:
                    return "ReadOnly";
                case CachingTypes.ReadWrite:
                    return "ReadWrite";
            }
            return null;
        }

        internal static CachingTypes? ParseCachingTypes(this string value)
        {
            // Matching is exact and case-sensitive, so "readonly", an empty string or null all
            // return null rather than a mode.
            switch( value )
            {
                case "None":
                    return CachingTypes.None;
                case "ReadOnly":
                    return CachingTypes.ReadOnly;
                case "ReadWrite":
                    return CachingTypes.ReadWrite;
            }
            return null;
        }
    }
}
