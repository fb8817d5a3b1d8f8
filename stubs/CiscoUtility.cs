// Stand-in for the maker's utility library (Cisco.Utility), which cannot be had: the two string
// extensions the tool calls.
namespace Cisco.Utility
{
    public static class StringExtensions
    {
        /// <summary>Doubles single quotes, for text put inside a quoted SQL string.</summary>
        public static string QuerySafe(this string pText)
        {
            return pText?.Replace("'", "''");
        }

        /// <summary>The number in pText, or 0 where it is not one.</summary>
        public static int ToInt(this string pText)
        {
            int iValue;
            return int.TryParse(pText, out iValue) ? iValue : 0;
        }
    }
}
