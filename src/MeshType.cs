/*
 * Kinds of mesh record by integer value. Several names alias one value: Primary equals Contour,
 * five names share 1 and three share 3. ToString on an aliased value may return any of its names.
 * Hero part kinds start at 100.
 */
namespace DataModel
{
    public enum MeshType
    {
        Contour = 0,
        Primary = Contour,
        SimpleMesh = 1,
        User = SimpleMesh,
        MakeShapeExport = SimpleMesh,
        MESHTYPE_DEFAULT = SimpleMesh,
        Local = SimpleMesh,
        Text = 2,
        Voxels = 3,
        Voxel = Voxels,
        MESHTYPE_VOXEL = Voxels,
        Gear = 4,
        Flat = 5,
        Box = 6,
        CubeX = 7,
        BLOCK = 8,
        Canvas = 9,
        Item = 10,
        HeroSkin = 100,
        HeroHair = 101,
        HeroBeard = 102,
        HeroHead = 103,
        HeroEye = 104,
        HeroNose = 105,
        HeroMouth = 106,
        HeroCostume = 107,
        HeroEar = 108,
        HeroBack = 109,
        HeroBase = 110,
        HeroAura = 111,
        HeroEffect = 112,
        HeroWeapon = 113,
        HeroBrows = 114
    }
}
