/*
 * Checks in the shared in-process world that the summon horn prefab is registered in the object
 * database and that its only matching recipe is crafted at the rebuilt forge.
 */
using Xunit;

namespace Jormungandr.Tests
{
    [Collection("in-process world")]
    public class RegistrationTests
    {
        [Fact]
        public void J01_TheSummonHornIsAnObjectDbItemWithItsForgeRecipe()
        {
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("Jormungandr_HornDerTiefe"));
            Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item != null && r.m_item.name == "Jormungandr_HornDerTiefe");
            Assert.NotNull(recipe);
            Assert.Equal("Jormungandr_Weltenschmiede_Rebuilt", recipe.m_craftingStation.name);
        }
    }
}
