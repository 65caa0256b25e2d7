using System;

namespace Priridex
{
    // Static property to set the running configuration of the app
    public static class AppController
    {
        /// <summary>
        /// Unset, this holds the enum's default value, which gives an empty RunningAppName.
        /// </summary>
        public static AppType RunningAppType { get; set; }

        /// <summary>
        /// Returns the name of the application that's currently running
        /// </summary>
        public static string RunningAppName
        {
            get
            {
                switch (RunningAppType)
                {
                    case AppType.Captiv8:
                        return "Captiv8";
                    case AppType.iVue:
                        return "I-Vue";
                    // Any type without a case, including the default, yields an empty name, and
                    // that empty name goes into the product-name match in Installation.
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// The full base path of the application. Uses the running app's path
        /// </summary>
        public static string ApplicationFolder
        {
            get
            {
                // GetExecutingAssembly is the assembly holding this code, so this is the folder
                // this library was loaded from. CodeBase is a file URI, and LocalPath turns it
                // back into a plain path.
                return System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            }
        }
    }
}
