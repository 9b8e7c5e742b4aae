// Stand-in for the maker's WelteNia library: the source notice attribute, English-only
// localisation with its change event, and the start-up requirements check.
namespace WelteNia
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class SourceNoticeAttribute(string notice) : System.Attribute
    {
        public string Notice { get; } = notice;
    }
}

namespace WelteNia.Localization
{
    public static class L10n
    {
        /// <summary>Raised when the language changes; texts must be fetched again.</summary>
        public static event System.Action Changed;

        public static string Language { get; private set; } = "English";

        /// <summary>Translates the text (English only here) and formats the arguments into it.</summary>
        public static string T(string text, params object[] args) =>
            args.Length == 0 ? text : string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args);

        public static void SetLanguage(string language)
        {
            Language = language;
            Changed?.Invoke();
        }
    }
}

namespace WelteNia.Requirements
{
    public static class Require
    {
        /// <summary>Throws unless every assembly the calling mod references can be loaded.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Check()
        {
            System.Reflection.Assembly caller = System.Reflection.Assembly.GetCallingAssembly();
            System.Collections.Generic.List<string> missing = [];
            foreach (System.Reflection.AssemblyName name in caller.GetReferencedAssemblies())
            {
                try { System.Reflection.Assembly.Load(name); }
                catch (System.IO.IOException) { missing.Add(name.Name); }
            }
            if (missing.Count > 0)
                throw new System.InvalidOperationException(caller.GetName().Name + " needs " + string.Join(", ", missing));
        }
    }
}
