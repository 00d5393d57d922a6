/*
 * Enum with one value, zero, meaning no metadata conversion.
 */
namespace AlleLio.Processing
{
    public enum MetadataConversionProfile
    {
        NoMetadataConversion = 0
    }
}
