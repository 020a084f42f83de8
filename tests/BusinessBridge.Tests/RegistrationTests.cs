/*
 * Tests for registering business templates through BusinessBridgeApi, run against the HostTest
 * harness. They cover registering before and after LoadCity, merging into the game's template
 * cache, replacing and unregistering a provider, dropping single templates that break a rule, and
 * rejecting a whole registration. Cache() is read before and after each step, so the tests can
 * check that the game's own entries stay in place.
 */
using System.Linq;
using Xunit;
using static BusinessBridge.Tests.Host;

namespace BusinessBridge.Tests
{
    public class RegistrationTests : HostTest
    {
        [Fact]
        public void RegisteredTemplatesAreMergedIntoTheCacheAtCityLoadBesideTheGamesOwn()
        {
            // Snapshot of the game's own templates, taken before registering, so the test can
            // later show that they keep their order and identity.
            AiBusinessDefault[] game = Cache().ToArray();
            RegistrationResult result = BusinessBridgeApi.Register(TeaShop(Template("Leaf & Cup"),
                Template("Tea Depot", AiBusinessGoodsSource.Wholesale), Template("TeaCorp Express", rival: "teacorp")));

            Assert.True(result.Accepted, result.ToString());
            // No city is loaded yet, so the three templates are created but none is active; they
            // become active when LoadCity merges them.
            Assert.Equal((3, 0), (result.TemplatesCreated, result.TemplatesActive));
            LoadCity();

            Assert.True(BusinessBridgeApi.IsActive);
            // The game's three entries keep the first positions, and the bridge templates are
            // appended after them in registration order.
            Assert.Equal(game, Cache().Take(3));
            Assert.Equal(new[] { "Leaf & Cup", "Tea Depot", "TeaCorp Express" }, Cache().Skip(3).Select(t => t.businessName));
            Assert.All(Cache().Skip(3), t => Assert.Equal(("TeaShop", "teashop_standard"), (t.businessTypeName, t.buildingLayout)));
            Assert.Equal(2, BusinessLayoutSets.BusinessLayoutSetHelper.GetAllBusinessLayoutSets().Count);
        }

        [Fact]
        public void RegisteringInACityAppliesAtOnceAndDescribeNamesIt()
        {
            LoadCity();
            RegistrationResult result = BusinessBridgeApi.Register(TeaShop(Template("Leaf & Cup")));

            // When a city is already loaded, registration creates and activates the template in
            // the same call.
            Assert.Equal((true, 1, 1), (result.Accepted, result.TemplatesCreated, result.TemplatesActive));
            Assert.Contains(Cache(), t => t.businessName == "Leaf & Cup");
            string state = BusinessBridgeApi.Describe();
            // Describe lists the provider id with its type and assembly, its layout name and its
            // size entries, each entry shown with a count.
            Assert.Contains("test.teashop|TeaShop (assembly BusinessBridge.Tests) layout 'teashop_standard' sizes [building_s|1, building_m|1]", state);
            Assert.Contains("'Leaf & Cup' goods Import rival '' active True", state);
            Assert.Equal(("0.1.0-beta.5", "beta-2", "0.1.0-beta.5"), (BusinessBridgeApi.Version, BusinessBridgeApi.ContractStage, BusinessBridgeApi.RuntimeVersion));
        }

        [Fact]
        public void ARejectedRegistrationSaysWhyAndKeepsNothing()
        {
            AiBusinessRegistration registration = TeaShop(Template("Leaf & Cup"));
            // An unknown business type rejects the whole registration, not just one template.
            registration.BusinessTypeName = "Spaceport";

            RegistrationResult result = BusinessBridgeApi.Register(registration);

            Assert.False(result.Accepted);
            Assert.StartsWith("REJECTED: 0 template(s) created", result.ToString());
            Assert.Contains("business type Spaceport is not registered", result.Messages.Single());
            // A rejected registration leaves no trace of its provider in the bridge state.
            Assert.DoesNotContain("test.teashop", BusinessBridgeApi.Describe());
        }

