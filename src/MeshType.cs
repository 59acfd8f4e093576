namespace DataModel
{
    public enum MeshType
    {
        Contour = 0,
        Primary = Contour,
        SimpleMesh = 1,
        MakeShapeExport = SimpleMesh,
        MESHTYPE_DEFAULT = SimpleMesh,
        Local = SimpleMesh,
        Voxels = 2,
        Voxel = Voxels,
        MESHTYPE_VOXEL = Voxels,
        Text = 3,
        User = 4,
        Gear = 5,
        Flat = 6,
        Box = 7,
        CubeX = 8,
        BLOCK = 9,
        Canvas = 10,
        Item = 11,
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
