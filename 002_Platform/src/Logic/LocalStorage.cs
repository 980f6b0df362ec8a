using System;

namespace Risk.Platform.Logic
{
    /// <summary>
    /// The local folder of the models' parameter and hazard files, one sub-folder per model code name,
    /// and the user store they are provisioned from where there is one.
    /// </summary>
    public static class LocalStorage
    {
        /// <summary>
        /// Null until SetLocalBasePath is called.
        /// </summary>
        public static string LocalBasePath { get; private set; }

        /// <summary>
        /// Returns null unless replaced, which means there is no user store.
        /// </summary>
        public static Func<string> GetUserStore = () => null;

        public static void SetLocalBasePath(string localBasePath)
        {
            LocalBasePath = localBasePath;
        }
    }
}
