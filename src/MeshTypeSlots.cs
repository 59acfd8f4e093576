namespace DataModel
{
    // DesignManager's names for three hero slots; not enum members, so ToString keeps the Hero* names HeroEditor parses.
    public static class MeshTypeSlots
    {
        extension(MeshType)
        {
            public static MeshType SkinTop
            {
                get { return MeshType.HeroSkin; }
            }

            public static MeshType Hair
            {
                get { return MeshType.HeroHair; }
            }

            public static MeshType FacialHair
            {
                get { return MeshType.HeroBeard; }
            }
        }
    }
}
