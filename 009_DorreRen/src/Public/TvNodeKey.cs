using System;

namespace DorreRen.Public
{
    /// <summary>
    /// 树节点key
    /// </summary>
    public class TvNodeKey
    {
        /// <summary>
        /// 获取节点key根键
        /// </summary>
        /// <param name="tp"></param>
        /// <returns></returns>
        public static string NodeKey(int tp)
        {
            return NodeKey(tp, "");
        }
        /// <summary>
        /// 获取节点key根键
        /// </summary>
        /// <param name="tp"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string NodeKey(int tp, int key)
        {
            return NodeKey(tp, key.ToString());
        }
        /// <summary>
        /// 获取节点key根键
        /// </summary>
        /// <param name="tp"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string NodeKey(int tp,string key)
        {
            string nk;
            // A null or empty key gives the bare root "N5"; otherwise the result is "N5_key".
            if (string.IsNullOrEmpty(key)) nk = string.Format("N{0}",tp);
            else nk = string.Format("N{0}_{1}", tp, key);
            return nk;
        }
        /// <summary>
        /// 拆分节点名称
        /// </summary>
        /// <param name="tvKey"></param>
        /// <param name="tp"></param>
        /// <param name="realKey"></param>
        public static void SplitNodeKey(string tvKey,ref int tp,ref string realKey)
        {
            string tmpStr;
            // Splits only at the first "_", so a real key that itself holds "_" comes back whole:
            // "N2_a_b" gives tp 2 and realKey "a_b".
            int b = tvKey.IndexOf("_");
            if (b > -1)
            {
                tmpStr = tvKey.Substring(0, b);
                realKey = tvKey.Substring(b + 1);
            }
            else
            {
                tmpStr = tvKey;
                realKey = "";
            }
            // Skips the leading "N" and parses the rest, so "N3_abc" gives 3. A key without "N",
            // or a type that isn't an int, makes int.Parse throw; a null tvKey already throws at
            // IndexOf.
            tp = int.Parse(tmpStr.Substring(1));
        }
    }
}
