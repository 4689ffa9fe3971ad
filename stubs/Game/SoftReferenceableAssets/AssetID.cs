// Stand-in for the game's SoftReferenceableAssets.AssetID struct (host): a 128-bit asset id written as 32 hex digits, with the registry of loadable assets.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public static readonly Dictionary<AssetID, UnityEngine.Object> Registry = new Dictionary<AssetID, UnityEngine.Object>();
        public ulong m_high;
        public ulong m_low;

        public AssetID(ulong high, ulong low) { m_high = high; m_low = low; }
        public bool IsValid => m_high != 0UL || m_low != 0UL;

        public static bool TryParse(string text, out AssetID id)
        {
            id = default;
            string hex = (text ?? "").Replace("-", "").Trim();
            if (hex.Length != 32 || !ulong.TryParse(hex.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong high)
                || !ulong.TryParse(hex.Substring(16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong low)) return false;
            id = new AssetID(high, low);
            return true;
        }

        public bool Equals(AssetID other) => m_high == other.m_high && m_low == other.m_low;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_high, m_low);
        public override string ToString() => m_high.ToString("x16") + m_low.ToString("x16");
    }
}
