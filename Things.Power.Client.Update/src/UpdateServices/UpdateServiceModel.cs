/*
 * The newest client version and its package URL, read from JSON; GetVersion parses the version
 * text and throws if it is null or malformed.
 */
namespace Things.Power.Client.UpdateServices
{
    /// <summary>
    /// configs/power/client-update.json: 最新客户端版本及其压缩包地址
    /// </summary>
    public class UpdateServiceModel
    {
        public string Version { get; set; }

        public string Url { get; set; }

        public System.Version GetVersion()
        {
            return new System.Version(Version);
        }
    }
}
