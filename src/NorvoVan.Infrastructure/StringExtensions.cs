namespace NorvoVan.Infrastructure;
internal static class StringExtensions{public static bool ContainsAny(this string value,char[] chars)=>value.IndexOfAny(chars)>=0;}
