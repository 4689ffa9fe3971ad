// Stand-in for the game's Splatform.PlatformManager (host): the distribution platform and its local user id.
namespace Splatform
{
    public readonly struct PlatformUserID
    {
        public readonly string m_id;
        public PlatformUserID(string id) { m_id = id ?? ""; }
        public override string ToString() => m_id ?? "";
        public static implicit operator string(PlatformUserID id) => id.ToString();
    }

    public class PlatformManager
    {
        public class Platform
        {
            public User LocalUser { get; set; } = new User();
        }

        public class User
        {
            /// <summary>
            /// A fixed id in this stub; the game's class reports the signed-in user's own id.
            /// </summary>
            public PlatformUserID PlatformUserID { get; set; } = new PlatformUserID("Steam_0");
        }

        public static Platform DistributionPlatform { get; set; } = new Platform();
    }
}
