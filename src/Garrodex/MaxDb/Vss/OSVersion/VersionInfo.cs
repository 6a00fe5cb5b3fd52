/*
 * Holds an OS version as a System.Version built from major, minor and build numbers, exposed
 * read-only.
 */
using System;

namespace Garrodex.MaxDb.Vss.OSVersion
{
    public class VersionInfo
    {
        private Version _osVersionNumber;

        public VersionInfo(int major, int minor, int build)
        {
            _osVersionNumber = new Version(major, minor, build);
        }

        public Version Version { get { return _osVersionNumber; } }
       private void SetOSVersionNumber(Version val) { _osVersionNumber = val; }
    }
}
