/*
 * xUnit facts check that Config.Load reads the shipped colors.json, round-trips a saved monitor
 * offset and keeps defaults for absent keys. They also check that bad input throws while Defaults
 * still supplies the palette. The temp files are written without a byte order mark, and one is
 * rewritten with a mark, so both encodings go through Load.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace ZoteroLegend.Tests {
    public class ConfigTests {
        /// <summary>
        /// Duplicates the palette order, so reordering the colors means updating this array as
        /// well.
        /// </summary>
        static readonly string[] TrayOrder = { "#FFD400", "#FF6666", "#5FB236", "#2EA8E5", "#A28AE5", "#E56EEE", "#F19837", "#AAAAAA" };

        static string TempFile(string text) {
            // GetTempFileName creates an empty file, which is then overwritten; the files are
            // never deleted.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        [Fact]
        public void ShippedFileLoadsItsEightColorsInOrder() {
            // Start reads colors.json from the program's base folder; the build copies it here too.
            Config cfg = Config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "colors.json"));
            // ConvertAll projects each color to its hex code, so the arrays are compared element
            // by element, in order.
            Assert.Equal(TrayOrder, cfg.Colors.ConvertAll(delegate(ColorDef c) { return c.Hex; }).ToArray());
            Assert.Equal("黄色", cfg.Colors[0].ShortText);
        }

        [Fact]
        public void SavedPositionLoadsBackWithColorsUnchanged() {
            string path = TempFile("{\"Colors\":[{\"Hex\":\"#AAAAAA\",\"ShortText\":\"灰色\",\"Disabled\":true}]}");
            Config cfg = Config.Load(path);
            PointD p = new PointD();
            p.x = 320;
            p.y = -8.5;
            cfg.Positions["\\\\.\\DISPLAY2"] = p;
            // UTF8Encoding(true) writes a byte order mark, which Load must skip.
            File.WriteAllText(path, cfg.ToJson(), new UTF8Encoding(true));

            Config back = Config.Load(path);
            Assert.Equal(320, back.Positions["\\\\.\\DISPLAY2"].x);
            Assert.Equal(-8.5, back.Positions["\\\\.\\DISPLAY2"].y);
            Assert.Equal("灰色", back.Colors[0].ShortText);
            Assert.True(back.Colors[0].Disabled);
        }

        [Fact]
        public void MissingKeysKeepTheirDefaults() {
            Config cfg = Config.Load(TempFile("{\"DotGap\":20}"));
            Assert.Equal(20, cfg.DotGap);
            Assert.Equal(14, cfg.DotDiameter);
            Assert.True(cfg.OnlyWhenZoteroForeground);
            // Colors is absent from the JSON, so the initializer's eight entries remain.
            Assert.Equal(8, cfg.Colors.Count);
        }

        [Fact]
        public void BrokenOrMissingFileThrowsAndDefaultsGiveTheColors() {
            Assert.ThrowsAny<Exception>(delegate { Config.Load(TempFile("{\"Colors\":[")); });
            // Empty text deserializes to null, which Load turns into InvalidDataException.
            Assert.ThrowsAny<Exception>(delegate { Config.Load(TempFile("")); });
            // A fresh Guid gives a path that does not exist.
            Assert.ThrowsAny<Exception>(delegate { Config.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")); });
            Assert.Equal(TrayOrder, Config.Defaults().Colors.ConvertAll(delegate(ColorDef c) { return c.Hex; }).ToArray());
        }
    }
}
