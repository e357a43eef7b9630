using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ZoteroLegend {
    /// <summary>
    /// The settings in colors.json; a key missing from the file keeps the default given here.
    /// </summary>
    public class Config {
        public List<ColorDef> Colors = Palette();
        public double DotDiameter = 14;
        public double DotGap = 14;
        public double HoverScale = 1.3;
        public double OffsetTop = 12;
        public int PollIntervalMs = 200;
        public int TopmostRefreshMs = 2000;
        public bool OnlyWhenZoteroForeground = true;
        /// <summary>
        /// Saved offsets keyed by monitor device name, such as \\.\DISPLAY1.
        /// </summary>
        public Dictionary<string, PointD> Positions = new Dictionary<string, PointD>();

        /// <summary>
        /// Reads UTF-8 with or without a byte order mark; a missing, empty or malformed file throws.
        /// </summary>
        public static Config Load(string path) {
            Config cfg = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(path, Encoding.UTF8));
            // An empty file deserializes to null; throwing lets LoadConfigSafe fall back to defaults.
            if (cfg == null) throw new InvalidDataException("colors.json is empty");
            return cfg;
        }

        public string ToJson() {
            return new JavaScriptSerializer().Serialize(this);
        }

        /// <summary>
        /// The built-in settings, used when colors.json can't be read.
        /// </summary>
        public static Config Defaults() {
            return new Config();
        }

        /// <summary>
        /// The eight colors CreateTrayIcon draws, in its order.
        /// </summary>
        static List<ColorDef> Palette() {
            string[] hex = { "#FFD400", "#FF6666", "#5FB236", "#2EA8E5", "#A28AE5", "#E56EEE", "#F19837", "#AAAAAA" };
            string[] names = { "黄色", "红色", "绿色", "蓝色", "紫色", "洋红", "橙色", "灰色" };
            List<ColorDef> list = new List<ColorDef>();
            for (int i = 0; i < hex.Length; i++) {
                ColorDef cd = new ColorDef();
                cd.Hex = hex[i];
                cd.ShortText = names[i];
                list.Add(cd);
            }
            return list;
        }
    }

    /// <summary>
    /// One dot: ShortText is its hover bubble and card title, Question and CardSection fill the
    /// card, and a Disabled color is drawn dashed and pale with a fixed card note.
    /// </summary>
    public class ColorDef {
        public string Hex;
        public string ShortText;
        public string Question;
        public string CardSection;
        public bool Disabled;
    }

    /// <summary>
    /// A saved offset from the monitor's top-left, in unscaled units.
    /// </summary>
    public class PointD {
        public double x;
        public double y;
    }
}
