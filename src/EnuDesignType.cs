/*
 * Makes EnuDesignType a global alias for DataModel.EnuDesignType and declares the kinds of design.
 */
global using EnuDesignType = DataModel.EnuDesignType;

namespace DataModel
{
    public enum EnuDesignType
    {
        NoModule,
        Normal,
        Shaper,
        ToyDesigner,
        Gears,
        Avatar,
        Doodler,
        Hero,
        Voxel,
        Competition,
        Curator,
        Blank,
        ParticipantModel
    }
}
