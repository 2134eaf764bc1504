/*
 * Immutable pair of ints with value equality, suited to use as a dictionary or set key.
 */
using System;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {
public struct IntPair : IEquatable<IntPair> {
    public readonly int item1;
    public readonly int item2;

    public IntPair(int item1, int item2) {
        this.item2 = item2;
        this.item1 = item1;
    }

    public bool Equals(IntPair other) { return item1 == other.item1 && item2 == other.item2; }

    public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) return false;
        return obj is IntPair other && Equals(other);
    }

    /// <summary>
    /// Multiplying the first item by 397 before the XOR makes swapped pairs hash differently: (1,2)
    /// gives 397^2 = 399, while (2,1) gives 794^1 = 795.
    /// </summary>
    public override int GetHashCode() { return item1 * 397 ^ item2; }
}
}
