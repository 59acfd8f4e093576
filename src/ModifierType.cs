/*
 * Modifier kinds by integer value. The names for 0, 1 and 2 each have several aliases, so ToString
 * on those values may return any of their names.
 */
namespace DataModel
{
    public enum ModifierType
    {
        None = 0,
        NONE = None,
        BooleanIntersect = 1,
        AndBoolean = BooleanIntersect,
        IntersectShape = BooleanIntersect,
        INTERSECT = BooleanIntersect,
        BooleanUnion = BooleanIntersect,
        UNION = BooleanIntersect,
        BooleanSubtract = 2,
        SubtractBoolean = BooleanSubtract,
        DifferenceShape = BooleanSubtract,
        BooleanDifference = BooleanSubtract,
        SUBTRACT = BooleanSubtract,
        SUBTRACTION = BooleanSubtract,
        Substractive = BooleanSubtract,
        MinusSmart = 3,
        Bend = 4,
        CSG = 5,
        Fracture = 6,
        Group = 7
    }
}
