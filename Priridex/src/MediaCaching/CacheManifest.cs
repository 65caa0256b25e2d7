/*
 * Holds public fields for a cache entry: a model, two integer keys, a zipped flag, a conversion,
 * and source and destination files.
 */
using System.Xml.XPath;
namespace Priridex.MediaCaching
{
    public class CacheManifest
    {
        #region Properties
        
        public string Model;
        public int	Key1;
        public int	Key2;
        public bool Zipped;
        public string Conversion;
        public string DestinationFile;
        public string SourceFile;
        #endregion
    }
}
