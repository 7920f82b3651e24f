using System;
using System.Reflection;

namespace BelsaNor
{
    public static class AppVersion
    {
        /// <summary>
        /// The running assembly's version, set by Version in BelsaNor.csproj.
        /// </summary>
        public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version;
    }
}
