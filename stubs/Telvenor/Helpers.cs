// Stand-in for the maker's framework (Telvenor.Helper).
namespace Telvenor.Helper;

public static class ValueHelper
{
    /// <summary>True when the id holds a value above zero.</summary>
    public static bool HasIntValue(this long? value) => value.HasValue && value.Value > 0;
}
