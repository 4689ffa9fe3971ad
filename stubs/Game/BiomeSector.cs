// Stand-in for the game's BiomeSector class (host): one biome area that environments are drawn for.
public class BiomeSector
{
    public Heightmap.Biome Biome;

    public BiomeSector(Heightmap.Biome biome) => Biome = biome;
}
