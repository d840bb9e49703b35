using System.IO;

namespace Paths
{
    internal static class LicenseUtility
    {
        /// <summary>
        /// The trimmed text of the licence file SolroLin.lic in the Assets folder, or an empty
        /// string where there is none.
        /// </summary>
        public static string GetLicenseInfo(string dataPath)
        {
            string licensePath = Path.Combine(dataPath, "SolroLin.lic");

            if (!File.Exists(licensePath))
                return string.Empty;

            return File.ReadAllText(licensePath).Trim();
        }
    }
}
