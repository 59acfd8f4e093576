namespace DataModel.CSG
{
}
