namespace Garrodex.MaxDb.Vss.OSVersion
{
    /// <summary>
    /// The managed environment facts OSVersion reads.
    /// </summary>
    public interface IEnvironment
    {
        bool Is64BitOperatingSystem();
    }

    public class EnvironmentProvider : IEnvironment
    {
        public bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