        [Fact]
        public void RegisteringAgainReplacesTheOldTemplatesAndUnregisterRemovesThem()
        {
            LoadCity();
            BusinessBridgeApi.Register(TeaShop(Template("Leaf & Cup")));
            // Reference kept so the test can show that re-registering destroys the old object
            // instead of reusing it.
            AiBusinessDefault first = Cache().Single(t => t.businessName == "Leaf & Cup");

            RegistrationResult again = BusinessBridgeApi.Register(TeaShop(Template("Leaf & Cup"), Template("Tea Depot", AiBusinessGoodsSource.Wholesale)));

            Assert.Equal((true, 2), (again.Accepted, again.TemplatesActive));
            Assert.True(first.IsDestroyed);
            Assert.DoesNotContain(first, Cache());
            // Skip(3) passes over the game's own entries, so only the provider's new templates
            // remain.
            AiBusinessDefault[] second = Cache().Skip(3).ToArray();
            Assert.Equal(new[] { "Leaf & Cup", "Tea Depot" }, second.Select(t => t.businessName));

            // Unregistering returns 1 here, and the cache drops back to the game's three entries.
            Assert.Equal(1, BusinessBridgeApi.UnregisterProvider("test.teashop"));
            Assert.Equal(3, Cache().Length);
            Assert.All(second, t => Assert.True(t.IsDestroyed));
            Assert.Empty(BusinessLayoutSets.BusinessLayoutSetHelper.GetAllBusinessLayoutSets());
        }

        [Theory]
        [InlineData("Fresh Mart", "", "already used by the game")]
        [InlineData("Leaf & Cup", "", "duplicate template name 'Leaf & Cup' dropped")]
        [InlineData("Tea Stall", "ResaleOnly", "unsupported goods source ResaleOnly")]
        [InlineData("TeaCorp Express", "corporate-small-only", "special rivals (including rival low-demand defense, which ignores layout size) can use M1 but layouts cover only S1")]
        public void ATemplateBreakingARuleIsDroppedWithItsReason(string name, string variant, string message)
        {
            // The variant picks the kind of bad template: a goods source that is not supported, a
            // template with a rival, or a plain template whose name clashes.
            AiBusinessTemplate template = variant == "ResaleOnly" ? Template(name, AiBusinessGoodsSource.ResaleOnly)
                : variant.StartsWith("corporate") ? Template(name, rival: "teacorp") : Template(name);
            AiBusinessRegistration registration = TeaShop(Template("Leaf & Cup"), template);
            // With layouts cleared, the rival template has no layout for the size it can use, so
            // only that template is dropped.
            if (variant == "corporate-small-only") registration.LayoutContents.Clear();

            RegistrationResult result = BusinessBridgeApi.Register(registration);

            // The registration is still accepted: the valid Leaf & Cup template is created and the
            // bad one is dropped with a message.
            Assert.Equal((true, 1), (result.Accepted, result.TemplatesCreated));
            Assert.Contains(result.Messages, m => m.Contains(message));
        }

        [Fact]
        public void ARegistrationMadeBeforeAnyBuildingIsLoadedIsBuilt()
        {
            // Clearing the building list mimics a registration made before the game has loaded any
            // building.
            Helpers.BuildingHelper.allBuildings = null;

            RegistrationResult result = BusinessBridgeApi.Register(TeaShop(Template("Leaf & Cup"), Template("TeaCorp Express", rival: "teacorp")));

            Assert.Equal((true, 2), (result.Accepted, result.TemplatesCreated));
        }

        [Fact]
        public void ALayoutOfAnotherBusinessTypeRejectsTheRegistration()
        {
            AiBusinessRegistration registration = TeaShop(Template("Leaf & Cup"));
            // A layout whose BusinessType differs from the registration rejects the whole
            // registration with exactly one message.
            registration.LayoutContents[0].Json = Layout("building_m", "Bread", "Supermarket");

            RegistrationResult result = BusinessBridgeApi.Register(registration);

            Assert.False(result.Accepted);
            Assert.Equal("content 'teashop_standard': BusinessType is Supermarket, expected TeaShop", result.Messages.Single());
        }
    }
}
