/*
 * Wraps the static StringManager lookups and passes typeof(StringResources) as the type each id is
 * looked up under.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultHtmlImportKit
{
    internal abstract class StringResources : StringManager
    {
        /// <summary>
        /// The new modifier hides the base statics, so only calls made through StringResources
        /// reach these overloads.
        /// </summary>
        new public static string Get(int id, string s) { return StringManager.Get(typeof(StringResources), id, s); }
        new public static string Get(StringList langs, int id, string s) { return StringManager.Get(langs, typeof(StringResources), id, s); }
        new public static string GetSL(int id, string s) { return StringManager.GetSL(typeof(StringResources), id, s); }
    }
}
