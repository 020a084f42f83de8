/*
 * Runs the bridge against the test city through Host: each test registers a TeaShop provider,
 * loads the city, and checks what load, a day change, registration events and unload leave behind.
 * It looks at the game's template cache, its layout dictionary, the logo folder and the bridge
 * log. The cache is compared with a snapshot taken before load, so any entry the bridge adds or
 * fails to remove shows up as a difference. HostTest's constructor and Dispose reset the city
 * data, the provider and the layouts around each test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Helpers;
using Xunit;
using static BusinessBridge.Tests.Host;

namespace BusinessBridge.Tests
{
    public class CityTests : HostTest
    {
        [Fact]
        public void CityLoadInjectsBesideTheGamesOwnSkipsTakenNamesAndUnloadRemovesExactlyThat()
        {
            // Two templates are registered, and Harbour Tea collides with the game's own template
            // added below, so only Leaf & Cup may be injected.
            BusinessBridgeApi.Register(TeaShop(Template("Leaf & Cup"), Template("Harbour Tea")));
            var ownTemplate = new AiBusinessDefault { businessTypeName = "TeaShop", businessName = "Harbour Tea" };
            // Clearing after the Add lets the snapshot below hold the game's Harbour Tea template.
            // The state line later counts it, giving 4 templates of 2 types where the plain city
            // gives 3 of 1.
            CompetitionHelper.GameTemplates.Add(ownTemplate);
            CompetitionHelper.ClearBusinessDefaults();
            Dictionary<string, BusinessLayoutSet> layouts = BusinessLayoutSets.BusinessLayoutSetHelper.GetAllBusinessLayoutSets();
            // A layout already sits under the medium TeaShop key; the bridge must not replace it
            // with its own inline medium layout.
            var otherLayout = new BusinessLayoutSet { BusinessType = "TeaShop", BuildingSize = "building_m", BuildingVersion = 1, LayoutName = "teashop_standard" };
            layouts["TeaShop|building_m|1|teashop_standard"] = otherLayout;
            AiBusinessDefault[] game = Cache().ToArray();

            LoadCity();

            // The cache must be the old entries in their old order with exactly one entry
            // appended, the injected Leaf & Cup.
            Assert.Equal(game.Append(Cache().Last()), Cache());
            Assert.Equal("Leaf & Cup", Cache().Last().businessName);
            Assert.Contains("skipped Harbour Tea (test.teashop|TeaShop): business name already used by another AI template", Log());
            Assert.Same(otherLayout, layouts["TeaShop|building_m|1|teashop_standard"]);
            // The small layout, read from the provider's file, is new and is added under its own
            // key.
            Assert.Equal("teashop_standard", layouts["TeaShop|building_s|1|teashop_standard"].LayoutName);
            Assert.Contains("state: city session active, cache adapter OK, templates not owned by BusinessBridge 4 (2 types), injected 1", Log());

            UnloadCity();
            // Unload must restore the exact snapshot and leave only the pre-existing layout key,
            // so the bridge removes what it added and nothing else.
            Assert.Equal(game, Cache());
            Assert.Equal(new[] { "TeaShop|building_m|1|teashop_standard" }, layouts.Keys);
        }

        [Fact]
        public void ANewDayReappliesWhatTheGameDropped()
        {
            BusinessBridgeApi.Register(TeaShop(Template("Leaf & Cup")));
            LoadCity();
            // Imitates the game rebuilding its caches: after this only the city's 3 own templates
            // remain and both bridge layouts are gone.
            CompetitionHelper.ClearBusinessDefaults();
            BusinessLayoutSets.BusinessLayoutSetHelper.GetAllBusinessLayoutSets().Clear();
            Assert.Equal(3, Cache().Length);

            // The day change makes the bridge verify its entries and, finding them missing, put
            // back the template and both layouts, small and medium.
            GlobalEvents.onNewDay();

            Assert.Equal("Leaf & Cup", Cache().Last().businessName);
            Assert.Equal(2, BusinessLayoutSets.BusinessLayoutSetHelper.GetAllBusinessLayoutSets().Count);
            Assert.Contains("verify (new day): templates or layouts are missing from the live game caches; reapplying", Log());
        }

        [Fact]
        public void MissingLogosAreGeneratedAndTheirSignsRedrawnWhileLogosOnDiskOrShippedAreLeftAlone()
        {
            // The three templates cover three logo cases. Logo Disk already has files in the
            // modded logo folder, Logo Shipped has a game addressable key, and Logo New has
            // neither, so only its logos are generated. Folder names put an underscore in place of
            // the space.
            string folder = LogoHelper.GetModdedBusinessLogosFolder();
            Directory.CreateDirectory(Path.Combine(folder, "Logo_Disk"));
            foreach (string size in new[] { "Small", "Medium", "Large" }) File.WriteAllText(Path.Combine(folder, "Logo_Disk", size + ".jpg"), "x");
            AddressableChecksHelper.Keys.Add("BusinessLogos/Logo_Shipped/Small.png");
            // A business named Logo New stands at 4 Quay; its sign and then the billboards of that
            // name must be redrawn once the logo exists.
            City.save.BuildingRegistrations.Add(new BuildingRegistration
            {
                Address = new Address { streetName = "Quay", streetNumber = 4 }, businessTypeName = "TeaShop", BusinessName = "Logo New",
            });
            BusinessBridgeApi.Register(TeaShop(Template("Logo New"), Template("Logo Disk"), Template("Logo Shipped")));

            LoadCity();

            Assert.All(new[] { "Small", "Medium", "Large" }, size => Assert.True(new FileInfo(Path.Combine(folder, "Logo_New", size + ".jpg")).Length > 0));
            Assert.Equal(new[] { "sign at 4 Quay", "billboards of Logo New" }, CityManager.Instance.Redrawn);
            Assert.Equal("x", File.ReadAllText(Path.Combine(folder, "Logo_Disk", "Small.jpg")));
            // Shipped logos come from the game, so no folder is made for them.
            Assert.False(Directory.Exists(Path.Combine(folder, "Logo_Shipped")));
            Assert.Contains("AI logos already on disk for Logo Disk", Log());
        }

        [Fact]
        public void BridgedBusinessesOpeningChangingAndClosingAreLoggedWithPlayerNamesTokenised()
        {
            // Each change event is logged against the previous state. The first call sees a new
            // registration and logs it as opened, the second sees a new name and owner, and the
            // third finds the registration gone and logs it as closed.
            BusinessBridgeApi.Register(TeaShop(Template("Leaf & Cup")));
            LoadCity();
            var address = new Address { streetName = "Harbour Road", streetNumber = 9 };
            var business = new BuildingRegistration { Address = address, businessTypeName = "TeaShop", BusinessName = "Leaf & Cup", Neighborhood = "Harbour", creationDay = 12 };

            City.save.BuildingRegistrations.Add(business);
            GlobalEvents.onBuildingRegistrationChange(address);
            // Once the player rents the business, its name is player text and may appear only as a
            // player-business token of 8 hex digits.
            business.BusinessName = "My Secret Tea";
            business.RentedByPlayer = true;
            GlobalEvents.onBuildingRegistrationChange(address);
            City.save.BuildingRegistrations.Remove(business);
            GlobalEvents.onBuildingRegistrationChange(address);

            string log = Log();
            Assert.Contains("business opened: TeaShop 'Leaf & Cup' (AI) at Harbour Road 9 in Harbour, created day 12, now day 12 09:30", log);
            Assert.Matches("business changed: Harbour Road 9 is now TeaShop 'player-business-[0-9a-f]{8}' \\(player\\), was TeaShop 'Leaf & Cup' \\(AI\\)", log);
            Assert.Matches("business closed: TeaShop 'player-business-[0-9a-f]{8}' \\(player\\) at Harbour Road 9 in Harbour", log);
            Assert.DoesNotContain("My Secret Tea", log);
        }
    }
}
