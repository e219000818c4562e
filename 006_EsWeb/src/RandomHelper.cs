using System;
using System.Linq;

namespace EsWeb
{
    public enum RandomType
    {
        /// <summary>Digits and letters.</summary>
        Mixed,
        Numbers,
    }

    /// <summary>
    /// Random codes for temporary file names and verification codes.
    /// </summary>
    public static class RandomHelper
    {
        public static string RandCode(int len = 10, RandomType type = RandomType.Mixed)
        {
            string chars = type == RandomType.Numbers ? "0123456789" : "0123456789abcdefghijklmnopqrstuvwxyz";
            return new string(Enumerable.Range(0, len).Select(_ => chars[Random.Shared.Next(chars.Length)]).ToArray());
        }
    }
}
