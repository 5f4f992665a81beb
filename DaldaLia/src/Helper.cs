using System.Runtime.CompilerServices;

namespace DaldaLia
{
    /// <summary>
    /// Small helpers shared by the library, the UI and the program.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// The name of the calling method as it starts a log line, e.g. "RegisterLicence()". A
        /// caller may pass the name itself, as constructors (".ctor") and helpers do.
        /// </summary>
        public static string GetCurrentMethod([CallerMemberName] string methodName = "")
        {
            return($"{methodName}()");
        }
    }
}
