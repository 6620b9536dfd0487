using System.IO;
using System.Linq;
using System.Text;
using GameplayPP;
using Mafi.Core.Buildings.FuelStations;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Static;
using UnityEngine;
using Xunit;
using static RecipesPP.Tests.TestGame;

namespace RecipesPP.Tests
{
    /// <summary>The views of the mod's entities: tints and scale after the engine's frames, and the GLB loader.</summary>
    public class ViewTests
    {
        /// <summary>
        /// Both factories use TestGame's shared asset database, the same one RegisterPrefab fills
        /// before each Create call.
        /// </summary>
        private static readonly MachineMbFactory Machines = new MachineMbFactory(new LayoutEntityModelFactory(Assets));
        private static readonly EntityMbFactory Entities = new EntityMbFactory(Assets);

        /// <summary>
        /// A plain Standard-shader material with the given colour, used as the prefab's only
        /// material.
        /// </summary>
        private static Material Colored(Color color) => new Material(Shader.Find("Standard")) { color = color };

        /// <summary>
        /// A texture one texel high and as wide as the colours given; Apply commits the pixels set
        /// on it.
        /// </summary>
        private static Texture2D Texture(params Color[] pixels)
        {
            var texture = new Texture2D(pixels.Length, 1);
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        [Fact]
        public void BioProcessorViewIsTintedOnItsOwnMaterials()
        {
            Material shared = Colored(Color.white);
            // Three texels: pure blue, which must turn green, mid grey, which must turn red, and
            // light grey 0.9, which must stay as it is.
            shared.mainTexture = Texture(new Color(0f, 0f, 1f), new Color(0.5f, 0.5f, 0.5f), new Color(0.9f, 0.9f, 0.9f));
            RegisterPrefab("Assets/Base/Machines/Food/FoodProcessor.prefab", ("Body", shared));
            var view = Machines.Create(new Machine(NextId(), Get<MachineProto>(BioProcessorData.BioProcessorId)));
            Assert.NotNull(view.GetComponent<BioProcessorTinter>());

            EngineLoop.RunFrame();
            // This reads the renderer's own material instance, so the tinted texture and the
            // "_tinted" name can be checked while the shared material keeps its original texture.
            Material own = view.GetComponentsInChildren<MeshRenderer>()[0].materials[0];
            Color[] pixels = ((Texture2D)own.mainTexture).GetPixels();
            Assert.True(pixels[0].g > pixels[0].b && pixels[0].g > pixels[0].r, "blue turns green");
            Assert.True(pixels[1].r > pixels[1].g, "mid grey turns red");
            Assert.Equal(new Color(0.9f, 0.9f, 0.9f), pixels[2]);
            Assert.EndsWith("_tinted", own.name);
            Assert.Same(shared.mainTexture, view.GetComponentsInChildren<MeshRenderer>()[0].sharedMaterial.mainTexture);

            // A machine of another proto gets no tinter.
            Assert.Null(Machines.Create(new Machine(NextId(), Get<MachineProto>(BatteryData.BatteryPlantId))).GetComponent<BioProcessorTinter>());
        }

        [Fact]
        public void SyntheticAndCoalViewsAreTintedAndTheHeavyTankerSScaled()
        {
            // With red (0.8, 0.2, 0.1), the expected colours below are worked out per channel, for
            // example 0.8 × 0.55 + 0.18 = 0.62 for red at index 1.
            var red = new Color(0.8f, 0.2f, 0.1f);
            RegisterPrefab("Assets/Base/Machines/Oil/Distillation.prefab", ("Body", Colored(red)));
            RegisterPrefab("Assets/Base/Machines/PowerPlant/DieselGenerator.prefab", ("Body", Colored(red)));
            RegisterPrefab("Assets/Base/Buildings/FuelStation.prefab", ("Body", Colored(red)));
            Component[] views = {
                Machines.Create(new Machine(NextId(), Get<MachineProto>(LiquifiedCoalData.LiquifierId))),
                Machines.Create(new Machine(NextId(), Get<MachineProto>(LiquifiedCoalData.LiquidCoalGeneratorId))),
                Machines.Create(new Machine(NextId(), Get<MachineProto>(SyntheticDieselData.SyntGeneratorId))),
                Entities.Create(new FuelStation(NextId(), Get<FuelStationProto>(SyntheticDieselData.SyntStationId))),
            };
            // The base game's diesel station uses the same prefab but must stay red, so the tint
            // follows the proto and not the prefab.
            EntityMb dieselStation = Entities.Create(new FuelStation(NextId(), Get<FuelStationProto>(new StaticEntityProto.ID("FuelStation"))));
            EntityMb tanker = Entities.Create(new Truck(NextId(), Get<TruckProto>(SyntheticDieselData.HeavyTankerSyntheticId)));
            EntityMb batteryTanker = Entities.Create(new Truck(NextId(), Get<TruckProto>(BatteryVehiclesData.HeavyTankerBatteryId)));
            EntityMb fluidTruck = Entities.Create(new Truck(NextId(), Get<TruckProto>(new DynamicEntityProto.ID("TruckT3Fluid"))));

            EngineLoop.RunFrame();
            Color[] colors = views.Select(v => v.GetComponentsInChildren<MeshRenderer>()[0].materials[0].color).ToArray();
            Assert.Equal(new Color(0.8f * 0.55f + 0.18f, 0.2f * 0.08f + 0.02f, 0.1f * 0.08f + 0.02f, 1f), colors[1]);
            Assert.Equal(new Color(0.15f, 0.8f * 0.9f, 0.15f, 1f), colors[2]);
            // Index 1 darkens green and blue to 0.036 and 0.028, index 2 becomes green from the
            // red channel (0.72), and index 3 gets a fixed green whatever the input.
            Assert.Equal(new Color(0.17f, 0.63f, 0.23f, 1f), colors[3]);
            Assert.True(colors[0].r > colors[0].g && colors[0] != red, "rust turns a deeper red");
            Assert.Equal(red, dieselStation.GetComponentsInChildren<MeshRenderer>()[0].materials[0].color);
            // Only the synthetic heavy tanker is scaled, to 0.75; the battery tanker and the base
            // fluid truck keep scale 1.
            Assert.Equal(new[] { 0.75f, 1f, 1f }, new[] { tanker, batteryTanker, fluidTruck }.Select(v => v.transform.localScale.x));
            // Exactly one station tinter in the hierarchy, so it is not added twice.
            Assert.Single(views[3].gameObject.GetComponentsInChildren<SyntStationTinter>());
        }

        /// <summary>A GLB of one triangle with a base colour, a PNG texture of one red texel, and optional extra bytes.</summary>
        private static byte[] Glb(string baseColor)
        {
            byte[] png = Png1x1(255, 0, 0);
            var bin = new MemoryStream();
            var writer = new BinaryWriter(bin);
            // Three vertices of three floats each, 36 bytes, which is buffer view 0; every z is 1.
            foreach (float f in new[] { 0f, 0f, 1f, 2f, 0f, 1f, 0f, 2f, 1f }) writer.Write(f);
            // Three indices make 6 bytes for buffer view 1; the fourth zero pads to 44, where the
            // PNG starts as buffer view 2.
            foreach (ushort i in new ushort[] { 0, 1, 2, 0 }) writer.Write(i);
            writer.Write(png);
            while (bin.Length % 4 != 0) writer.Write((byte)0);
            // Component type 5126 is float and 5123 is unsigned short in glTF; alpha mode MASK is
            // checked later as render queue 2450.
            string json = "{\"bufferViews\":[{\"byteOffset\":0,\"byteLength\":36},{\"byteOffset\":36,\"byteLength\":6},{\"byteOffset\":44,\"byteLength\":" + png.Length + "}]," +
                "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3},{\"bufferView\":1,\"componentType\":5123,\"count\":3}]," +
                "\"images\":[{\"bufferView\":2}],\"textures\":[{\"source\":0}]," +
                "\"materials\":[{\"name\":\"Cell\",\"pbrMetallicRoughness\":{\"baseColorFactor\":" + baseColor + ",\"baseColorTexture\":{\"index\":0}},\"alphaMode\":\"MASK\"}]," +
                "\"meshes\":[{\"name\":\"Tri\",\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1,\"material\":0}]}]}";
            // JSON chunk data must be a multiple of four bytes, so it is padded with spaces, for
            // example from 610 to 612.
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
            var glb = new MemoryStream();
            var w = new BinaryWriter(glb);
            // The header holds the "glTF" magic, version 2, and the total length: 12 header bytes
            // plus two 8-byte chunk headers (28) plus both chunks.
            w.Write(0x46546C67); w.Write(2); w.Write(28 + jsonBytes.Length + (int)bin.Length);
            w.Write(jsonBytes.Length); w.Write(0x4E4F534A); w.Write(jsonBytes);
            // The BIN chunk type is "BIN" followed by a zero byte; its data is already padded to
            // four bytes.
            w.Write((int)bin.Length); w.Write(0x004E4942); w.Write(bin.ToArray());
            return glb.ToArray();
        }

        private static byte[] Png1x1(byte r, byte g, byte b)
        {
            // A PNG chunk: big-endian data length, type and data, then a CRC-32 over type and
            // data.
            byte[] Chunk(string type, byte[] data)
            {
                byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                // Standard reflected CRC-32: start with all ones, use polynomial 0xEDB88320, and
                // complement the result at the end.
                uint crc = 0xFFFFFFFF;
                foreach (byte x in typed)
                {
                    crc ^= x;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
                byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
                return BigEndian((uint)data.Length).Concat(typed).Concat(BigEndian(~crc)).ToArray();
            }
            var raw = new MemoryStream();
            // One scanline: filter byte 0 and then the RGB triplet. The stream is left open so raw
            // can still be read after disposing flushes it.
            using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Optimal, true)) z.Write(new byte[] { 0, r, g, b });
            // IHDR: width 1 and height 1 as big-endian ints, bit depth 8, colour type 2 (RGB), and
            // no compression, filter or interlace options.
            byte[] header = { 0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0 };
            return new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.Concat(Chunk("IHDR", header)).Concat(Chunk("IDAT", raw.ToArray())).Concat(Chunk("IEND", new byte[0])).ToArray();
        }

