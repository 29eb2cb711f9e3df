/*
 * Each accessor returns the cached string in lup at its index, or calls luq with that index and
 * two more numbers when that slot is null.
 */
using System.Windows;

namespace abp
{
    internal partial class boy
    {
        public static string abm() => lup[2885] ?? luq(2885, 69389, 28);

        public static string abN() => lup[2886] ?? luq(2886, 69417, 30);

        public static string abn() => lup[2887] ?? luq(2887, 69447, 31);

        public static string abO() => lup[2888] ?? luq(2888, 69478, 29);

        public static string abo() => lup[2889] ?? luq(2889, 69507, 17);

        public static string abP() => lup[2890] ?? luq(2890, 69524, 6);
    }
}
