/*
 * Carries three public fields: an update flag, a version string and a URL.
 */
using System; 

namespace CyviVex
{
    public struct VersionData
    {
        public bool UpdateAvailable;
        public string Version;
        public string Url;
    }
}
