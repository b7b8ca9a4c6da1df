using System.Linq;
using Jotunn.Managers;
using Xunit;

namespace MegingjordProgression.Tests
{
    public class PluginTests
    {
        [Fact]
        public void RegistersAllEightBeltsWithTheirRecipes()
        {
            using (var host = new Host())
            {
                host.LoadGame();

                string[] belts =
                {
                    "MP_HaulerBelt", "MP_HaulerBeltT2", "MP_HaulerBeltT3", "MP_HaulerBeltT4",
                    "MP_FighterBelt", "MP_FighterBeltT2", "MP_FighterBeltT3", "MP_FighterBeltT4"
                };
                Assert.Equal(belts, ItemManager.Instance.Items.Select(i => i.ItemPrefab.name));
                Assert.Equal(belts.Select(b => "Recipe_" + b), ItemManager.Instance.Recipes.Select(r => r.Recipe.Name));
                Assert.All(ItemManager.Instance.Recipes, r => Assert.Equal("forge", r.Recipe.CraftingStation));
            }
        }
    }
}
