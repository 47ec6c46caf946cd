/*
 * Treats two placement cells as equal when both the cabinet number and the cell number match, with
 * a hash built from the same two fields.
 */
using System.Collections.Generic;
using Plugin.App.Models.Placement;

namespace Plugin.App.Comparers
{
    public class PlacementCellEqualityComparer : IEqualityComparer<PlacementCell>
    {
        public bool Equals(PlacementCell x, PlacementCell y)
        {
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;
            
            return x.CabinetNum == y.CabinetNum && x.Num == y.Num;
        }

        public int GetHashCode(PlacementCell obj)
        {
            if (obj == null) return 0;
            
            // Multiplication binds before XOR, so cabinet 2 and cell 5 give (2 * 397) ^ 5 = 794 ^
            // 5 = 799; null hashes to 0, matching Equals treating two nulls as equal.
            return obj.CabinetNum * 397 ^ obj.Num;
        }
    }
}
