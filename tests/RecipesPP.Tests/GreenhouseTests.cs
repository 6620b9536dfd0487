/*
 * Tests drive greenhouse farms through the game's own port, calendar and inspector calls. They
 * check that GMO and pesticide enter through ports C and D, that buffers sized by an inspector
 * slider cap them, that they raise the harvest or shorten growth, and that they are used up day by
 * day. The nested Inspector wrapper opens the real farm inspector and reaches its controls by
 * child index. Its getters therefore depend on the order in which the inspector lays out its
 * buttons and panels. Farms are planted against the shared TestGame calendar, and per-farm
 * settings persist in a file under the current game session's folder, which Mod.Initialize
 * reloads.
 */
using System.IO;
using System.Linq;
using Mafi.Core;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Entities;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Xunit;
using static RecipesPP.Tests.TestGame;

namespace RecipesPP.Tests
{
    /// <summary>Greenhouses with GMO and pesticide: ports, daily use, boosts, the inspector and the per-save settings.</summary>
    public class GreenhouseTests
    {
        /// <summary>
        /// The protos are looked up once from the shared test database, and every test uses the
        /// same instances.
        /// </summary>
        private static readonly FarmProto Greenhouse = Get<FarmProto>(new Proto.ID("FarmGreenhouse"));
        private static readonly FarmProto Field = Get<FarmProto>(new Proto.ID("FarmField"));
        private static readonly CropProto Potato = Get<CropProto>(new Proto.ID("Crop_Potato"));
        private static readonly ProductProto Gmo = Get<ProductProto>(BioProcessorData.GmoProductId);
        private static readonly ProductProto Pesticide = Get<ProductProto>(BioProcessorData.PesticideProductId);

        /// <summary>The farm inspector as the player sees it, with its parts.</summary>
        private sealed class Inspector
        {
            public readonly FarmInspector View = new FarmInspector();
            /// <summary>
            /// The first top-right button is the GMO toggle and the second the pesticide toggle. If
            /// the inspector adds or reorders buttons, these casts fail or return the wrong
            /// control.
            /// </summary>
            public ButtonIconText GmoButton => (ButtonIconText)View.TopRightButtons.Children[0];
            public ButtonIconText PestButton => (ButtonIconText)View.TopRightButtons.Children[1];
            public UiComponent Panel => View.MainBody.Children[0];
            /// <summary>
            /// The panel's first child holds both buffers, GMO at index 0 and pesticide at 1. Each
            /// buffer's first child is its slider.
            /// </summary>
            public BufferWithSlider GmoBuffer => (BufferWithSlider)Panel.Children[0].Children[0];
            public BufferWithSlider PestBuffer => (BufferWithSlider)Panel.Children[0].Children[1];
            public BufferSlider GmoSlider => (BufferSlider)GmoBuffer.Children[0];
            public BufferSlider PestSlider => (BufferSlider)PestBuffer.Children[0];

            /// <summary>
            /// RenderUpdate runs right after Open so that visibility, selection and quantities
            /// match the farm before any assertion reads them. Returning this lets a test open and
            /// read in one expression.
            /// </summary>
            public Inspector Open(Farm farm)
            {
                View.Open(farm);
                View.RenderUpdate();
                return this;
            }
        }

        /// <summary>
        /// Each farm is planted with potatoes at once, so yield and harvest numbers are comparable
        /// across farms created in the same test.
        /// </summary>
        private static Farm Farm(FarmProto proto)
        {
            var farm = new Farm(NextId(), proto, TestGame.Calendar);
            farm.PlantCrop(Potato);
            return farm;
        }

        /// <summary>
        /// Returns the amount handed back, not the amount taken. Offering 50 GMO to a buffer that
        /// holds 40 returns 10, and a product the port does not carry comes back whole.
        /// </summary>
        private static int Feed(Farm farm, ProductProto product, int quantity, char port) =>
            farm.ReceiveAsMuchAsFromPort(product.WithQuantity(quantity), new IoPortToken(port)).Value;

        /// <summary>
        /// Advances the shared calendar one day at a time, so every farm built on it receives each
        /// day in order.
        /// </summary>
        private static void PassDays(int days)
        {
            for (int i = 0; i < days; i++) TestGame.Calendar.AdvanceDay();
        }

