// Stand-in for the outside library's string hash that stays the same across runs and processes.
namespace BaseLibS.Util {
    public static class HashCode {
        public static int GetDeterministicHashCode(string s) {
            unchecked {
                int hash1 = (5381 << 16) + 5381;
                int hash2 = hash1;
                for (int i = 0; i < s.Length; i += 2) {
                    hash1 = ((hash1 << 5) + hash1) ^ s[i];
                    if (i == s.Length - 1) {
                        break;
                    }
                    hash2 = ((hash2 << 5) + hash2) ^ s[i + 1];
                }
                return hash1 + hash2 * 1566083941;
            }
        }
    }
}
