/*
 * Returns the app's folder under the user's local application data, creating it on each call if it
 * is missing.
 */
namespace OpenNetMeter.Properties
{
    class Global
    {
        public const string AppName = "OpenNetMeter";

        public static string GetFilePath()
        {
            string ret = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
            System.IO.Directory.CreateDirectory(ret);
            return ret;
        }
    }
}