        [Fact]
        public void GlbLoadsIntoMeshesAndMaterialsAndBadDataGivesNull()
        {
            string path = Path.Combine(ConfigHome, "cell.glb");
            File.WriteAllBytes(path, Glb("[0.5,1,0,1]"));
            GameObject model = GlbLoader.Load(path, false);

            MeshRenderer renderer = model.GetComponentsInChildren<MeshRenderer>().Single();
            Assert.Equal("Tri", renderer.gameObject.name);
            Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
            // Input z is 1 for every vertex and comes out as -1, so the loader mirrors z.
            Assert.Equal(new[] { -1f, -1f, -1f }, mesh.vertices.Select(v => v.z));
            // The indices 0, 1, 2 come out reversed, so the winding stays correct after the
            // mirror.
            Assert.Equal(new[] { 2, 1, 0 }, mesh.triangles);
            Material material = renderer.sharedMaterial;
            Assert.Equal(("Cell", 2450), (material.name, material.renderQueue));
            // The red channel of the 0.5 factor is expected to be about 0.73, compared to two
            // decimals.
            Assert.Equal(0.73f, material.color.r, 2);
            Assert.Equal(new Color(1f, 0f, 0f, 1f), ((Texture2D)material.mainTexture).GetPixels()[0]);
            // Loaded from bytes, the same file gives 1.3 on every colour channel, even though the
            // factor's channels differ.
            Assert.Equal(new Color(1.3f, 1.3f, 1.3f, 1f), GlbLoader.LoadFromBytes(Glb("[0.5,1,0,1]")).GetComponentsInChildren<MeshRenderer>()[0].sharedMaterial.color);
            // Without an indices accessor the vertices make triangles in order, wound like read indices.
            byte[] unindexed = Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(Glb("[1,1,1,1]")).Replace("\"indices\":1,", "            "));
            // The field is replaced by as many spaces, and Latin1 maps each byte to one character,
            // so every declared length stays valid.
            Assert.Equal(new[] { 2, 1, 0 }, GlbLoader.LoadFromBytes(unindexed).GetComponentsInChildren<MeshFilter>().Single().sharedMesh.triangles);

            byte[] oversizedJson = Glb("[1,1,1,1]");
            // Bytes 12 and 13 are the low bytes of the little-endian JSON chunk length, which now
            // claims at least 65535 bytes, more than the file holds.
            oversizedJson[12] = 0xFF; oversizedJson[13] = 0xFF;
            // Too short for a header, no glTF magic, an oversized chunk, and null: each must give
            // null, not an exception.
            Assert.All(new[] { new byte[10], Encoding.ASCII.GetBytes("not a glb file at all!"), oversizedJson, null }, bad => Assert.Null(GlbLoader.LoadFromBytes(bad)));
            Assert.Null(GlbLoader.Load(Path.Combine(ConfigHome, "missing.glb")));
        }
    }
}
