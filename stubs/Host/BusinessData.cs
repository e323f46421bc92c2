// Stand-in for the host program's Business.Data types: only the members the plug-in reads.
namespace Business.Data
{
    public class Item_groups
    {
        public long Id { get; set; }
        public string group_name { get; set; }
        public string classification { get; set; }
        public string packing_label { get; set; }
        public decimal? last_updated_price { get; set; }
    }

    public class Brokerage
    {
        public long Id { get; set; }
        public string name { get; set; }
    }
}

namespace Business.Data.Common
{
    public class GlobalProperty
    {
        public static GlobalProperty Instance { get; } = new GlobalProperty();

        /// <summary>
        /// Name of the user's control-suite theme.
        /// </summary>
        public string MyTheme { get; set; } = "Office2019Colorful";
    }
}
