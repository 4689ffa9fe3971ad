using System.Linq;
using UnityEngine;
using Xunit;

namespace Rentevex.Tests;

public class RestoredBasesTests
{
    [Fact]
    public void CatalogListsPlacesAndRemovesTestBase()
    {
        using var world = new Started();
        var listed = Started.Type("squad_base listar");
        Assert.Contains("forte: Forte • 14 peças", listed);
        Assert.Contains("torre: Torre •", listed);
        Assert.Contains("salao: Salão •", listed);
        world.Player.transform.position += new Vector3(30f, 0f, 0f);
        Engine.Run(5);
        Assert.Contains("Montando Forte (14 peças).", Started.Type("squad_base forte"));
        Engine.Run(20);
        Assert.Equal(14, Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => p.GetComponent<ZNetView>().GetZDO().GetString("vs_restored_model", "") == "forte"));
        Assert.Contains("Retiradas 14 peças da base de teste.", Started.Type("squad_base remover"));
    }
}