        [Fact]
        public void GreenhousePortsCarryGmoAndPesticideWhichBoostHarvestAndGrowth()
        {
            // There is one unboosted greenhouse as a baseline, one fed GMO and one fed pesticide,
            // all planted at the same moment.
            Farm plain = Farm(Greenhouse), withGmo = Farm(Greenhouse), withPesticide = Farm(Greenhouse);
            IoPort portC = withGmo.GetPort('C');
            Assert.Equal(('~', '@'), (portC.Spec.Shape.LayoutChar, withGmo.GetPort('D').Spec.Shape.LayoutChar));
            // The record with-expression shows that port C equals port A in every field except its
            // name and shape.
            Assert.Equal(withGmo.GetPort('A').Spec with { Name = 'C', Shape = portC.Spec.Shape }, portC.Spec);
            Assert.Equal(new[] { 'A', 'C', 'D' }, Greenhouse.InputPorts.Select(p => p.Spec.Name));
            // The plain field layout has no port C, so the new ports exist on greenhouses only.
            Assert.DoesNotContain(Field.Layout.Ports, p => p.Spec.Name == 'C');
            var resolver = new FarmPortProductResolver(Db);
            Assert.Equal(new[] { Gmo }, resolver.GetPortProducts(Greenhouse, 'C'));
            Assert.Equal(new[] { Pesticide }, resolver.GetPortProducts(Greenhouse, 'D'));
            // Port X is the output and resolves to the planted crop's product.
            Assert.Equal(new[] { Potato.ProductProduced.Product }, resolver.GetPortProducts(Greenhouse, 'X'));

            var inspector = new Inspector();
            inspector.Open(withGmo).GmoButton.Click();
            inspector.GmoSlider.MoveTo(14);
            inspector.Open(withPesticide).PestButton.Click();
            inspector.PestSlider.MoveTo(7);
            // The buffers hold 40 at step 14 and 20 at step 7; the rest, and anything else, is handed back.
            Assert.Equal(10, Feed(withGmo, Gmo, 50, 'C'));
            // Pesticide offered on the GMO port is refused entirely.
            Assert.Equal(5, Feed(withGmo, Pesticide, 5, 'C'));
            Assert.Equal(15, Feed(withPesticide, Pesticide, 35, 'D'));
            // With its pesticide toggle left off, the plain greenhouse refuses all 35.
            Assert.Equal(35, Feed(plain, Pesticide, 35, 'D'));

            // The estimate already includes the GMO boost: a base of 100 plus 18% gives 118.
            Assert.Equal(118, withGmo.GetCurrentYieldEstimate().Quantity.Value);
            // After nine days only the pesticide-fed farm has harvested, so pesticide shortens
            // growth. The other two harvest on day ten.
            PassDays(9);
            Assert.Equal((0, 0, 100), (plain.HarvestedTotal.Value, withGmo.HarvestedTotal.Value, withPesticide.HarvestedTotal.Value));
            PassDays(1);
            Assert.Equal((100, 118), (plain.HarvestedTotal.Value, withGmo.HarvestedTotal.Value));
            // Replanting recomputes the yearly estimate, 36 harvests of 100, and GMO adds its 18% once.
            Assert.Equal((3600, 4248), (plain.AvgYieldPerYear[0].Quantity.Value, withGmo.AvgYieldPerYear[0].Quantity.Value));
            // A tenth of a unit a day: 40 GMO less one after ten days.
            Assert.Equal(39, inspector.Open(withGmo).GmoBuffer.Quantity);
        }

