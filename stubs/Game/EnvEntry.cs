// Stand-in for the game's EnvEntry class (host): one weighted environment a biome can have.
public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
}