        [Fact]
        public void InspectorShowsTogglesBuffersAndSlidersForGreenhousesOnly()
        {
            Farm greenhouse = Farm(Greenhouse);
            var inspector = new Inspector().Open(greenhouse);
            Assert.All(new UiComponent[] { inspector.GmoButton, inspector.PestButton, inspector.Panel }, c => Assert.True(c.IsVisible));
            // Both toggles start off, and the GMO button shows the patch's own icon key.
            Assert.Equal((GreenhouseBoostPatch.GMO_ICON_KEY, false), (inspector.GmoButton.IconAssetPath, inspector.GmoButton.IsSelected));

            inspector.GmoButton.Click();
            inspector.GmoSlider.MoveTo(7);
            // Step 7 caps the fill at 20, while the buffer's Capacity and the slider's Max stay at
            // 40. So 20 of the 30 stay in the buffer and 10 come back.
            Feed(greenhouse, Gmo, 30, 'C');
            // A render update is needed after feeding, or the buffer's displayed quantity would
            // still be the pre-feed value.
            inspector.View.RenderUpdate();
            Assert.True(inspector.GmoButton.IsSelected);
            Assert.False(inspector.PestButton.IsSelected);
            Assert.Equal((20, 40, 0), (inspector.GmoBuffer.Quantity, inspector.GmoBuffer.Capacity, inspector.PestBuffer.Quantity));
            Assert.Equal((7, 40), (inspector.GmoSlider.Step, inspector.GmoSlider.Max.Value));

            // Clicking again turns it off; a field farm shows none of it.
            inspector.GmoButton.Click();
            // Without this render update, the button would still show the state from before the
            // second click.
            inspector.View.RenderUpdate();
            Assert.False(inspector.GmoButton.IsSelected);
            // The same inspector is reused on a field farm, which checks that the greenhouse's
            // quantity and step are reset rather than carried over.
            inspector.Open(Farm(Field));
            Assert.All(new UiComponent[] { inspector.GmoButton, inspector.PestButton, inspector.Panel }, c => Assert.False(c.IsVisible));
            Assert.Equal((0, 0), (inspector.GmoBuffer.Quantity, inspector.GmoSlider.Step));
        }

        [Fact]
        public void SettingsAreKeptPerSaveAndShortLinesSkipped()
        {
            Farm greenhouse = Farm(Greenhouse);
            // The save name holds a '/', which the settings folder name must replace.
            var saveA = new GameSession("Save/A");
            // Initializing with a session loads that session's settings, so the toggle, slider and
            // fill set afterwards belong to Save/A.
            Mod.Initialize(saveA);
            var inspector = new Inspector().Open(greenhouse);
            inspector.PestButton.Click();
            inspector.PestSlider.MoveTo(14);
            Feed(greenhouse, Pesticide, 12, 'D');
            // Save writes the settings file. Reloading Save/A below depends on it.
            saveA.Save();

            // A session with another name starts from defaults, so the toggle reads off.
            Mod.Initialize(new GameSession("Save B"));
            Assert.False(inspector.Open(greenhouse).PestButton.IsSelected);
            Mod.Initialize(new GameSession("Save/A"));
            inspector.Open(greenhouse);
            Assert.Equal((true, 12, 14), (inspector.PestButton.IsSelected, inspector.PestBuffer.Quantity, inspector.PestSlider.Step));

            // The file sits in a folder of the save's name, '/' made '_'; a line with too few fields is skipped.
            string file = Directory.GetFiles(ConfigHome, "greenhouse_boost.txt", SearchOption.AllDirectories).Single();
            Assert.Equal("Save_A", Path.GetFileName(Path.GetDirectoryName(file)));
            Farm shortLine = Farm(Greenhouse), fullLine = Farm(Greenhouse);
            // Each line is a farm id, '=' and comma-separated fields. The five-field line is
            // skipped and a non-numeric id sits among them. For fullLine the fields yield GMO on,
            // 5 in the buffer and step 7.
            File.WriteAllLines(file, new[] { $"{shortLine.Id.Value}=1,1,5,5,7", $"{fullLine.Id.Value}=1,0,5,0,7,0", "x=1,1,1,1,1,1" });
            Mod.Initialize(new GameSession("Save/A"));
            Assert.False(inspector.Open(shortLine).GmoButton.IsSelected);
            Assert.Equal((true, 5, 7), (inspector.Open(fullLine).GmoButton.IsSelected, inspector.GmoBuffer.Quantity, inspector.GmoSlider.Step));
            // Rewriting the file dropped the original greenhouse's line, so its pesticide toggle
            // falls back to off.
            Assert.False(inspector.Open(greenhouse).PestButton.IsSelected);
        }
    }
}
